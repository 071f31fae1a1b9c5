/*
 * Voice pairs a display label with the SAPI token Engine selects it by, and Result holds one
 * output file's audio, subtitles and length.
 */
namespace DalvaNor
{
    public class Voice
    {
        public string Name;
        public object Token;
        public bool Japanese;
        public override string ToString() { return Name; }
    }

    public class Result
    {
        public int File;
        public string Title;
        public byte[] Pcm;
        public string Srt;
        public long Ms;
    }
}
