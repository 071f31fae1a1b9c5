/*
 * Turns a plain-text script into spoken pieces and builds the helper outputs for them: per-piece
 * speech markup, SRT subtitles, playback-length estimates, file names and 16-bit PCM WAV headers.
 * Split drives the text side: it walks the lines, handles headings and blank lines, and hands each
 * line to Sentences, which cuts at sentence ends and then at commas or fixed lengths. ParseDict
 * builds a longest-first reading list that ApplyDict uses in one pass, normally after Clean. The
 * other helpers are standalone calculations on milliseconds, byte counts and sample rates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace DalvaNor
{
    /// <summary>
    /// One spoken unit produced by Split, with the pause to insert after it and the output file it
    /// belongs to.
    /// </summary>
    public class Piece
    {
        public string Text;
        /// <summary>
        /// Split leaves this empty; the self test fills it with ApplyDict(Clean(Text)), so the
        /// spoken form can differ from Text.
        /// </summary>
        public string Say;
        public int PauseMs;      // このかたまりの後にどれだけ黙るか
        public int File;         // 何番目のファイルか
        /// <summary>
        /// Split sets this to the most recent heading text, or null if no heading has appeared yet.
        /// </summary>
        public string Title;     // ファイル名にする見出し
    }

    /// <summary>画面に出さない作業（テストで調べられる形）</summary>
    public static class Logic
    {
        // ================= 原稿を切る =================
        // ・空行と見出しの後は長い間（paraMs）
        // ・見出し（# から始まる行）は # を落として読む。splitFiles のときは見出しで別ファイルにする

        public static List<Piece> Split(string text, int maxLen, int pauseMs, int paraMs, bool splitFiles)
        {
            var ps = new List<Piece>();
            // The file counter and current title carry over from line to line.
            int file = 0; string lastTitle = null;
            bool blank = false;
            foreach (var line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string t = line.Trim();
                if (t.Length == 0) { blank = true; continue; }
                // 見出し（行の先頭の # を落として、文の切り目にする）
                var m = Regex.Match(t, @"^#+\s*(.+)$");
                if (m.Success)
                {
                    // The counter only moves once some piece exists, so a heading on the first
                    // line stays in file 0.
                    if (splitFiles && ps.Count > 0) file++;
                    lastTitle = m.Groups[1].Value.Trim();
                    t = lastTitle;
                    blank = true;
                }
                // Raises the previous piece's pause only within the same file, so a new file never
                // inherits the long pause. In the self test, "はじめに" goes from 300 to 900 when the
                // next line arrives.
                if (blank && ps.Count > 0 && ps[ps.Count - 1].File == file)
                    ps[ps.Count - 1].PauseMs = Math.Max(ps[ps.Count - 1].PauseMs, paraMs);

                // After a heading the flag stays set, so the heading's own last piece gets paraMs
                // when the next line is read.
                blank = m.Success; // 見出し行は長い間

                foreach (var s in Sentences(t, maxLen))
                    ps.Add(new Piece { Text = s, PauseMs = pauseMs, File = file, Title = lastTitle });
            }
            // Only the very last piece loses its pause; the last piece of an earlier file keeps
            // its value.
            if (ps.Count > 0) ps[ps.Count - 1].PauseMs = 0;
            return ps;
        }

        /// <summary>文の終わり（。？！）で切る。閉じかっこは前の文につける</summary>
        public static IEnumerable<string> Sentences(string line, int maxLen)
        {
            // Each match is a run of text up to its end marks plus any closing brackets, or a bare
            // run of marks. "「こんにちは。」と言った。" gives "「こんにちは。」" and "と言った。".
            foreach (Match m in Regex.Matches(line, @"[^。！？!?]+[。！？!?」』）)]*|[。！？!?]+"))
            {
                string s = m.Value.Trim();
                if (s.Length == 0) continue;
                // A maxLen of zero or less turns off all length splitting.
                if (maxLen <= 0 || s.Length <= maxLen) { yield return s; continue; }
                // 長い文は読点で切る
                var buf = new StringBuilder();
                foreach (Match w in Regex.Matches(s, @"[^、，,]+[、，,]?"))
                {
                    // Clauses are packed until the next one would overflow. With maxLen 12 and
                    // four 6-character clauses, this gives two pieces of 12.
                    if (buf.Length > 0 && buf.Length + w.Value.Length > maxLen) { yield return buf.ToString().Trim(); buf.Clear(); }
                    buf.Append(w.Value);
                    // A clause without commas is cut hard. Fifty characters with maxLen 10 yield
                    // 10, 10, 10 and 10 here, then the last 10 at the end, so no piece exceeds 1.5
                    // × maxLen.
                    while (buf.Length > maxLen * 1.5)
                    {
                        yield return buf.ToString(0, maxLen); buf.Remove(0, maxLen);
                    }
                }
                if (buf.Length > 0) yield return buf.ToString().Trim();
            }
        }

        // ================= 辞書 =================
        // 「言葉=読み」を、長い言葉から置きかえる
        public static List<KeyValuePair<string, string>> ParseDict(string text)
        {
            var d = new List<KeyValuePair<string, string>>();
            foreach (var line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string t = line.Trim();
                // Lines starting with # or // are treated as notes.
                if (t.Length == 0 || t.StartsWith("#") || t.StartsWith("//")) continue;
                // The lazy key ends at the first separator, so the reading may itself contain
                // separators.
                var m = Regex.Match(t, @"^(.+?)\s*(?:=|＝|,|，|\t|→)\s*(.+)$");
                if (!m.Success) continue;
                d.Add(new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value));
            }
            // OrderByDescending is stable, so keys of equal length keep their order in the text.
            return d.OrderByDescending(x => x.Key.Length).ToList(); // 長い言葉から置きかえる
        }
        public static string ApplyDict(string s, List<KeyValuePair<string, string>> dict)
        {
            if (dict == null || dict.Count == 0) return s;
            // Alternatives are tried in list order, so the longest key wins when several match at
            // one position.
            var re = new Regex(string.Join("|", dict.Select(x => Regex.Escape(x.Key))));
            var map = new Dictionary<string, string>();
            // For a repeated key, the first (longest-sorted, earliest) reading is used.
            foreach (var x in dict) if (!map.ContainsKey(x.Key)) map[x.Key] = x.Value; // 置きかえた後をまた置きかえない
            // A single pass leaves replaced text unscanned: with "猫=ねこ" and "ね=NE", "猫" becomes
            // "ねこ", not "NEこ".
            return re.Replace(s, m => map[m.Value]);
        }

        /// <summary>読む前のきまり。リンクは URL だと読まれて長い。絵文字と区切り記号は落とす</summary>
        public static string Clean(string s)
        {
            s = Regex.Replace(s, @"https?://\S+", "リンク");
            // Removes a symbol block, surrogate pairs and the variation selector.
            s = Regex.Replace(s, @"[☀-➿]|[\uD83C-\uDBFF][\uDC00-\uDFFF]|[\uFE0F]", "");
            // Decoration and bracket marks become spaces, so neighbouring words stay separated
            // before the whitespace is collapsed.
            s = Regex.Replace(s, @"[★☆■□◆◇●○※#＃\*＊_＿|｜<>＜＞\[\]［］{}｛｝]+", " ");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        // ================= 話し方の args に入れるかたち =================
        /// <summary>高さ（-10から10）と、後に入れる間</summary>
        public static string Xml(string say, int pitch, int pauseMs)
        {
            string x = SecurityElement.Escape(say ?? "");
            // Pitch is clamped, so 99 becomes 10; the silence tag is added only for a positive
            // pause.
            return "<pitch absmiddle=\"" + Math.Max(-10, Math.Min(10, pitch)) + "\">" + x + "</pitch>"
                 + (pauseMs > 0 ? "<silence msec=\"" + pauseMs + "\"/>" : "");
        }

        // ================= 字幕 =================
        // texts と、それぞれの「頭」「長さ」（ミリ秒）から、SRT を作る
        public static string Srt(IList<string> texts, IList<long> startMs, IList<long> lenMs)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < texts.Count; i++)
            {
                // Numbers blocks from 1 and uses CRLF line ends. startMs and lenMs need at least
                // texts.Count entries.
                sb.Append(i + 1).Append("\r\n")
                  .Append(Time(startMs[i])).Append(" --> ").Append(Time(startMs[i] + lenMs[i])).Append("\r\n")
                  .Append(texts[i]).Append("\r\n\r\n");
            }
            return sb.ToString();
        }
        public static string Time(long ms)
        {
            ms = Math.Max(0, ms);
            // 3723456 gives 01:02:03,456; negative input is shown as zero.
            return string.Format("{0:00}:{1:00}:{2:00},{3:000}", ms / 3600000, ms / 60000 % 60, ms / 1000 % 60, ms % 1000);
        }

        /// <summary>ファイルの大きさから長さを出す（PCM16）</summary>
        public static long Ms(long bytes, int rate, int ch) => bytes * 1000L / (rate * ch * 2);

        /// <summary>何分くらいか（話す速さからの目安）</summary>
        public static double Minutes(string text, int rate)
        {
            // Whitespace is not counted. At rate 0 this assumes 300 characters a minute, and each
            // +10 of rate doubles that.
            int n = Regex.Replace(text ?? "", @"\s", "").Length;
            return n / (300.0 * Math.Pow(2, rate / 10.0));
        }

        /// <summary>ファイル名のもとになる見出し</summary>
        public static string FileStem(string text, DateTime now)
        {
            // Leading # marks are removed before choosing the first non-empty line.
            var first = (text ?? "").Replace("\r", "").Split('\n')
                .Select(x => Regex.Replace(x, @"^#+\s*", "").Trim())
                .FirstOrDefault(x => x.Length > 0) ?? "";
            // Path-unsafe characters, any whitespace (including the ideographic space) and
            // Japanese punctuation become single underscores.
            first = Regex.Replace(first, @"[\\/:*?""<>|\s。、！？]+", "_").Trim('_');
            if (first.Length > 20) first = first.Substring(0, 20);
            // An empty stem falls back to a fixed word; the minute-level timestamp is always
            // appended.
            return (first.Length > 0 ? first : "読み上げ") + "_" + now.ToString("yyyyMMdd_HHmm");
        }

        // ================= WAV を作る =================
        /// <summary>間のために何バイト作るか</summary>
        public static int SilenceBytes(int ms, int rate, int ch) => (int)((long)ms * rate / 1000) * ch * 2;

        /// <summary>WAV の頭（PCM16）</summary>
        public static byte[] WavHeader(long dataBytes, int rate, int ch)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts the 36 header bytes after this field plus the data.
            w.Write((int)(36 + dataBytes));
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk is 16 bytes, format 1 (PCM), then the channel count and the sample
            // rate.
            w.Write(16);
            w.Write((short)1);
            w.Write((short)ch);
            w.Write(rate);
            // The byte rate and block align assume 2 bytes per sample for each channel.
            w.Write(rate * ch * 2);
            w.Write((short)(ch * 2));
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            // The header ends here at 44 bytes, with the data size at offset 40.
            w.Write((int)dataBytes);
            return ms.ToArray();
        }
    }
}
