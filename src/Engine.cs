/*
 * Wraps SAPI speech through late-bound COM objects to list installed voices, play an asynchronous
 * preview, and render a list of pieces into in-memory PCM grouped by output file. Every object
 * comes from New, which uses the ProgID and falls back to a type of the same name in a SAPI
 * assembly when COM activation throws. Make speaks each piece synchronously into its own
 * SpMemoryStream and appends that audio plus trailing silence to a per-file buffer. It also
 * records each piece's start and length, so a file's subtitles can be built once the file number
 * changes. SaveWav and SaveSrt then write those results to disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace DalvaNor {
    public class Engine {
        /// <summary>
        /// RATE and CH must describe the same format as FMT_44K16M, because every duration, silence
        /// length and WAV header below is computed from them rather than read back from SAPI. The
        /// SVSF values are SAPI speak-flag bits combined with |.
        /// </summary>
        const int RATE = 44100, CH = 1, FMT_44K16M = 34, SVSF_XML = 8, SVSF_ASYNC = 1, SVSF_PURGE = 2;
        /// <summary>
        /// Holds the voice playing the current preview so Stop can purge it; it is null when
        /// nothing is previewing.
        /// </summary>
        dynamic preview;
        /// <summary>
        /// If the runtime throws NotImplementedException for COM activation, the class is loaded by
        /// the same full name from an assembly called SAPI, and a missing type throws.
        /// </summary>
        static object New(string prog) {
            try {
                return Activator.CreateInstance(Type.GetTypeFromProgID(prog));
            } catch (NotImplementedException) {
                // No COM here (Mono): the stand-in assembly SAPI holds a class of the same full name.
                return Activator.CreateInstance(Type.GetType(prog + ", SAPI", true));
            }
        }
        /// <summary>
        /// The OneCore key is read before the classic key. A key that is missing or fails to
        /// enumerate is skipped by the empty catch, so an empty list means no voice was found under
        /// either key.
        /// </summary>
        public static List<Voice> Voices() {
            var list = new List<Voice>();
            var seen = new HashSet<string>();
            foreach(string path in new[]{
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech_OneCore\Voices",
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech\Voices"})
            try {
                dynamic cat = New("SAPI.SpObjectTokenCategory");
                cat.SetId(path, false);
                dynamic toks = cat.EnumerateTokens("", "");
                for (int i = 0; i < toks.Count; i++) {
                    dynamic t = toks[i];
                    string desc = t.GetDescription(0);
                    // Keeps the text before the first '-' and drops "Microsoft ", so "Microsoft
                    // Haruka Desktop - Japanese" becomes "Haruka Desktop".
                    string label = desc.Split(new[] { '-' })[0].Trim().Replace("Microsoft ", "");
                    if (!path.Contains("OneCore")) label += "（旧）";
                    // Duplicates are detected by the full description. A voice listed under both
                    // keys is therefore kept once, from the OneCore pass, because that pass runs
                    // first.
                    if (seen.Add(desc)) list.Add(new Voice {
                        Name = label + (desc.Contains("Japanese") ? "　日本語" : desc.Contains("English") ? "　英語" : ""),
                        Token = t,
                        Japanese = desc.Contains("Japanese")
                    });
                }
            } catch { }
            // OrderBy is stable, so Japanese voices come first and each group keeps its registry
            // order.
            return list.OrderBy(x => x.Japanese ? 0 : 1).ToList();
        }
        /// <summary>
        /// Stop purges the old preview and a new SpVoice starts speaking. Because of the async
        /// flag, the method returns before speech ends.
        /// </summary>
        public void Preview(Voice v, string xml, int rate, int volume) {
            Stop();
            preview = New("SAPI.SpVoice");
            if (v != null) preview.Voice = v.Token;
            preview.Rate = rate;
            preview.Volume = volume;
            preview.Speak(xml, SVSF_XML | SVSF_ASYNC);
        }
        public void Stop() {
            try {
                // Speaking an empty string with the purge flag drops queued speech; errors from
                // the old object are ignored.
                if (preview != null) preview.Speak("", SVSF_PURGE | SVSF_ASYNC);
            } catch { }
            preview = null;
        }
        /// <summary>
        /// Consecutive pieces with the same File value share one Result, so a file number that
        /// reappears later starts a new Result. Returns null as soon as cancel reports true,
        /// discarding all audio made so far. progress receives (done, total) after each piece.
        /// </summary>
        public List<Result> Make(List<Piece> pieces, Voice v, int rate, int volume, int pitch, Action<int, int> progress, Func<bool> cancel) {
            var outs = new List<Result>();
            dynamic sp = New("SAPI.SpVoice");
            if (v != null) sp.Voice = v.Token;
            sp.Rate = rate;
            sp.Volume = volume;

            Result cur = null;
            MemoryStream pcm = null;
            var texts = new List<string>();
            var starts = new List<long>();
            var lens = new List<long>();

            // texts, starts and lens are parallel lists with one entry per piece of the current
            // file; all three are cleared together when a new file begins.
            Action flush = () => {
                if (cur == null) return;
                cur.Pcm = pcm.ToArray();
                cur.Ms = Logic.Ms(cur.Pcm.Length, RATE, CH);
                cur.Srt = Logic.Srt(texts, starts, lens);
                outs.Add(cur);
            };

            for (int i = 0; i < pieces.Count; i++) {
                if (cancel != null && cancel()) return null;
                Piece p = pieces[i];
                if (cur == null || p.File != cur.File) {
                    flush();
                    cur = new Result { File = p.File, Title = p.Title };
                    pcm = new MemoryStream();
                    texts.Clear(); starts.Clear(); lens.Clear();
                }
                // A fresh stream per piece makes buf hold only this piece's audio, so its length
                // gives the piece's own duration.
                dynamic ms = New("SAPI.SpMemoryStream");
                dynamic fmt = New("SAPI.SpAudioFormat");
                fmt.Type = FMT_44K16M;
                ms.Format = fmt;
                sp.AudioOutputStream = ms;
                // Without the async flag, Speak returns only after the audio is in ms. Say is
                // spoken when present, but subtitles keep the original Text; the pause argument is
                // 0 because silence is appended as bytes below.
                sp.Speak(Logic.Xml(p.Say ?? p.Text, pitch, 0), SVSF_XML);
                byte[] buf = (byte[])ms.GetData();

                // Taken from the buffer length before this piece is written, so each start
                // includes all earlier speech and pauses.
                starts.Add(Logic.Ms(pcm.Length, RATE, CH));
                lens.Add(Logic.Ms(buf.Length, RATE, CH));
                texts.Add(p.Text);
                pcm.Write(buf, 0, buf.Length);
                // Zero-filled bytes act as silence; when z is 0, nothing is written.
                int z = Logic.SilenceBytes(p.PauseMs, RATE, CH);
                pcm.Write(new byte[z], 0, z);

                if (progress != null) progress(i + 1, pieces.Count);
            }
            // Closes the last file. For an empty pieces list, cur is still null and an empty list
            // is returned.
            flush();
            return outs;
        }
        /// <summary>
        /// File.Create overwrites any existing file, then the header for pcm.Length is written
        /// before the raw samples.
        /// </summary>
        public static void SaveWav(string path, byte[] pcm) {
            using (FileStream fs = File.Create(path)) {
                byte[] h = Logic.WavHeader(pcm.Length, RATE, CH);
                fs.Write(h, 0, h.Length);
                fs.Write(pcm, 0, pcm.Length);
            }
        }
        public static void SaveSrt(string path, string srt) {
            // Written as UTF-8 with a byte order mark.
            File.WriteAllText(path, srt, new UTF8Encoding(true));
        }
    }
}
