/*
 * Drives the editor's main window the way a user would and prints OK or NG for each check, exiting
 * with 1 if any check failed. Main runs six jobs in a fixed order. Each job opens a fresh MainForm
 * through reflection, reads its private controls by field name, and feeds it real keystrokes
 * through xdotool, simulated file drops and answers to the save dialog. Speech checks read the WAV
 * that SpVoice rewrites in the temp folder as it plays. KeepSettings needs Save to have run first,
 * because it expects Save's folder in the settings file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DalvaNor
{
    // ウィンドウを人と同じように使う（キー、ファイルのドロップ、保存のダイアログ）。HOME は使い捨てのものにして動かす
    internal static class UiTests
    {
        /// <summary>
        /// Same path that SpVoice writes to when it has no output stream, so its length tells how
        /// much has been played.
        /// </summary>
        static readonly string SPEAKER = Path.Combine(Path.GetTempPath(), "SAPI-speaker.wav");
        static readonly string WORK = Path.Combine(Path.GetTempPath(), "dalvanor-tests");
        static int passed, failed;

        /// <summary>
        /// Counts rather than throws, so one failed check does not stop the rest of a job.
        /// </summary>
        static void T(bool pass, string what)
        {
            Console.WriteLine((pass ? "OK " : "NG ") + what);
            if (pass) passed++; else failed++;
        }

        [STAThread]
        static int Main()
        {
            Directory.CreateDirectory(WORK);
            // The order matters: KeepSettings checks for the folder that Save last saved to.
            foreach (Action job in new Action[] { Start, Estimate, Drop, Preview, Save, KeepSettings })
            {
                // An exception ends only its own job, counts as one failure named after the
                // method, and lets the next job run.
                try { job(); }
                catch (Exception ex) { T(false, job.Method.Name + ": " + ex); }
            }
            Console.WriteLine(passed + " passed, " + failed + " failed");
            return failed == 0 ? 0 : 1;
        }

        static Form Open()
        {
            // The true argument lets CreateInstance use a non-public constructor; the type is
            // looked up by name in the assembly that holds Logic.
            var f = (Form)Activator.CreateInstance(typeof(Logic).Assembly.GetType("DalvaNor.MainForm"), true);
            f.Show();
            f.Activate();
            Pump(300);
            return f;
        }

        static T Get<T>(Form f, string name)
        {
            // GetField returns null for an unknown name, so a renamed field surfaces as an
            // exception that Main counts as a failure.
            return (T)f.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        static string Info(Form f) { return Get<Label>(f, "info").Text; }

        static bool Wait(Func<bool> done, int ms)
        {
            var sw = Stopwatch.StartNew();
            // Keeps pumping messages while polling every 10 ms; the last done() call lets a
            // condition that turns true right at the timeout still count.
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        /// <summary>
        /// A condition that is never true makes this wait the full time while the form keeps
        /// handling events.
        /// </summary>
        static void Pump(int ms) { Wait(() => false, ms); }

        // 本物のキー（xdotool）を本文に打つ。Ctrl+Enter が改行を入れないことも見る
        static void Press(Form f, string keys)
        {
            // The click 300 pixels inside the window gives it focus before the keys go in;
            // WaitForExit blocks until every key is sent, and the pump then lets the form act on
            // them.
            Process.Start("xdotool", "mousemove " + (f.Left + 300) + " " + (f.Top + 300) + " click 1 key --delay 50 " + keys).WaitForExit();
            Pump(300);
        }

        /// <summary>
        /// Assumes the player's default 22050 Hz 16-bit mono and a 44-byte header: a file of 44 +
        /// 44100 bytes is 22050 samples, so 1 second.
        /// </summary>
        static double SpeakerSeconds() { return File.Exists(SPEAKER) ? (new FileInfo(SPEAKER).Length - 44) / 2 / 22050.0 : 0; }

        // 1. 声の一覧（日本語が先）、はじめての見本、字数と時間。声が無い時は知らせてボタンを止める
        static void Start()
        {
            Form f = Open();
            var voice = Get<ComboBox>(f, "voice");
            T(voice.Items.Count > 1 && ((Voice)voice.Items[0]).Japanese && voice.SelectedIndex == 0, "起動: 声の一覧 " + voice.Items.Count);
            T(Get<TextBox>(f, "dict").Text.Contains("ネコツールズ=ねこつーるず") && Get<TextBox>(f, "body").Text.StartsWith("# はじめに\r\n"), "起動: 見本の辞書と下書き");
            T(Info(f).StartsWith("66 字・だいたい 13 秒"), "起動: " + Info(f));
            f.Close();

            string path = Environment.GetEnvironmentVariable("PATH");
            // With PATH holding only the empty work folder, espeak-ng cannot be found. The finally
            // block restores PATH so later jobs still reach espeak-ng and xdotool.
            Environment.SetEnvironmentVariable("PATH", WORK);
            try
            {
                f = Open();
                T(Info(f).StartsWith("この PC には読み上げの声が入っていません") && !Get<Button>(f, "play").Enabled && !Get<Button>(f, "save").Enabled, "声なし: " + Info(f));
                f.Close();
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        // 2. 文字を打つと、速さを動かすと、目安が変わる
        static void Estimate()
        {
            Form f = Open();
            Get<TextBox>(f, "body").Text = new string('あ', 300);
            string at0 = Info(f);
            Get<TrackBar>(f, "rate").Value = 10;
            // Reads Info straight after each setter, relying on the change events to update it
            // without pumping; going from rate 0 to rate 10 should halve the estimate.
            T(at0.StartsWith("300 字・だいたい 1 分") && Info(f).StartsWith("300 字・だいたい 30 秒"), "目安: " + at0 + " / " + Info(f));
            f.Close();
        }

        // 3. ドロップしたファイルを読む（Shift_JIS と BOM つき UTF-8、改行は CRLF）
        static void Drop()
        {
            Form f = Open();
            var body = Get<TextBox>(f, "body");
            // OnDragDrop is protected, so it is called through reflection to raise the DragDrop
            // event without a real drag.
            var drop = typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance);
            // Both files use LF line breaks; the check expects CRLF after loading. Code page 932
            // is Shift_JIS.
            var files = new Dictionary<string, byte[]> {
                { "sjis.txt", Encoding.GetEncoding(932).GetBytes("# 見出し\nシフトJISの文。") },
                { "bom.txt", Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("# 見出し\nシフトJISの文。")).ToArray() } };
            foreach (var kv in files)
            {
                string p = Path.Combine(WORK, kv.Key);
                File.WriteAllBytes(p, kv.Value);
                var data = new DataObject(DataFormats.FileDrop, new[] { p });
                drop.Invoke(body, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                T(body.Text == "# 見出し\r\nシフトJISの文。", "ドロップ " + kv.Key + ": " + body.Text);
            }
            f.Close();
        }

        // 4. Ctrl+Enter はカーソルの行から読む。Esc で止まる
        static void Preview()
        {
            Form f = Open();
            var body = Get<TextBox>(f, "body");
            Get<TrackBar>(f, "rate").Value = 0;
            body.Text = "長い見出しの行です。長い見出しの行です。\r\nはい。";
            File.Delete(SPEAKER);
            // Ctrl+End puts the cursor on the short last line, so only that line should be spoken.
            Press(f, "ctrl+End ctrl+Return");
            Pump(2500);
            // Under 2 seconds shows that the long first line was skipped; the unchanged ending
            // shows that Ctrl+Return added no newline.
            T(SpeakerSeconds() > 0.2 && SpeakerSeconds() < 2 && body.Text.EndsWith("です。\r\nはい。"), "試しに聞く: カーソルの行だけ " + SpeakerSeconds() + " 秒");

            body.Text = string.Concat(Enumerable.Repeat("これは止めるための長い文です。", 20));
            File.Delete(SPEAKER);
            Press(f, "ctrl+Home ctrl+Return");
            Pump(1000);
            Press(f, "Escape");
            // Play rewrites the whole file for each chunk, so an unchanged length 1.5 s after Esc
            // shows that no further chunk was played.
            double stopped = SpeakerSeconds();
            Pump(1500);
            T(stopped > 0 && SpeakerSeconds() == stopped && stopped < 20, "試しに聞く: Esc で止まる " + stopped + " 秒");
            f.Close();
        }

        // 保存のダイアログが出たら名前を入れて「保存」を押す
        static void Answer(string path)
        {
            var t = new System.Windows.Forms.Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                // Polls from the UI thread, so it also runs inside the dialog's own message loop;
                // it must be started before the key that opens the dialog.
                Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.AcceptButton != null && x.Modal);
                if (d == null) return;
                // Stopping at the first dialog keeps this answer from being given to a later one.
                t.Stop();
                // The file-name box is taken to be the first combo box whose text ends in .wav.
                All(d).OfType<ComboBox>().First(c => c.Text.EndsWith(".wav")).Text = path;
                d.AcceptButton.PerformClick();
            };
            t.Start();
        }

        /// <summary>
        /// Depth first, with each control listed before its children.
        /// </summary>
        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k))); }

        // 5. Ctrl+S で保存（見出しごとのファイルと字幕）。空なら知らせる。Esc でやめる
        static void Save()
        {
            Form f = Open();
            var body = Get<TextBox>(f, "body");
            // An empty body should give the message without opening a dialog, so no Answer is set
            // up.
            body.Text = "";
            Press(f, "ctrl+s");
            T(Info(f) == "読み上げる文章を入れてください", "保存: 空 " + Info(f));

            string dir = Path.Combine(WORK, "save");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            body.Text = "# 一\r\nこんにちは。\r\n# 二\r\nさようなら。";
            Get<CheckBox>(f, "split").Checked = true;
            Answer(Path.Combine(dir, "talk.wav"));
            Press(f, "ctrl+s");
            Wait(() => Info(f).StartsWith("保存しました") || Info(f).StartsWith("ERR"), 15000);
            string[] names = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x).ToArray();
            // With split on, each heading gets its own numbered WAV and SRT, named from the chosen
            // file and the heading.
            T(Info(f).StartsWith("保存しました: 2 ファイル") && string.Join(",", names) == "talk_01_一.srt,talk_01_一.wav,talk_02_二.srt,talk_02_二.wav", "保存: " + Info(f) + " " + string.Join(",", names));
            byte[] wav = File.ReadAllBytes(Path.Combine(dir, "talk_02_二.wav"));
            // Offsets 22, 24, 34 and 40 are channels, sample rate, bit depth and data size. A data
            // size of length − 44 means a plain 44-byte header, and more than 44100 bytes is over
            // half a second at 88200 bytes per second.
            T(BitConverter.ToInt32(wav, 24) == 44100 && BitConverter.ToInt16(wav, 22) == 1 && BitConverter.ToInt16(wav, 34) == 16 && BitConverter.ToInt32(wav, 40) == wav.Length - 44 && wav.Length > 44100,
                "保存: 44.1 kHz 16 ビット モノラル " + wav.Length);
            string srt = File.ReadAllText(Path.Combine(dir, "talk_02_二.srt"));
            T(srt.StartsWith("1\r\n00:00:00,000 --> ") && srt.Contains("\r\n二\r\n\r\n2\r\n") && srt.EndsWith("さようなら。\r\n\r\n"), "保存: 字幕 " + srt);

            Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            body.Text = string.Concat(Enumerable.Repeat("これはやめるための長い文です。", 100));
            Answer(Path.Combine(dir, "long.wav"));
            Press(f, "ctrl+s");
            Press(f, "Escape");
            // The progress bar hiding marks the end of the save, whether it finished or was
            // cancelled; no files may be left behind.
            Wait(() => !Get<ProgressBar>(f, "bar").Visible, 30000);
            T(Info(f) == "やめました" && Directory.GetFiles(dir).Length == 0, "保存: Esc でやめる " + Info(f));

            // 作っている途中でウィンドウを閉じる。落ちればここから先へ進まない
            Answer(Path.Combine(dir, "closed.wav"));
            Press(f, "ctrl+s");
            // If closing mid-save crashes the process, the check below is never printed, so
            // reaching it is the test.
            bool saving = Wait(() => Info(f).StartsWith("作っています"), 15000);
            f.Close();
            Pump(3000);
            T(saving, "保存: 途中で閉じる");
        }

        // 6. 閉じる時に残し、次に開いた時に戻す。範囲の外の数と、もう無い声は使わない
        static void KeepSettings()
        {
            Form f = Open();
            // Needs at least three voices.
            Get<ComboBox>(f, "voice").SelectedIndex = 2;
            string name = Get<ComboBox>(f, "voice").Text;
            Get<TrackBar>(f, "rate").Value = 3;
            Get<TrackBar>(f, "pitch").Value = -2;
            Get<TrackBar>(f, "vol").Value = 50;
            Get<NumericUpDown>(f, "gap").Value = 500;
            Get<NumericUpDown>(f, "paraGap").Value = 1200;
            Get<NumericUpDown>(f, "maxLen").Value = 60;
            Get<CheckBox>(f, "srt").Checked = false;
            Get<CheckBox>(f, "split").Checked = true;
            Get<CheckBox>(f, "clean").Checked = false;
            Get<TextBox>(f, "dict").Text = "猫=ねこ";
            Get<TextBox>(f, "body").Text = "下書き";
            f.Close();

            f = Open();
            T(Get<ComboBox>(f, "voice").Text == name && Get<TrackBar>(f, "rate").Value == 3 && Get<TrackBar>(f, "pitch").Value == -2 && Get<TrackBar>(f, "vol").Value == 50
                && Get<NumericUpDown>(f, "gap").Value == 500 && Get<NumericUpDown>(f, "paraGap").Value == 1200 && Get<NumericUpDown>(f, "maxLen").Value == 60
                && !Get<CheckBox>(f, "srt").Checked && Get<CheckBox>(f, "split").Checked && !Get<CheckBox>(f, "clean").Checked
                && Get<TextBox>(f, "dict").Text == "猫=ねこ" && Get<TextBox>(f, "body").Text == "下書き", "設定: 戻る " + name);
            string conf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools", "tts-file.txt");
            T(File.ReadAllLines(conf).Contains("dir=" + Path.Combine(WORK, "save")), "設定: 最後のフォルダ");
            f.Close();

            // Voice name, rate, volume and length are out of range, so the form should fall back
            // to its first voice and clamp the numbers (rate 99 to 10, volume −5 to 0, length 3 to
            // 10), while srt=yes should leave subtitles unchecked.
            File.WriteAllLines(conf, new[] { "voice=もう無い声", "rate=99", "vol=-5", "len=3", "srt=yes" });
            f = Open();
            T(Get<ComboBox>(f, "voice").SelectedIndex == 0 && Get<TrackBar>(f, "rate").Value == 10 && Get<TrackBar>(f, "vol").Value == 0
                && Get<NumericUpDown>(f, "maxLen").Value == 10 && !Get<CheckBox>(f, "srt").Checked, "設定: 範囲の外と無い声");
            f.Close();
        }
    }
}
