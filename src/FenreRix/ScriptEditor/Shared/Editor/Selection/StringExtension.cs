/*
 * Replaces each tab with spaces up to the next tab stop, tracking the output column in x.
 */
using System.Text;

namespace FenreRix.ScriptEditor.Shared.Editor.Selection
{
    static class StringExtension
    {
        private const char HorizontalTab = '\t';
        private const char WhiteSpace = ' ';

        internal static string ExpandTabs(this string buffer, int tabSize)
        {
            // A string without tabs is returned unchanged.
            if (buffer.IndexOf(HorizontalTab) < 0)
            {
                return buffer;
            }

            var sb = new StringBuilder();

            var x = 0;
            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] == HorizontalTab)
                {
                    // With tabSize 4, in "ab", tab, "c" the tab sits at column 2, so it becomes 2
                    // spaces and the result is "ab  c".
                    var whiteSpace = new string(WhiteSpace, tabSize - x % tabSize);

                    sb.Append(whiteSpace);
                    x += whiteSpace.Length - 1;
                }
                else
                {
                    sb.Append(buffer[i]);
                }

                ++x;
            }

            return sb.ToString();
        }
    }
}
