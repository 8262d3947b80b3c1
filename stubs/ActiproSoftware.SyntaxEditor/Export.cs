// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// the document's text as HTML or RTF, each token in its highlighting style.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ActiproSoftware.SyntaxEditor
{
    public enum HtmlExportType
    {
        /// <summary>A whole HTML page (title, style sheet and the text).</summary>
        IncludeAll,
        /// <summary>A style sheet and the text in spans that name its classes.</summary>
        IncludeCssClasses,
        /// <summary>Only the text, in spans with inline styles.</summary>
        ExportSelection
    }

    public partial class Document
    {
        /// <summary>The parts of the range that share a style, in order.</summary>
        private IEnumerable<KeyValuePair<string, HighlightingStyle>> Runs(int offset, int length)
        {
            int end = Math.Min(_text.Length, offset + length);
            int i = Tokens.Count > 0 ? Tokens.IndexOf(offset) : 0;
            int pos = offset;
            while (pos < end)
            {
                IToken t = i < Tokens.Count ? Tokens[i] : null;
                int stop = t == null ? end : Math.Min(end, Math.Max(pos + 1, t.EndOffset));
                yield return new KeyValuePair<string, HighlightingStyle>(_text.Substring(pos, stop - pos), t == null ? null : t.HighlightingStyle);
                pos = stop;
                i++;
            }
        }

        private static string Css(HighlightingStyle s)
        {
            var sb = new StringBuilder();
            if (!s.ForeColor.IsEmpty) sb.Append("color: ").Append(ColorTranslator.ToHtml(s.ForeColor)).Append("; ");
            if (!s.BackColor.IsEmpty) sb.Append("background-color: ").Append(ColorTranslator.ToHtml(s.BackColor)).Append("; ");
            if (s.Bold) sb.Append("font-weight: bold; ");
            if (s.Italic) sb.Append("font-style: italic; ");
            if (s.Underline) sb.Append("text-decoration: underline; ");
            return sb.ToString().Trim();
        }

        private static string ClassName(HighlightingStyle s)
        {
            return new string((s.Key ?? "Style").Where(char.IsLetterOrDigit).ToArray());
        }

        public string GetSubstringAsHtml(HtmlExportType exportType, int offset, int length, LineTerminator lineTerminator, string title)
        {
            var runs = Runs(offset, length).ToList();
            var body = new StringBuilder();
            foreach (var run in runs)
            {
                string text = WebUtility.HtmlEncode(run.Key);
                string css = run.Value == null ? string.Empty : Css(run.Value);
                if (css.Length == 0)
                    body.Append(text);
                else if (exportType == HtmlExportType.IncludeCssClasses)
                    body.Append("<span class=\"").Append(ClassName(run.Value)).Append("\">").Append(text).Append("</span>");
                else
                    body.Append("<span style=\"").Append(css).Append("\">").Append(text).Append("</span>");
            }
            string html = body.ToString();
            if (exportType == HtmlExportType.IncludeCssClasses)
            {
                var styles = new StringBuilder("<style type=\"text/css\">\n");
                foreach (HighlightingStyle s in runs.Select(r => r.Value).Where(s => s != null && Css(s).Length > 0).Distinct())
                    styles.Append('.').Append(ClassName(s)).Append(" { ").Append(Css(s)).Append(" }\n");
                html = styles.Append("</style>\n<pre>").Append(html).Append("</pre>").ToString();
            }
            else if (exportType == HtmlExportType.IncludeAll)
            {
                html = "<html>\n<head>\n<title>" + WebUtility.HtmlEncode(title ?? Filename ?? string.Empty) + "</title>\n</head>\n<body>\n<pre>" + html + "</pre>\n</body>\n</html>\n";
            }
            return ApplyLineTerminator(html, lineTerminator);
        }

        public string GetTextAsHtml(HtmlExportType exportType, LineTerminator lineTerminator, string title)
        {
            return GetSubstringAsHtml(exportType, 0, _text.Length, lineTerminator, title);
        }

        public void SaveFileAsHtml(string path, HtmlExportType exportType, LineTerminator lineTerminator, string title)
        {
            File.WriteAllText(path, GetTextAsHtml(exportType, lineTerminator, title), Encoding.UTF8);
        }

        public string GetSubstringAsRtf(Font font, int offset, int length, LineTerminator lineTerminator)
        {
            var runs = Runs(offset, length).ToList();
            var colors = new List<Color> { Color.Black };
            foreach (var run in runs.Where(r => r.Value != null))
            {
                foreach (Color c in new[] { run.Value.ForeColor, run.Value.BackColor })
                {
                    if (!c.IsEmpty && !colors.Any(k => k.ToArgb() == c.ToArgb()))
                        colors.Add(c);
                }
            }
            var sb = new StringBuilder();
            sb.Append(@"{\rtf1\ansi\deff0{\fonttbl{\f0\fmodern ").Append(font.Name).Append(";}}");
            sb.Append(@"{\colortbl ;");
            foreach (Color c in colors)
                sb.Append(@"\red").Append(c.R).Append(@"\green").Append(c.G).Append(@"\blue").Append(c.B).Append(';');
            sb.Append('}').Append(@"\f0\fs").Append((int)Math.Round(font.SizeInPoints * 2)).Append(' ');
            foreach (var run in runs)
            {
                HighlightingStyle s = run.Value;
                int fore = s == null || s.ForeColor.IsEmpty ? 1 : colors.FindIndex(k => k.ToArgb() == s.ForeColor.ToArgb()) + 1;
                int back = s == null || s.BackColor.IsEmpty ? 0 : colors.FindIndex(k => k.ToArgb() == s.BackColor.ToArgb()) + 1;
                sb.Append('{').Append(@"\cf").Append(fore).Append(@"\highlight").Append(back);
                if (s != null && s.Bold) sb.Append(@"\b");
                if (s != null && s.Italic) sb.Append(@"\i");
                if (s != null && s.Underline) sb.Append(@"\ul");
                sb.Append(' ');
                foreach (char c in run.Key)
                {
                    if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                    else if (c == '\n') sb.Append(@"\par").Append(lineTerminator == LineTerminator.CarriageReturnNewline ? "\r\n" : "\n");
                    else if (c == '\t') sb.Append(@"\tab ");
                    else if (c > 127) sb.Append(@"\u").Append((int)c).Append('?');
                    else sb.Append(c);
                }
                sb.Append('}');
            }
            return sb.Append('}').ToString();
        }

        public string GetTextAsRtf(Font font, LineTerminator lineTerminator)
        {
            return GetSubstringAsRtf(font, 0, _text.Length, lineTerminator);
        }

        public void SaveFileAsRtf(string path, Font font, LineTerminator lineTerminator)
        {
            File.WriteAllText(path, GetTextAsRtf(font, lineTerminator), Encoding.ASCII);
        }
    }
}
