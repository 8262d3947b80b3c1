/*
 * Finds tokens elsewhere in the document whose text equals the selected token's text, ignoring
 * case. It does this by scanning every document token and building a DisplayToken for each
 * candidate.
 */
using System;
using System.Collections.Generic;
using ActiproSoftware.SyntaxEditor;

namespace FenreRix.ScriptEditor.Shared.Editor.Selection
{
    internal class TokensMatcher
    {
        private readonly EditorView _view;

        public TokensMatcher(EditorView view)
        {
            _view = view;
        }

        private bool NeedSkip(IToken token, IToken selectedToken)
        {
            // Skips tokens of a different length, the selected token itself (same start and end)
            // and whitespace. Because && binds tighter than ||, the start and end checks form one
            // case.
            if (token.Length != selectedToken.Length || token.TextRange.StartOffset == selectedToken.TextRange.StartOffset && token.TextRange.EndOffset == selectedToken.TextRange.EndOffset || (token.Key == ("WhitespaceToken")))
            {
                return true;
            }

            DisplayLine line = _view.DisplayLines[_view.DisplayLines.IndexOf(token.StartOffset)];

            //to avoid multiline tokens
            return line.EndOffset < token.EndOffset;
        }
        
        public DisplayToken[] Matches(IToken selectedToken)
        {
            var selected = new DisplayToken(_view, selectedToken);

            var result = new List<DisplayToken>();
            for (var i = 0; i < _view.SyntaxEditor.Document.Tokens.Count; i++)
            {
                IToken token = _view.SyntaxEditor.Document.Tokens[i];

                if(NeedSkip(token, selectedToken))
                {
                    continue;
                }
                DisplayToken tokenToCompare = new DisplayToken(_view, token);
                // Texts are compared after tab expansion, and tokens that Visible rejects, such as
                // those with empty text, are dropped.
                if (tokenToCompare.Visible && StringComparer.InvariantCultureIgnoreCase.Equals(tokenToCompare.Text, selected.Text))
                {
                    result.Add(tokenToCompare);
                }
            }
            return result.ToArray();
        }

    }
}
