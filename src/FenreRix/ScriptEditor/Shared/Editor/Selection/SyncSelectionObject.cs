/*
 * Holds the clicked token and its matches, shared between the caller of Update and the painting
 * thread, with a lock guarding the list.
 */
using ActiproSoftware.SyntaxEditor;
using System.Collections.Generic;

namespace FenreRix.ScriptEditor.Shared.Editor.Selection
{
    class SyncSelectionObject
    {
        private readonly object _syncRoot = new object();
        private IToken _clickedToken;
        private List<DisplayToken> _tokens = new List<DisplayToken>();

        internal IToken ClickedToken
        {
            get
            {
                return _clickedToken;
            }
        }

        internal DisplayToken[] Tokens
        {
            get
            {
                lock (_syncRoot)
                {
                    // Returns a copy, so the painter can iterate while Update swaps in a new list.
                    return _tokens.ToArray();
                }
            }
        }

        internal void Update(IToken newClickedToken, IEnumerable<DisplayToken> newTokens)
        {
            lock (_syncRoot)
            {    
                _clickedToken = newClickedToken;
                _tokens = new List<DisplayToken>(newTokens);
            }
        }

        internal void Clear()
        {
            lock (_syncRoot)
            {
                // The clicked token is kept, because an empty list alone is enough to stop
                // painting.
                _tokens.Clear();
            }
        }
    }
}
