/*
 * Highlights every other occurrence of a clicked token's text. UpdateSelection asks TokensMatcher
 * for the matches and stores them in a SyncSelectionObject. A thread started in the constructor
 * polls that object every 50 ms, keeps the editor selection on the clicked token and paints the
 * matches straight onto the view. Any key press clears the highlights, and Close unhooks the key
 * handler and stops the thread.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor;
using ActiproSoftware.WinUICore;

namespace FenreRix.ScriptEditor.Shared.Editor.Selection
{
    class SelectionManager
    {
        private const int RefreshInterval = 50;
        
        private readonly SyncSelectionObject _syncSelectionObject = new SyncSelectionObject();
        
        private readonly SyntaxEditor _editor;
        private readonly TokensMatcher _tokensMatcher;
        private readonly Thread _paintThread;

        private bool _closed;

        /// <summary>
        /// NeedSkip compares these keys without regard to case, so clicks on whitespace, comment
        /// delimiters, region tags and brackets leave the current highlights unchanged.
        /// </summary>
        private static readonly string[] SkipedTokensTypes = new[] { "WhitespaceToken", "CommentStartToken", "CommentEndToken", "CommentBlockStartToken", "CommentBlockEndToken", "CommentDefaultToken", "OpenRegionTag", "OpenCurlyBraceToken", "CloseCurlyBraceToken", "OpenParenthesisToken", "CloseParenthesisToken", "OpenSquareBraceToken", "CloseSquareBraceToken" };
        
        internal SelectionManager(SyntaxEditor editor)
        {
            _tokensMatcher = new TokensMatcher(editor.SelectedView);
            _editor = editor;
            _editor.KeyDown += OnEditorKeyDown;

            _paintThread = new Thread(DisplaySelection);
            _paintThread.Start();
        }

        internal void Clear()
        {
            _syncSelectionObject.Clear();
            // Clearing the list only stops further painting. The refresh, marshalled to the UI
            // thread, repaints over highlights already drawn.
            _editor.BeginInvoke(new Action(() => _editor.Refresh()));
        }

        internal void Close()
        {
            // The flag lets Close be called more than once without unsubscribing or aborting
            // twice.
            if(!_closed)
            {
                _editor.KeyDown -= OnEditorKeyDown;
                if (_paintThread.IsAlive)
                {
                    _paintThread.Abort();
                }
                _closed = true;
            }
        }

        internal void UpdateSelection(IToken clickedToken)
        {
            if (NeedSkip(clickedToken))
            {
                return;
            }

            _syncSelectionObject.Update(clickedToken, _tokensMatcher.Matches(clickedToken));
        }

        private void DisplaySelection()
        {
            // The loop has no exit of its own and runs until Close aborts the thread.
            while (true)
            {
                if (_syncSelectionObject.Tokens.Any() && _editor.SelectedView != null)
                {
                    TextRange selectedRange = _editor.SelectedView.Selection.TextRange;
                    // If the user has moved the selection off the clicked token, it is set back on
                    // the UI thread.
                    if (selectedRange.StartOffset != _syncSelectionObject.ClickedToken.StartOffset || _editor.SelectedView.Selection.TextRange.EndOffset != _syncSelectionObject.ClickedToken.EndOffset)
                    {
                        _editor.BeginInvoke(new Action(() => _editor.SelectedView.Selection.SelectRange(_syncSelectionObject.ClickedToken.TextRange)));
                    }

                    using (Graphics graphics = _editor.SelectedView.CreateGraphics())
                    {
                        foreach (DisplayToken token in _syncSelectionObject.Tokens)
                        {
                            // Bounds are recomputed on each pass so the highlights follow
                            // horizontal and vertical scrolling.
                            token.Update();
                            if (token.Visible)
                            {
                                graphics.DrawToken(token, _editor.Font);
                            }
                        }
                    }

                }
                Thread.Sleep(RefreshInterval);
            }
        }

        private void OnEditorKeyDown(object sender, KeyEventArgs e)
        {
            Clear();
        }

        private bool NeedSkip(IToken selectedToken)
        {
            // Zero-length tokens are skipped as well.
            return selectedToken.Length == 0 || SkipedTokensTypes.Any(it => StringComparer.InvariantCultureIgnoreCase.Equals(selectedToken.Key, it));
        }
    }
}
