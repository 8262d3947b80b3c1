using System;
using System.Linq;
using ActiproSoftware.SyntaxEditor;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// Stores and manages with data corresponding to some path text part.
    /// </summary>
    internal class PathMatchResult
    {
        private readonly SyntaxEditor _editor;

        internal string RootPath { get; set; }

        internal int StartOffset { get; set; }

        internal int EndOffset
        {
            get
            {
                // The scan starts after the root and the selected item and runs on to the first
                // breaker or the end of the line, so any leftover typed tail is included in the
                // replacement.
                int offset = StartOffset + RootPath.Length + _editor.IntelliPrompt.MemberList.SelectedItem.Text.Length;
                TextStream stream = _editor.Document.GetTextStream(offset);
                while (stream.Token.EndOffset <= _editor.SelectedView.CurrentDisplayLine.EndOffset && !PathMathcer.IsPathBreaker(stream.Token))
                {
                    offset = stream.Token.EndOffset;
                    stream.GoToNextToken();
                }
                return offset;
            }
        }

        internal bool QuotedString
        {
            get
            {
                TextStream stream = _editor.Document.GetTextStream(StartOffset);
                TextStream after = _editor.Document.GetTextStream(EndOffset);
                // The path counts as quoted only if the tokens just before and just after it both
                // contain a quote character; the path may span several tokens.
                return stream.GoToPreviousToken() &&
                       (stream.TokenText.Contains('\'') || stream.TokenText.Contains('\"')) &&
                       (after.TokenText.Contains('\'') || after.TokenText.Contains('\"'));
            }
        }

        internal PathMatchResult(SyntaxEditor editor)
        {
            _editor = editor;
        }
    }
}
