/*
 * A Windows Forms front end that turns pasted or dropped text into WAV files, with optional SRT
 * subtitles, through Engine. Pieces splits the text with Logic using the side-panel settings and
 * rewrites each piece through the reading dictionary. The pieces are then either previewed
 * asynchronously or rendered on a background STA thread, which posts progress and a final message
 * back to the UI thread. Settings, dictionary and draft live in plain files under local
 * application data; they are read in the constructor and written when the form closes. Main also
 * offers a self-test mode and a demo mode that saves sample output and a screenshot, then exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DalvaNor
{
    // 文章を音声ファイルに（Windows 標準の声）
    internal class MainForm : Form
    {
        static readonly Color INK = Color.FromArgb(34, 30, 26), SOFT = Color.FromArgb(251, 250, 247);
        static readonly string DIR = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools");
        /// <summary>
        /// CONF holds one name=value pair per line; DICT and DRAFT store the dictionary box and
        /// body text verbatim.
        /// </summary>
        static readonly string CONF = Path.Combine(DIR, "tts-file.txt");
        static readonly string DICT = Path.Combine(DIR, "tts-file-dict.txt");
        static readonly string DRAFT = Path.Combine(DIR, "tts-file-draft.txt");

        readonly TextBox body = new TextBox();
        readonly TextBox dict = new TextBox();
        readonly ComboBox voice = new ComboBox();
        readonly TrackBar rate = new TrackBar(), pitch = new TrackBar(), vol = new TrackBar();
        readonly NumericUpDown gap = new NumericUpDown(), paraGap = new NumericUpDown(), maxLen = new NumericUpDown();
        readonly CheckBox srt = new CheckBox(), split = new CheckBox(), clean = new CheckBox();
        readonly Button play = new Button(), save = new Button(), stop = new Button();
        readonly Label info = new Label(), rateL = new Label(), pitchL = new Label(), volL = new Label();
        readonly ProgressBar bar = new ProgressBar();
        readonly Engine engine = new Engine();
        List<Voice> voices = new List<Voice>();
        /// <summary>
        /// volatile because the worker thread polls it through the cancel callback while the UI
        /// thread sets it from the stop button and Escape.
        /// </summary>
        volatile bool cancel;
        /// <summary>
        /// Set while a render runs; Save returns early when it is true, so at most one worker is
        /// started from Save at a time.
        /// </summary>
        bool busy;
        Dictionary<string, string> conf = new Dictionary<string, string>();
        /// <summary>
        /// A non-null value is the demo output folder. It also suppresses writing settings and
        /// opening Explorer.
        /// </summary>
        public string Demo;

        public MainForm()
        {
            Text = "ネコ読み上げ";
            Font = new Font("Yu Gothic UI", 10);
            BackColor = Color.White;
            ClientSize = new Size(900, 600);
            MinimumSize = new Size(640, 460);
            StartPosition = FormStartPosition.CenterScreen;
            // If extraction fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            // 上の列
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(8, 8, 8, 0),
                BackColor = SOFT, WrapContents = false };
            voice.DropDownStyle = ComboBoxStyle.DropDownList;
            voice.Width = 190;
            voice.Margin = new Padding(0, 6, 10, 0);
            top.Controls.Add(Lab("声"));
            top.Controls.Add(voice);
            Slider(top, "速さ", rate, rateL, -10, 10, 0);
            Slider(top, "高さ", pitch, pitchL, -10, 10, 0);
            Slider(top, "音量", vol, volL, 0, 100, 100);
            Btn(play, "▶ 試しに聞く", false);
            play.Margin = new Padding(6, 4, 0, 0);
            top.Controls.Add(play);
            Btn(stop, "■", false);
            stop.Width = 40;
            stop.Margin = new Padding(4, 4, 0, 0);
            top.Controls.Add(stop);

            // 右の辞書と設定
            var side = new Panel { Dock = DockStyle.Right, Width = 280, Padding = new Padding(8), BackColor = SOFT };
            var dt = new Label { Text = "読み辞書（1行に「書き方=読み方」）", Dock = DockStyle.Top,
                Height = 22, ForeColor = Color.DimGray };
            dict.Multiline = true;
            dict.ScrollBars = ScrollBars.Vertical;
            dict.Dock = DockStyle.Fill;
            dict.Font = new Font("Yu Gothic UI", 10);
            var opt = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 212, ColumnCount = 2,
                Padding = new Padding(0, 6, 0, 0) };
            opt.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            opt.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            Num(opt, "文のあとの間（ミリ秒）", gap, 0, 3000, 300, 50);
            Num(opt, "段落・見出しのあと", paraGap, 0, 5000, 900, 100);
            Num(opt, "字幕1行の字数", maxLen, 10, 200, 40, 5);
            Chk(opt, srt, "字幕（SRT）も作る", true);
            Chk(opt, split, "「# 見出し」ごとに別のファイル", false);
            Chk(opt, clean, "URL・絵文字・記号は読まない", true);
            side.Controls.Add(dict);
            side.Controls.Add(dt);
            side.Controls.Add(opt);

            // 下の列
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8), BackColor = SOFT };
            Btn(save, "💾 WAV で保存", true);
            save.Dock = DockStyle.Right;
            save.Width = 170;
            bar.Dock = DockStyle.Bottom;
            bar.Height = 6;
            bar.Visible = false;
            info.Dock = DockStyle.Fill;
            info.TextAlign = ContentAlignment.MiddleLeft;
            info.ForeColor = Color.DimGray;
            bottom.Controls.Add(info);
            bottom.Controls.Add(save);
            bottom.Controls.Add(bar);

            // 本文
            body.Multiline = true;
            body.ScrollBars = ScrollBars.Vertical;
            body.Dock = DockStyle.Fill;
            body.Font = new Font("Yu Gothic UI", 12);
            body.AcceptsTab = true;
            body.AllowDrop = true;
            body.MaxLength = 0;
            var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            pad.Controls.Add(body);

            // Docked controls are laid out from the last added to the first, so top, bottom and
            // side claim their edges before pad fills the rest.
            Controls.Add(pad);
            Controls.Add(side);
            Controls.Add(bottom);
            Controls.Add(top);

            body.TextChanged += (s, e) => { Info(); };
            rate.ValueChanged += (s, e) => { Info(); };
            play.Click += (s, e) => { Preview(); };
            // Stop cancels a render between pieces and also purges any preview.
            stop.Click += (s, e) => { cancel = true; engine.Stop(); };
            save.Click += (s, e) => { Save(); };
            body.DragEnter += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            body.DragDrop += (s, e) =>
            {
                string[] fs = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is read, and its line endings become CRLF for the
                // multiline TextBox.
                if (fs.Length > 0) body.Text = Crlf(ReadText(fs[0]));
            };
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                // SuppressKeyPress keeps Ctrl+Enter from also inserting a newline into the body.
                if (e.Control && e.KeyCode == Keys.Return) { Preview(); e.SuppressKeyPress = true; return; }
                if (e.Control && e.KeyCode == Keys.S) { Save(); e.Handled = true; return; }
                if (e.KeyCode == Keys.Escape) { cancel = true; engine.Stop(); }
            };
            // Voices load after the window appears. In demo mode, RunDemo is queued with
            // BeginInvoke so it runs after this handler returns; otherwise memory is trimmed once.
            Shown += (s, e) => { LoadVoices(); Info(); if (Demo != null) BeginInvoke(new Action(RunDemo)); else TrimWorkingSet(); };
            FormClosing += (s, e) => { engine.Stop(); Store(); };

            // Runs last, after every control has its range, so the clamped stored values can be
            // assigned.
            Restore();
        }

        static Label Lab(string t) { return new Label { Text = t, AutoSize = true, Margin = new Padding(0, 10, 4, 0) }; }

        void Slider(FlowLayoutPanel p, string name, TrackBar t, Label val, int min, int max, int v)
        {
            t.Minimum = min;
            t.Maximum = max;
            t.Value = v;
            t.Width = 100;
            t.TickStyle = TickStyle.None;
            t.Margin = new Padding(0, 4, 0, 0);
            t.SmallChange = 1;
            // The 0..100 volume slider pages by 10, and the -10..10 sliders page by 2.
            t.LargeChange = max > 20 ? 10 : 2;
            val.AutoSize = true;
            val.Margin = new Padding(0, 10, 10, 0);
            val.ForeColor = Color.DimGray;
            t.ValueChanged += (s, e) => { val.Text = t.Value.ToString(); };
            val.Text = v.ToString();
            p.Controls.Add(Lab(name));
            p.Controls.Add(t);
            p.Controls.Add(val);
        }

        void Btn(Button b, string t, bool main)
        {
            b.Text = t;
            b.FlatStyle = FlatStyle.Flat;
            b.Height = 36;
            // The main button keeps the width its caller sets; the others size to their text.
            b.AutoSize = !main;
            b.Cursor = Cursors.Hand;
            b.Font = new Font("Yu Gothic UI", main ? 11 : 10, FontStyle.Bold);
            b.BackColor = main ? INK : Color.White;
            b.ForeColor = main ? Color.White : INK;
            b.FlatAppearance.BorderColor = main ? INK : Color.Gainsboro;
        }

        void Num(TableLayoutPanel p, string t, NumericUpDown n, int min, int max, int v, int step)
        {
            n.Minimum = min;
            n.Maximum = max;
            n.Value = v;
            n.Increment = step;
            n.Width = 76;
            p.Controls.Add(new Label { Text = t, AutoSize = true, Margin = new Padding(0, 6, 0, 0) });
            p.Controls.Add(n);
        }

        void Chk(TableLayoutPanel p, CheckBox c, string t, bool v)
        {
            c.Text = t;
            c.Checked = v;
            c.AutoSize = true;
            p.Controls.Add(c);
            p.SetColumnSpan(c, 2);
        }

        void LoadVoices()
        {
            voices = Engine.Voices();
            voice.Items.Clear();
            foreach (Voice v in voices) voice.Items.Add(v);
            string want = Get("voice");
            // The saved voice is matched by display name. When it is absent, FindIndex gives -1
            // and Math.Max selects the first voice.
            voice.SelectedIndex = voices.Count == 0 ? -1
                : Math.Max(0, voices.FindIndex(v => v.Name == want));
            if (voices.Count == 0)
            {
                info.Text = "この PC には読み上げの声が入っていません（設定 → 時刻と言語 → 音声 で追加できます）";
                save.Enabled = play.Enabled = false;
            }
        }

        void Info()
        {
            if (voices.Count == 0) return;
            string t = body.Text;
            // n counts only non-whitespace characters. Under a minute the estimate is shown in
            // seconds with a floor of 1 (0.42 minutes gives 25 秒); otherwise it is shown as
            // minutes with one decimal.
            int n = t.Count(c => !char.IsWhiteSpace(c));
            double m = Logic.Minutes(t, rate.Value);
            info.Text = n.ToString("#,0") + " 字・だいたい "
                + (m < 1 ? Math.Max(1, (int)Math.Round(m * 60)) + " 秒" : Math.Round(m, 1) + " 分")
                + "　｜　Ctrl+Enter で試しに聞く・Ctrl+S で保存";
        }

        List<Piece> Pieces(string text)
        {
            List<Piece> ps = Logic.Split(text, (int)maxLen.Value, (int)gap.Value, (int)paraGap.Value, split.Checked);
            List<KeyValuePair<string, string>> d = Logic.ParseDict(dict.Text);
            // Cleaning, when enabled, runs before the dictionary, so dictionary entries match the
            // cleaned text.
            foreach (Piece p in ps) p.Say = Logic.ApplyDict(clean.Checked ? Logic.Clean(p.Text) : p.Text, d);
            // Pieces left empty or all whitespace are dropped, so a non-empty body can still yield
            // no pieces.
            return ps.Where(p => p.Say.Trim().Length > 0).ToList();
        }

        Voice Sel() { return voice.SelectedItem as Voice; }

        void Preview()
        {
            if (voices.Count == 0) return;
            string t = body.SelectedText;
            if (t.Length == 0)
            {
                // With no selection, the preview starts at the beginning of the caret's line and
                // is capped at 400 characters. For "ab\ncd" with the caret at 4, the search from 3
                // finds '\n' at 2, so t is "cd".
                int a = body.Text.LastIndexOf("\n", Math.Max(0, body.SelectionStart - 1)) + 1;
                t = body.Text.Substring(Math.Min(a, body.Text.Length));
                if (t.Length > 400) t = t.Substring(0, 400);
            }
            List<Piece> ps = Pieces(t);
            // Here pauses go into each piece's XML, whereas Make appends silence bytes instead.
            string xml = string.Concat(ps.Select(p => Logic.Xml(p.Say, pitch.Value, p.PauseMs)));
            if (xml.Length > 0) engine.Preview(Sel(), xml, rate.Value, vol.Value);
        }

        void Save()
        {
            if (busy || voices.Count == 0) return;
            List<Piece> ps = Pieces(body.Text);
            if (ps.Count == 0) { info.Text = "読み上げる文章を入れてください"; return; }
            string name = Logic.FileStem(body.Text, DateTime.Now);
            string path;
            using (var d = new SaveFileDialog
            {
                Filter = "WAV 音声|*.wav",
                FileName = name + ".wav",
                InitialDirectory = Get("dir") ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                path = d.FileName;
            }
            // The chosen folder becomes the next dialog's initial folder and is kept in the
            // settings file.
            Set("dir", Path.GetDirectoryName(path));
            Make(ps, path, null);
        }

        // 別のスレッドで作る。UI は触らず、終わったら戻す
        void Make(List<Piece> ps, string path, Action done)
        {
            // Every control value is read here on the UI thread into locals, because the worker
            // thread must not touch controls.
            busy = true;
            cancel = false;
            save.Enabled = false;
            bar.Visible = true;
            bar.Value = 0;
            engine.Stop();
            Voice v = Sel();
            int r = rate.Value, vo = vol.Value, pi = pitch.Value;
            bool wantSrt = srt.Checked;
            var sw = Stopwatch.StartNew();
            var th = new System.Threading.Thread(() =>
            {
                string msg;
                List<string> files = new List<string>();
                try
                {
                    List<Result> rs = engine.Make(ps, v, r, vo, pi,
                        (i, n) => BeginInvoke(new Action(() => { bar.Value = i * 100 / n; info.Text = "作っています… " + i + " / " + n; })),
                        () => cancel);
                    if (rs == null) msg = "やめました";
                    else
                    {
                        string dir = Path.GetDirectoryName(path);
                        string stem = Path.GetFileNameWithoutExtension(path);
                        for (int k = 0; k < rs.Count; k++)
                        {
                            // A single result keeps the chosen name. Several results get a
                            // two-digit number and a cleaned title, so for "talk.wav" a second
                            // part titled "使い方" becomes "talk_02_使い方.wav".
                            string f = rs.Count == 1 ? stem
                                : stem + "_" + (k + 1).ToString("00") + (rs[k].Title != null ? "_" + Safe(rs[k].Title) : "");
                            string p = Path.Combine(dir, f + ".wav");
                            Engine.SaveWav(p, rs[k].Pcm);
                            files.Add(p);
                            if (wantSrt) Engine.SaveSrt(Path.Combine(dir, f + ".srt"), rs[k].Srt);
                        }
                        // Result.Ms values are summed and shown as minutes and seconds: 125000
                        // gives 2分5秒.
                        long ms = rs.Sum(x => x.Ms);
                        msg = "保存しました: "
                            + (rs.Count == 1 ? Path.GetFileName(files[0]) : rs.Count + " ファイル")
                            + "（" + (ms / 60000) + "分" + (ms / 1000 % 60) + "秒"
                            + (wantSrt ? "・字幕つき" : "") + "）　"
                            + "作るのにかかった時間 " + Math.Round(sw.Elapsed.TotalSeconds, 1) + " 秒";
                    }
                }
                catch (Exception ex) { msg = "ERR 作れませんでした: " + ex.Message; }
                // All UI updates and the busy reset happen back on the UI thread, including after
                // a failure, so the save button is always re-enabled. Once the window is closed
                // there is nothing left to update.
                try { BeginInvoke(new Action(() =>
                {
                    busy = false;
                    save.Enabled = true;
                    bar.Visible = false;
                    info.Text = msg;
                    // 試験では保存された場所を開かない（収まり具合の確認に邪魔）
                    if (files.Count > 0 && Demo == null)
                    {
                        // Opens Explorer with the first saved file selected; a failure to start it
                        // is ignored.
                        try { Process.Start("explorer.exe", "/select,\"" + files[0] + "\""); } catch { }
                    }
                    // done runs last, after info.Text holds the final message; RunDemo relies on
                    // this to capture and print it.
                    if (done != null) done();
                })); } catch (InvalidOperationException) { }
            });
            // The SAPI COM objects Engine.Make creates live on this thread, so it gets a
            // single-threaded apartment. As a background thread, it does not keep the process
            // alive after the window closes.
            th.SetApartmentState(System.Threading.ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// CRLF is first collapsed to LF so it is not doubled, and null becomes empty: "a\nb\r\nc"
        /// gives "a\r\nb\r\nc".
        /// </summary>
        static string Crlf(string s) { return (s ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"); }

        static string Safe(string s)
        {
            // Each run of characters not allowed in file names, or of whitespace, becomes one
            // underscore before the 20-character cut, so "見出し 1/2" gives "見出し_1_2".
            s = System.Text.RegularExpressions.Regex.Replace(s, "[\\\\/:*?\"<>|\\s]+", "_");
            return s.Length > 20 ? s.Substring(0, 20) : s;
        }

        // 文字コードを見て読む（UTF-8 / Shift_JIS）
        static string ReadText(string f)
        {
            byte[] b = File.ReadAllBytes(f);
            // The strict UTF-8 decoder throws on invalid bytes, which sends the file to the code
            // page 932 fallback; a leading BOM character is removed.
            try { return new UTF8Encoding(false, true).GetString(b).TrimStart('\uFEFF'); }
            catch { return Encoding.GetEncoding(932).GetString(b); }
        }

        // 設定は1行 1組の「名前=値」
        string Get(string k) { string v; return conf.TryGetValue(k, out v) ? v : null; }
        void Set(string k, string v) { conf[k] = v; }

        void Restore()
        {
            try
            {
                foreach (string l in File.ReadAllLines(CONF))
                {
                    // Splits at the first '=', so values may contain '='. Lines with no '=' or a
                    // leading '=' are skipped, and a later duplicate name wins.
                    int i = l.IndexOf('=');
                    if (i > 0) conf[l.Substring(0, i)] = l.Substring(i + 1);
                }
            }
            catch { }
            int n;
            // Values are clamped to each control's range because assigning an out-of-range value
            // to a TrackBar or NumericUpDown throws.
            if (int.TryParse(Get("rate"), out n)) rate.Value = Math.Max(-10, Math.Min(10, n));
            if (int.TryParse(Get("pitch"), out n)) pitch.Value = Math.Max(-10, Math.Min(10, n));
            if (int.TryParse(Get("vol"), out n)) vol.Value = Math.Max(0, Math.Min(100, n));
            if (int.TryParse(Get("gap"), out n)) gap.Value = Math.Max(0, Math.Min(3000, n));
            if (int.TryParse(Get("para"), out n)) paraGap.Value = Math.Max(0, Math.Min(5000, n));
            if (int.TryParse(Get("len"), out n)) maxLen.Value = Math.Max(10, Math.Min(200, n));
            // A missing key keeps the default; "1" checks the box and any other value unchecks it.
            if (Get("srt") != null) srt.Checked = Get("srt") == "1";
            if (Get("split") != null) split.Checked = Get("split") == "1";
            if (Get("clean") != null) clean.Checked = Get("clean") == "1";
            try
            {
                // The sample dictionary is used only when no dictionary file exists.
                dict.Text = Crlf(File.Exists(DICT) ? File.ReadAllText(DICT)
                    : "# 読み方を直したい言葉\nネコツールズ=ねこつーるず\n");
            }
            catch { }
            try
            {
                body.Text = Crlf(File.Exists(DRAFT) ? File.ReadAllText(DRAFT)
                    : "# はじめに\nここに読み上げたい文章を貼り付けます。\n「▶ 試しに聞く」で声を確かめて、「💾 WAV で保存」を押すと音声ファイルができます。");
            }
            catch { }
        }

        void Store()
        {
            // Demo runs never overwrite the user's settings, dictionary or draft.
            if (Demo != null) return;
            try
            {
                Directory.CreateDirectory(DIR);
                Voice v = Sel();
                if (v != null) Set("voice", v.Name);
                Set("rate", rate.Value.ToString());
                Set("pitch", pitch.Value.ToString());
                Set("vol", vol.Value.ToString());
                Set("gap", gap.Value.ToString());
                Set("para", paraGap.Value.ToString());
                Set("len", maxLen.Value.ToString());
                Set("srt", srt.Checked ? "1" : "0");
                Set("split", split.Checked ? "1" : "0");
                Set("clean", clean.Checked ? "1" : "0");
                // Every pair in conf is rewritten, including "dir" and any names read at startup
                // that this code does not set.
                File.WriteAllLines(CONF, conf.Select(kv => kv.Key + "=" + kv.Value));
                File.WriteAllText(DICT, dict.Text);
                File.WriteAllText(DRAFT, body.Text);
            }
            catch { }
        }

        // 試験用。文章を入れて保存し、画面を画像に残して終わる
        void RunDemo()
        {
            body.Text = Crlf("# ネコ読み上げ\n"
                + "文章を貼るだけで、Windows の声が読み上げて音声ファイルにします。字幕のファイルも同時にできます。\n\n"
                + "# 使い方\n"
                + "読み方を直したい言葉は、右の読み辞書に書きます。");
            Directory.CreateDirectory(Demo);
            // Set before Pieces runs, since Pieces reads split.Checked.
            split.Checked = true;
            Make(Pieces(body.Text), Path.Combine(Demo, "demo.wav"), () =>
            {
                // Captures the window with the final message already shown, prints that message to
                // the console, then closes the form.
                using (var bmp = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                    bmp.Save(Path.Combine(Demo, "window.png"));
                }
                Console.WriteLine("demo " + info.Text);
                Close();
            });
        }

        [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
        static extern bool SetProcessWorkingSetSize(IntPtr h, IntPtr min, IntPtr max);

        void TrimWorkingSet()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Passing -1 for both sizes asks Windows to trim the process working set; any failure
            // is ignored.
            try { SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1)); }
            catch { }
        }
    }

    internal static class Program
    {
        // --selftest DIR は調べて終わる。--demo DIR は見本を保存して終わる
        [STAThread]
        static int Main(string[] args)
        {
            // Self-test mode returns its own exit code before any form is created.
            if (args.Length == 2 && args[0] == "--selftest") return SelfTest.Run(args[1]);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var f = new MainForm();
            // Set before Application.Run so the Shown handler sees demo mode.
            if (args.Length == 2 && args[0] == "--demo") f.Demo = args[1];
            Application.Run(f);
            return 0;
        }
    }
}
