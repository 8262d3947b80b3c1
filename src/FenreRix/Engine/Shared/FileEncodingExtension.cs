using System.IO;
using System.Linq;
using System.Text;

namespace FenreRix.Engine.Shared
{
    public static class FileEncodingExtension
    {
        private static readonly Encoding[] s_WithPreamble =
        {
            new UTF32Encoding(false, true), new UTF32Encoding(true, true), new UTF8Encoding(true), Encoding.Unicode, Encoding.BigEndianUnicode
        };

        /// <summary>
        /// The system's default encoding, without a byte order mark (Mono's default is UTF-8 with
        /// one).
        /// </summary>
        private static readonly Encoding s_Unmarked = Encoding.Default.GetPreamble().Length == 0 ? Encoding.Default : new UTF8Encoding(false);

        /// <summary>
        /// The encoding the file's byte order mark names, or the default encoding without a mark
        /// when it has none; leaves the stream just past the mark.
        /// </summary>
        public static Encoding GetFileEncodingAndSetPositionAfterPreamble(this Stream stream)
        {
            byte[] start = new byte[4];
            stream.Position = 0;
            int read = stream.Read(start, 0, start.Length);
            Encoding encoding = s_WithPreamble.FirstOrDefault(x => x.GetPreamble().Length <= read
                && x.GetPreamble().SequenceEqual(start.Take(x.GetPreamble().Length))) ?? s_Unmarked;
            stream.Position = encoding.GetPreamble().Length;
            return encoding;
        }
    }
}
