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
        /// The encoding the file's byte order mark names, or Encoding.Default when it has none;
        /// leaves the stream just past the mark.
        /// </summary>
        public static Encoding GetFileEncoding(this FileStream stream)
        {
            byte[] start = new byte[4];
            stream.Position = 0;
            int read = stream.Read(start, 0, start.Length);
            Encoding encoding = s_WithPreamble.FirstOrDefault(x => x.GetPreamble().Length <= read
                && x.GetPreamble().SequenceEqual(start.Take(x.GetPreamble().Length))) ?? Encoding.Default;
            stream.Position = encoding.GetPreamble().Length;
            return encoding;
        }
    }
}
