// Stand-in for the Windows speech API (SAPI), which these machines do not have. It holds only the
// members the program calls and hands the speaking on to espeak-ng, which must be installed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SAPI
{
    public class SpObjectTokenCategory
    {
        // espeak-ng has one list of voices, whichever registry key is named.
        public void SetId(string id, bool createIfNotExist) { }

        /// <summary>One token for each voice that espeak-ng --voices lists.</summary>
        public List<SpObjectToken> EnumerateTokens(string required, string optional)
        {
            var list = new List<SpObjectToken>();
            string[] lines = Encoding.UTF8.GetString(Espeak.Run("--voices", null, null)).Split('\n');
            for (int i = 1; i < lines.Length; i++)
            {
                // Pty, Language, Age/Gender, VoiceName, File, Other Languages
                string[] f = lines[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 5) continue;
                string lang;
                try { lang = new CultureInfo(f[1].Split('-')[0]).EnglishName; }
                catch (ArgumentException) { lang = f[1]; }
                list.Add(new SpObjectToken { File = f[4], Name = f[3].Replace('_', ' '), Language = lang });
            }
            return list;
        }
    }

    public class SpObjectToken
    {
        internal string File, Name, Language;

        public string GetDescription(int locale) { return Name + " - " + Language; }
    }

    public class SpAudioFormat
    {
        /// <summary>SAPI's numbering: four formats a rate, from 8 kHz at 4; 22 is 22 kHz 16-bit mono.</summary>
        public int Type { get; set; } = 22;

        // Always 16-bit mono here; only the rate is taken from Type.
        internal int Rate { get { return new[] { 8000, 11025, 12000, 16000, 22050, 24000, 32000, 44100, 48000 }[(Type - 4) / 4]; } }
    }

    public class SpMemoryStream
    {
        internal readonly MemoryStream Data = new MemoryStream();

        public SpAudioFormat Format { get; set; } = new SpAudioFormat();

        public object GetData() { return Data.ToArray(); }
    }

    public class SpVoice
    {
        const int SVSF_ASYNC = 1, SVSF_PURGE = 2;
        /// <summary>The speaker: these machines have none, so what it would play is written here.</summary>
        static readonly string Speaker = Path.Combine(Path.GetTempPath(), "SAPI-speaker.wav");

        public object Voice { get; set; }
        public int Rate { get; set; }
        public int Volume { get; set; } = 100;
        /// <summary>Null speaks to the speaker.</summary>
        public SpMemoryStream AudioOutputStream { get; set; }

        Thread speaking;
        volatile bool purged;
        Process running;

        public int Speak(string text, int flags)
        {
            if ((flags & SVSF_PURGE) != 0)
            {
                purged = true;
                try { running.Kill(); } catch { }
                if (speaking != null) speaking.Join();
                speaking = null;
            }
            purged = false;
            if (string.IsNullOrEmpty(text)) return 0;
            if ((flags & SVSF_ASYNC) == 0) Say(text);
            else
            {
                speaking = new Thread(() => Say(text)) { IsBackground = true };
                speaking.Start();
            }
            return 0;
        }

        // The program always speaks with SVSF_XML, in the markup <pitch absmiddle="n">text</pitch>
        // and <silence msec="n"/>; other tags are passed over.
        void Say(string text)
        {
            SpMemoryStream to = AudioOutputStream ?? new SpMemoryStream();
            int rate = to.Format.Rate, pitch = 0;
            string voice = Voice is SpObjectToken ? "-v " + ((SpObjectToken)Voice).File + " " : "";
            foreach (Match m in Regex.Matches(text, @"<pitch absmiddle=""(-?\d+)"">|<silence msec=""(\d+)""/>|</pitch>|<[^>]*>|[^<]+"))
            {
                if (purged) return;
                byte[] pcm;
                if (m.Groups[1].Success) { pitch = int.Parse(m.Groups[1].Value); continue; }
                if (m.Value == "</pitch>") { pitch = 0; continue; }
                if (m.Groups[2].Success) pcm = new byte[(int)((long)int.Parse(m.Groups[2].Value) * rate / 1000) * 2];
                else if (m.Value.StartsWith("<")) continue;
                else
                {
                    // SAPI's rate doubles the speed every 10 steps; espeak-ng's pitch runs 0-99 around 50.
                    string args = "--stdout -b 1 " + voice + "-s " + (int)(175 * Math.Pow(2, Rate / 10.0))
                        + " -a " + Volume + " -p " + (50 + 4 * Math.Max(-10, Math.Min(10, pitch)));
                    byte[] wav = Espeak.Run(args, WebUtility.HtmlDecode(m.Value), p => running = p);
                    if (purged || wav.Length < 44) return;
                    pcm = Espeak.Resample(wav, rate);
                }
                to.Data.Write(pcm, 0, pcm.Length);
                if (AudioOutputStream == null) Play(to.Data.ToArray(), rate, pcm.Length);
            }
        }

        // Writes all played so far, then waits while the new part would be playing.
        void Play(byte[] pcm, int rate, int added)
        {
            using (var w = new BinaryWriter(File.Create(Speaker)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + pcm.Length);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(rate);
                w.Write(rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(pcm.Length);
                w.Write(pcm);
            }
            for (long end = added * 1000L / (rate * 2); end > 0 && !purged; end -= 20) Thread.Sleep(20);
        }
    }

    static class Espeak
    {
        /// <summary>Runs espeak-ng with the text on its standard input; gives what it writes out.</summary>
        public static byte[] Run(string args, string text, Action<Process> started)
        {
            var psi = new ProcessStartInfo("espeak-ng", args)
            {
                UseShellExecute = false,
                RedirectStandardInput = text != null,
                RedirectStandardOutput = true,
            };
            using (Process p = Process.Start(psi))
            {
                if (started != null) started(p);
                if (text != null)
                {
                    byte[] b = Encoding.UTF8.GetBytes(text);
                    p.StandardInput.BaseStream.Write(b, 0, b.Length);
                    p.StandardInput.Close();
                }
                var o = new MemoryStream();
                p.StandardOutput.BaseStream.CopyTo(o);
                p.WaitForExit();
                return o.ToArray();
            }
        }

        /// <summary>The 16-bit mono samples of espeak-ng's WAV, brought to the given rate.</summary>
        public static byte[] Resample(byte[] wav, int rate)
        {
            int from = BitConverter.ToInt32(wav, 24), start = 12;
            // espeak-ng writes its data chunk's size as unknown, so the samples run to the end.
            while (start + 8 <= wav.Length && Encoding.ASCII.GetString(wav, start, 4) != "data")
                start += 8 + BitConverter.ToInt32(wav, start + 4);
            int n = Math.Max(0, (wav.Length - start - 8) / 2), m = (int)((long)n * rate / from);
            var o = new byte[m * 2];
            for (int i = 0; i < m; i++)
            {
                double x = (double)i * from / rate, f = x - (int)x;
                int a = (int)x, b = Math.Min(a + 1, n - 1);
                double s = BitConverter.ToInt16(wav, start + 8 + a * 2) * (1 - f) + BitConverter.ToInt16(wav, start + 8 + b * 2) * f;
                short v = (short)Math.Round(s);
                o[i * 2] = (byte)v;
                o[i * 2 + 1] = (byte)(v >> 8);
            }
            return o;
        }
    }
}
