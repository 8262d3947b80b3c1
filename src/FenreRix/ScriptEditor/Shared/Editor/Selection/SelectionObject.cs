/*
 * Keeps a list of display tokens under one lock: reads return an array snapshot, writes replace
 * the list with a copy, and Clear empties it.
 */
using System.Collections.Generic;

namespace FenreRix.ScriptEditor.Shared.Editor.Selection
{
	internal class SelectionObject
	{

		private readonly object _syncRoot = new object();
		private List<DisplayToken> _tokens = new List<DisplayToken>();

		internal DisplayToken[] Tokens {
			get {
				DisplayToken[] result;
                lock (_syncRoot)
                {
                    result = _tokens.ToArray();

                }
				return result;
			}
			set {
                lock (_syncRoot)
                {
					// Copying the given sequence keeps later changes to the caller's array out of
					// the stored list.
					_tokens = new List<DisplayToken>(value);

				}
			}

		}

		internal void Clear()
		{
            lock (_syncRoot)
            {
                _tokens.Clear();

            }
		}
	}
}
