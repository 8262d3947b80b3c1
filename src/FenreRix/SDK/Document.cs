using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor;
using FenreRix.ScriptEditor.Shared;

namespace FenreRix.SDK
{
    /// <summary>
    /// class wrapper for the editor control and document. Exposes thread-safe properties and methods of the editor so it could be invoked
    /// from extensions that run on non-UI threads.
    /// </summary>
    public class Document
    {
        /// <summary>
        /// Every setter below is marshalled to the UI thread through SDK.Invoke, while the getters
        /// read the control directly on the calling thread.
        /// </summary>
        private readonly PSSyntaxEditorControl _editor;
        private readonly LineCollection _lines;

        internal Document(PSSyntaxEditorControl editor)
        {
            if (editor == null)
                throw new ArgumentNullException("editor");
            _editor = editor;
            // The line collection is built once over the document's line list, so it stays tied to
            // the document present when this wrapper was made.
            _lines = new LineCollection(_editor.Document.Lines);
        }

        /// <summary>
        /// Document's path on disk.
        /// </summary>
        public string Path
        {
            get { return _editor.Document.Filename; }
        }
        /// <summary>
        /// True if the document is saved on disk.
        /// </summary>
        public bool IsSaved
        {
            // A document that was never given a file name counts as unsaved even when it has no
            // modifications.
            get { return !_editor.Document.Modified && Path != null; }
        }
        /// <summary>
        /// The contents of the document.
        /// </summary>
        public string Text
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _editor.Text; }
            set
            {
                // Setters quietly do nothing when no document is loaded, rather than throwing; the
                // same guard repeats in the other setters.
                if (_editor.Document == null)
                    return;
                SDK.Invoke((MethodInvoker)delegate
                  { _editor.Text = value; });
            }
        }
        /// <summary>
        /// True when the contents of the file was modified since the last save.
        /// </summary>
        public bool Modified
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _editor.Document.Modified; }
            set
            {
                if (_editor.Document == null)
                    return;
                SDK.Invoke((MethodInvoker)delegate
                    { _editor.Document.Modified = value; });
            }
        }
        /// <summary>
        /// Document's font.
        /// </summary>
        public Font Font
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _editor.Font; }
            set 
            {
                if (_editor.Document == null)
                    return;
                SDK.Invoke((MethodInvoker)delegate
                 { _editor.Font = value; }); 
            }
        }
        /// <summary>
        /// Whether or not virtual space is allowed at the end of each line
        /// </summary>
        public bool VirtualSpaceAtLineEndEnabled
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _editor.VirtualSpaceAtLineEndEnabled; }
            set
            {
                if (_editor.Document == null)
                    return;
                SDK.Invoke((MethodInvoker)delegate
                       { _editor.VirtualSpaceAtLineEndEnabled = value; });
                
            }
        }
        /// <summary>
        /// Whether or not spaces are displayed in the visual whitespace glyph layer.
        /// </summary>
        public bool WhitespaceSpacesVisible
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _editor.WhitespaceSpacesVisible; }
            set
            {
                if (_editor.Document == null)
                    return;
                SDK.Invoke((MethodInvoker)delegate
                { _editor.WhitespaceSpacesVisible = value; });

            }
        }
        /// <summary>
        /// Whether or not tabs are displayed in the visual whitespace glyph layer.
        /// </summary>
        public bool WhitespaceTabsVisible
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _editor.WhitespaceTabsVisible; }
            set
            {
                if (_editor.Document == null)
                    return;
                SDK.Invoke((MethodInvoker)delegate
                { _editor.WhitespaceTabsVisible = value; });

            }
        }
        /// <summary>
        /// Whether or not word wrapping is enabled.
        /// </summary>
        public bool WordWrapping
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _editor.WordWrapping; }
            set
            {
                if (_editor.Document == null)
                    return;
                SDK.Invoke((MethodInvoker)delegate
                { _editor.WordWrapping = value; });
            }
        }
        /// <summary>
        /// Returns the type of word wrap used in the associated control.
        /// </summary>
        public WordWrapType WordWrap
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _editor.WordWrap; }
            set {
                if (_editor.Document == null)
                   return;
                SDK.Invoke((MethodInvoker)delegate
                { _editor.WordWrap = value; });
            }
        }

        /// <summary>
        /// Whether or not the word wrapping glyph is displayed.
        /// </summary>
        public bool WordWrapGlyphVisible
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _editor.WordWrapGlyphVisible; }
            set
            {
                if (_editor.Document == null)
                    return;
                SDK.Invoke((MethodInvoker)delegate
                { _editor.WordWrapGlyphVisible = value; });
            }
        }

        /// <summary>
        /// Allows us to read while the list of lines and to do indexed access
        /// to individual lines (with indexation starting from '1').
        /// </summary>
        public LineCollection Lines 
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _lines; }
        }

        /// <summary>
        /// Direct acces to selected text.
        /// </summary>
        public string SelectedText 
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _editor.SelectedView.SelectedText; }
            // This setter has no null-document guard, unlike the other setters.
            set
            {
                SDK.Invoke((MethodInvoker)delegate
                { _editor.SelectedView.SelectedText = value; });
            }
        }
        /// <summary>
        /// Col number of caret within current line.
        /// </summary>
        /// <exception cref="System.ArgumentOutOfRangeException">if caret position is too high</exception>
        public int CaretCharacter 
        {
            // The editor's character index is 0-based; adding 1 makes it 1-based, so character
            // index 0 is reported as column 1.
            [System.Diagnostics.DebuggerStepThrough]
            get { return _editor.Caret.DocumentPosition.Character + 1; }
            // Moving only the column keeps the current line; the move collapses any selection to a
            // single point.
            set { SetCaretPosition(CaretLine, value); }
        }
        /// <summary>
        /// Line number where the caret is located.
        /// </summary>
        /// <exception cref="System.ArgumentOutOfRangeException">if caret position is too high</exception>
        public int CaretLine 
        {
            // Line indexes are 0-based in the editor, so index 4 is reported as line 5.
            [System.Diagnostics.DebuggerStepThrough]
            get { return _editor.SelectedView.CurrentDocumentLine.Index + 1; }
            // Moving only the line keeps the current column number; a column past the end of the
            // new line makes the offset conversion throw.
            set { SetCaretPosition(value, CaretCharacter); }
        }
        /// <summary>
        /// Changes the position of the caret within the editor or scrolls the displayed area of the editor.
        /// </summary>
        /// <param name="lineNumber">The new line-offset of the caret position (1-based).</param>
        /// <param name="charNumber">The new col-offset of the caret position (1-based).</param>
        /// <exception cref="ArgumentOutOfRangeException">if some of the supplied arguments is negative or
        /// go beyond the total number of lines in the editor or the width of the line respectively</exception>
        public void SetCaretPosition(int lineNumber, int charNumber)
        {
            // A zero-length selection from a point to itself places the caret without selecting
            // any text.
            Select(lineNumber, charNumber, lineNumber, charNumber);
        }
        /// <summary>
        /// Performs horizontal and vertical scrolling of the editor's view if the given
        /// line is not visible at present.
        /// </summary>
        /// <param name="lineNumber">Line number to make visible.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">when lineNumber &lt; 1 or lineNumber &gt; LineCont</exception>
        public void EnsureVisible(int lineNumber)
        {
            SDK.Invoke((MethodInvoker)delegate
            {
                // The line is converted to an offset at its first column, so a line number below 1
                // or past the last line fails in the conversion.
                _editor.SelectedView.EnsureVisible(SeUiPositionToOffset(lineNumber, 1), true);
            });
        }
        /// <summary>
        /// Selects text from a given position in editor's window to the specified one. Calling this method will
        /// change the position of the caret.
        /// </summary>
        /// <param name="startLine">Starting line number (integer, 1-based)</param>
        /// <param name="startCharacter">Starting character number in line (integer, 1-based).</param>
        /// <param name="endLine">Ending line numver (integer, 1-based).</param>
        /// <param name="endCharacter">Ending chractase numver in line (integer, 1-based).</param>
        /// <exception cref="ArgumentOutOfRangeException">if some of the supplied arguments is negative or
        /// go beyond the total number of lines in the editor or the width of the line respectively</exception>
        public void Select(int startLine, int startCharacter, int endLine, int endCharacter)
        {
            SDK.Invoke((MethodInvoker)delegate
            {
                // Both ends are converted to absolute offsets inside the UI-thread call, so the
                // positions match the document's state at that moment.
                _editor.SelectedView.Selection.SelectRange(
                    new TextRange(SeUiPositionToOffset(startLine, startCharacter), SeUiPositionToOffset(endLine, endCharacter)));
            });
        }

        /// <summary>
        /// Append the supplied text at the end of the document
        /// </summary>
        /// <param name="text"></param>
        public void Append(string text)
        {
            SDK.Invoke((MethodInvoker)delegate
            {
                // CheckReadOnly makes the append respect the document's read-only state.
                _editor.Document.AppendText(text, DocumentModificationOptions.CheckReadOnly);
            });
        }

        /// <summary>
        /// Insert the supplied text at the specified location in the document. 
        /// </summary>
        /// <param name="text"></param>
        public void Insert(string text, int lineNumber, int charNumber)
        {
            SDK.Invoke((MethodInvoker)delegate
            {
                // The offset is computed on the UI thread, just before the insert, so no other
                // edit can move the text in between.
                int offset = SeUiPositionToOffset(lineNumber, charNumber);

                // The insert uses the auto-indent modification type, so inserted text may be
                // reformatted and indented instead of landing verbatim.
                _editor.Document.InsertText(DocumentModificationType.InsertFormatAutoIndent, offset, text, DocumentModificationOptions.CheckReadOnly);
            });

        }

        /// <summary>
        /// Converts 1-based line and column into a 0-based absolute offset; for example, line 2,
        /// column 3 becomes position (1, 2), which is then mapped to a character offset.
        /// </summary>
        private int SeUiPositionToOffset(int line, int character)
        {

            DocumentPosition docPos = new DocumentPosition(line - 1, character - 1);

            return _editor.Document.PositionToOffset(docPos);
        }
        
    }
}
