/*
 * Wraps one editor token for drawing a highlight over it. The text is read from the token's
 * display line with tabs expanded, and Update turns the token's character position into a pixel
 * rectangle relative to the view's first visible column and display line, cutting off any part
 * scrolled out to the left. The fill brush and text colour come from the renderer's unfocused
 * selection colours.
 */
using System.Drawing;
using ActiproSoftware.SyntaxEditor;

namespace FenreRix.ScriptEditor.Shared.Editor.Selection
{
    class DisplayToken
    {
        private const char NewLine = '\n';

        private readonly EditorView _view;

        internal string  Text { get; private set; }

        internal string DisplayText { get; private set; }

        internal Rectangle Bounds { get; private set; }

        internal Brush Brush { get; private set; }

        internal Color TextColor { get; private set; }

        internal IToken ActiproToken { get; private set; }

        internal bool Visible
        {
            get
            {
                // DisplayText is empty when the line was shorter than the token at construction,
                // or after Update when the whole token lies left of the first visible column.
                if (DisplayText == string.Empty)
                {
                    return false;
                }

                DisplayLine line = DisplayLine;
                return line != null && StartPostion < line.DocumentLine.Length;
            }
        }

        internal DisplayToken(EditorView view, IToken token)
        {
            _view = view;
            ActiproToken = token;
            string lineText = DisplayLine.Text;
            int tokenStart = StartPostion;
            // Falls back to an empty text, rather than letting Substring throw, when the line is
            // shorter than the token's end.
            DisplayText = Text = lineText.Length >= tokenStart + token.Length
                ? lineText.Substring(tokenStart, token.Length).ExpandTabs(_view.SyntaxEditor.Document.TabSize)
                : string.Empty;
            Brush = new SolidBrush(view.SyntaxEditor.RendererResolved.SelectionUnfocusedBackColor);
            TextColor = view.SyntaxEditor.RendererResolved.SelectionUnfocusedForeColor;
        }

        internal void Update()
        {
            int realTokenStart = DisplayLine.Text.Substring(0, StartPostion).ExpandTabs(_view.SyntaxEditor.Document.TabSize).Length * _view.SyntaxEditor.CharacterWidth;
            int tokenWidth = Text.Length * _view.SyntaxEditor.CharacterWidth;
            // Worked case with a character width of 8: a 4-character token at 40 px with
            // FirstVisibleX at 56 hides 16 px, so 2 characters are cut, the width becomes 16 and
            // DisplayText keeps the last 2 characters.
            if (_view.FirstVisibleX > realTokenStart)
            {
                int hidenWidth = (_view.FirstVisibleX - realTokenStart);
                int hidenChars = hidenWidth / _view.SyntaxEditor.CharacterWidth;
                tokenWidth -= hidenWidth;
                DisplayText = tokenWidth > 0 ? Text.Substring(hidenChars, Text.Length - hidenChars) : string.Empty;
            }
            else
            {
                DisplayText = Text;
            }
            Bounds = new Rectangle
                         {
                             Height = _view.DisplayLineHeight,
                             Y = (DisplayLine.Index - _view.FirstVisibleDisplayLineIndex) * _view.DisplayLineHeight + 1,
                             X = _view.TextAreaBounds.X + (realTokenStart > _view.FirstVisibleX ? realTokenStart - _view.FirstVisibleX : 0),
                             Width = tokenWidth
                         };
        }

        private int StartPostion
        {
            get
            {
                // Character index of the token inside its display line.
                return ActiproToken.TextRange.FirstOffset - DisplayLine.StartOffset;
            }
        }

        private DisplayLine DisplayLine
        {
            get
            {
                return _view.DisplayLines[_view.DisplayLines.IndexOf(ActiproToken.StartOffset)];
            }
        }
    }
}
