/*
 * Runs a console self-check of the text, subtitle and WAV helpers, then a real synthesis run
 * through Engine if any voice is available. Each check prints OK or NG, and the result is returned
 * as an exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace DalvaNor
{
    internal static class SelfTest
    {
        public static int Run(string dir)
        {
            int ng = 0, n = 0;
            // Counts every check and each failure, then prints a line for each one.
            Action<bool, string> T = delegate (bool pass, string w)
            {
                n++;
                Console.WriteLine((pass ? "OK " : "NG ") + w);
                if (!pass) ng++;
            };

            // ----- 文の切り方 -----
            var a = Logic.Sentences("今日は晴れ。明日は雨！本当？", 0).ToList();
            T(a.Count == 3 && a[2] == "本当？", "文に分ける " + string.Join("|", a));

            var q = Logic.Sentences("「こんにちは。」と言った。", 0).ToList();
            // The closing bracket stays with the quoted sentence instead of starting a new one.
            T(q.Count == 2 && q[0] == "「こんにちは。」", "かぎかっこ " + string.Join("|", q));

            // 長い文は読点で切る。読点が無くても必ず切る
            var b = Logic.Sentences("あいうえお、かきくけこ、さしすせそ、たちつてと。", 12).ToList();
            // Splitting into 12-character pieces at commas gives two pieces of 12.
            T(b.Count >= 2 && b.All(x => x.Length <= 18), "長い文は「、」で " + string.Join("|", b));

            var r = Logic.Sentences(new string('あ', 50), 10).ToList();
            // Fifty characters with limit 10 give five hard cuts of 10.
            T(r.Count >= 4 && r.All(x => x.Length <= 15), "句読点が無くても切る " + r.Count);

            // ----- かたまりをつくる -----
            var pieces = Logic.Split("# はじめに\nこんにちは。よろしく。\n\n次の段落です。\n# 第2章\nおわり。", 40, 300, 900, true);
            // Heading, two sentences, paragraph line, second heading and last line give six
            // pieces, with only the heading and the paragraph end raised to 900.
            T(pieces.Count == 6, "かたまりの数 " + pieces.Count);
            T(pieces[0].Text == "はじめに" && pieces[0].PauseMs == 900, "見出しの後は長い間 " + pieces[0].PauseMs);
            T(pieces[2].PauseMs == 900 && pieces[1].PauseMs == 300, "段落の後は長い間");
            // The second heading starts file 1, but piece 3 keeps its 300 pause because it sits in
            // file 0.
            T(pieces[4].File == 1 && pieces[4].Title == "第2章" && pieces[3].File == 0, "見出しで別ファイル");
            T(pieces[5].PauseMs == 0, "最後は間なし");

            // 分けない時は1こに並べる
            var one = Logic.Split("# a\nb。\n# c\nd。", 40, 300, 900, false);
            T(one.All(p => p.File == 0), "分けない時は1ファイル");

            T(Logic.Split("", 40, 300, 900, true).Count == 0, "空");

            // ----- 辞書 -----
            var dict = Logic.ParseDict("# メモ\n猫=ねこ\nサンプル商会＝さんぷるしょうかい\nAI,えーあい\n\n東京都→とうきょうと");
            T(dict.Count == 4 && dict[0].Key == "サンプル商会", "辞書 長い順 " + dict.Count);
            T(Logic.ApplyDict("サンプル商会の猫とAI", dict) == "さんぷるしょうかいのねことえーあい", "辞書で置きかえ " + Logic.ApplyDict("サンプル商会の猫とAI", dict));
            // Checks that a replaced reading is not replaced again.
            T(Logic.ApplyDict("猫", Logic.ParseDict("猫=ねこ\nね=NE")) == "ねこ", "読みはもう置きかえない");
            T(Logic.ApplyDict("abc", null) == "abc", "辞書なし");

            // ----- きまり -----
            T(Logic.Clean("詳しくは https://sample-site.example/a を見て★") == "詳しくは リンク を見て", "URL と記号 " + Logic.Clean("詳しくは https://sample-site.example/a を見て★"));

            // ----- 話し方の args -----
            T(Logic.Xml("A<B&C", 3, 500) == "<pitch absmiddle=\"3\">A&lt;B&amp;C</pitch><silence msec=\"500\"/>", "XML " + Logic.Xml("A<B&C", 3, 500));
            // Checks the upper pitch clamp; a zero pause adds no silence tag.
            T(Logic.Xml("a", 99, 0) == "<pitch absmiddle=\"10\">a</pitch>", "高さの上限");

            // ----- 時刻 -----
            T(Logic.Time(3723456) == "01:02:03,456", "時刻");
            T(Logic.Time(-5) == "00:00:00,000", "負は0");

            // ----- SRT -----
            var srt = Logic.Srt(new[] { "あ", "い" }, new long[] { 0, 1500 }, new long[] { 1200, 800 });
            T(srt == "1\r\n00:00:00,000 --> 00:00:01,200\r\nあ\r\n\r\n2\r\n00:00:01,500 --> 00:00:02,300\r\nい\r\n\r\n", "SRT");

            T(Logic.Ms(44100 * 2 * 1, 44100, 1) == 1000, "長さ");

            // 間は2バイトそろい（16ビット）
            T(Logic.SilenceBytes(500, 44100, 1) == 44100, "間のバイト数");
            // One millisecond at 44100 Hz is 44 frames, which is 88 bytes: always whole 16-bit
            // samples.
            T(Logic.SilenceBytes(1, 44100, 1) % 2 == 0, "間は偶数");

            byte[] wav = Logic.WavHeader(1000, 44100, 1);
            // Offset 24 holds the sample rate and offset 40 holds the data size.
            T(wav.Length == 44 && Encoding.ASCII.GetString(wav, 0, 4) == "RIFF" && BitConverter.ToInt32(wav, 40) == 1000 && BitConverter.ToInt32(wav, 24) == 44100, "WAV の頭");

            // ----- だいたいの長さ -----
            T(Math.Abs(Logic.Minutes(new string('あ', 300), 0) - 1.0) < 0.01 && Logic.Minutes(new string('あ', 300), 10) < 0.6, "だいたいの長さ");

            // ----- ファイル名 -----
            T(Logic.FileStem("# 第1章\u3000はじめに\n本文", new DateTime(2026, 10, 27, 3, 5, 0)) == "第1章_はじめに_20261027_0305", "名前 " + Logic.FileStem("# 第1章\u3000はじめに\n本文", new DateTime(2026, 10, 27, 3, 5, 0)));
            T(Logic.FileStem("", new DateTime(2026, 1, 1)) == "読み上げ_20260101_0000", "名前 空");

            // ----- エンジン -----
            var v = Engine.Voices();
            // The test expects at least one installed voice, with a Japanese voice first.
            T(v.Count > 0, "声 " + string.Join(",", v.Select(x => x.Name)));
            T(v.Count == 0 || v[0].Japanese, "日本語の声が先");
            if (v.Count > 0)
            {
                var sw = Stopwatch.StartNew();
                var ps = Logic.Split("こんにちは。ネコ読み上げのテストです。\n\n# 二つ目\nこれは二つ目のファイルです。", 40, 300, 800, true);
                // Say is built from cleaned text with dictionary readings, as a caller would
                // prepare it.
                foreach (var p in ps) p.Say = Logic.ApplyDict(Logic.Clean(p.Text), Logic.ParseDict("ネコ=ねこ"));
                // The test expects one result per file, each with PCM, a length, subtitles and a
                // title.
                var res = new Engine().Make(ps, v[0], 0, 100, 0, null, null);
                bool twoFiles = res != null && res.Count == 2;
                T(twoFiles, "2ファイル");
                if (twoFiles)
                {
                    T(res[0].Pcm.Length > 44100 && res[0].Ms > 1500, "声が入っている " + res[0].Ms + "ms");
                    // Counting "-->" gives the number of subtitle entries in file 0.
                    int n1 = res[0].Srt.Split(new[] { "-->" }, StringSplitOptions.None).Length - 1;
                    T(n1 == 2, "字幕2行 " + n1);
                    T(res[1].Title == "二つ目", "2つ目の題");

                    Directory.CreateDirectory(dir);
                    string wavPath = Path.Combine(dir, "test.wav");
                    Engine.SaveWav(wavPath, res[0].Pcm);
                    Engine.SaveSrt(Path.Combine(dir, "test.srt"), res[0].Srt);
                    // The saved file is expected to be the PCM plus a 44-byte header.
                    T(new FileInfo(wavPath).Length == res[0].Pcm.Length + 44, "WAV 保存");
                    Console.WriteLine("time " + sw.ElapsedMilliseconds + "ms");
                }

                // 止められる
                T(new Engine().Make(ps, v[0], 0, 100, 0, null, () => true) == null, "止められる");
            }

            Console.WriteLine((ng == 0 ? "ALL OK " : "NG ") + n);
            // Returns 0 only when every check passed, otherwise 1.
            return ng == 0 ? 0 : 1;
        }
    }
}
