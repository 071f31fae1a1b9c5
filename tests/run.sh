#!/usr/bin/env bash
# Builds the program and its tests, then runs the self-test, the demo and the window tests
# (under Xvfb), each with a throwaway HOME so that no real settings are read or written.
set -euo pipefail
cd "$(dirname "$0")/.."
export LANG=C.UTF-8
dotnet build -c Release tests/Tests.csproj
out=$(mktemp -d)
mkdir -p "$out/home" "$out/ui"

HOME="$out/home" mono bin/Release/net48/DalvaNor.exe --selftest "$out/selftest"

demo=$(HOME="$out/home" xvfb-run -a mono bin/Release/net48/DalvaNor.exe --demo "$out/demo")
echo "$demo"
grep -q "^demo 保存しました: 2 ファイル" <<<"$demo"
[ "$(ls "$out"/demo/*.wav | wc -l)" -eq 2 ] && [ "$(ls "$out"/demo/*.srt | wc -l)" -eq 2 ]
echo "OK demo"

HOME="$out/ui" xvfb-run -a mono tests/bin/Release/net48/Tests.exe
