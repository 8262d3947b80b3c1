// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// offsets, ranges, positions, lines and the modification records of a document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace ActiproSoftware.SyntaxEditor
{
    /// <summary>A range of offsets; the start may lie after the end (a backwards selection).</summary>
    public struct TextRange
    {
        public TextRange(int offset) : this(offset, offset) { }

        public TextRange(int startOffset, int endOffset)
        {
            StartOffset = startOffset;
            EndOffset = endOffset;
        }

        public int StartOffset { get; set; }
        public int EndOffset { get; set; }
        public int FirstOffset { get { return Math.Min(StartOffset, EndOffset); } }
        public int LastOffset { get { return Math.Max(StartOffset, EndOffset); } }
        /// <summary>
        /// Length here is never negative, unlike the real TextRange, whose Length is EndOffset
        /// minus StartOffset and turns negative for a backwards range, with AbsoluteLength as its
        /// unsigned form; so code that reads Length here works on a backwards range but may not
        /// with the real control.
        /// </summary>
        public int Length { get { return LastOffset - FirstOffset; } }
        public int AbsoluteLength { get { return Length; } }
        public bool IsZeroLength { get { return StartOffset == EndOffset; } }

        public bool Contains(int offset)
        {
            return offset >= FirstOffset && offset < LastOffset;
        }

        public bool OverlapsWith(TextRange range)
        {
            if (range.Length == 0 || Length == 0)
                return range.FirstOffset >= FirstOffset && range.FirstOffset <= LastOffset && (Length > 0 || range.Length > 0 || range.FirstOffset == FirstOffset)
                    || FirstOffset >= range.FirstOffset && FirstOffset < range.LastOffset;
            return range.FirstOffset < LastOffset && FirstOffset < range.LastOffset;
        }

        public override string ToString()
        {
            return StartOffset + "-" + EndOffset;
        }
    }

    /// <summary>A zero-based line and character in the document.</summary>
    public struct DocumentPosition
    {
        public DocumentPosition(int line, int character)
        {
            Line = line;
            Character = character;
        }

        public int Line { get; set; }
        public int Character { get; set; }

        public override string ToString()
        {
            return "(" + Line + "," + Character + ")";
        }
    }

    /// <summary>A line and character as a view shows them.</summary>
    public struct EditPosition
    {
        public EditPosition(int line, int character)
        {
            Line = line;
            Character = character;
        }

        public int Line { get; set; }
        public int Character { get; set; }
    }

    /// <summary>The line terminator written when text leaves the document (lines are kept with "\n" inside).</summary>
    public enum LineTerminator
    {
        Newline,
        CarriageReturnNewline
    }

    /// <summary>One line of the document, as of the document's current text.</summary>
    public class DocumentLine
    {
        private readonly Document _document;

        internal DocumentLine(Document document, int index, int startOffset, int endOffset)
        {
            _document = document;
            Index = index;
            StartOffset = startOffset;
            EndOffset = endOffset;
        }

        public Document Document { get { return _document; } }
        public int Index { get; private set; }
        public int StartOffset { get; private set; }
        /// <summary>The offset of the line's terminator (or the document's end).</summary>
        public int EndOffset { get; private set; }
        public int Length { get { return EndOffset - StartOffset; } }
        public string Text { get { return _document.GetSubstring(StartOffset, Length); } }
        public TextRange TextRange { get { return new TextRange(StartOffset, EndOffset); } }

        public LineIndicatorCollection LineIndicators
        {
            get { return new LineIndicatorCollection(_document, Index); }
        }

        /// <summary>The span indicators of all layers that touch this line.</summary>
        public SpanIndicatorLineCollection SpanIndicators
        {
            get { return new SpanIndicatorLineCollection(_document, new TextRange(StartOffset, EndOffset + 1)); }
        }
    }

    public class DocumentLineCollection : ICollection
    {
        private readonly Document _document;

        internal DocumentLineCollection(Document document)
        {
            _document = document;
        }

        public int Count { get { return _document.LineStarts.Count; } }

        public DocumentLine this[int index]
        {
            get
            {
                List<int> starts = _document.LineStarts;
                int end = index + 1 < starts.Count ? starts[index + 1] - 1 : _document.Length;
                return new DocumentLine(_document, index, starts[index], end);
            }
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        public object SyncRoot { get { return _document.SyncRoot; } }
        public bool IsSynchronized { get { return false; } }

        public void CopyTo(Array array, int index)
        {
            for (int i = 0; i < Count; i++)
                array.SetValue(this[i], index + i);
        }
    }

    public enum DocumentModificationType
    {
        Typing,
        InsertText,
        InsertFormatAutoIndent,
        Overtype,
        ReplaceText,
        DeleteText,
        Paste,
        Cut,
        Undo,
        Redo,
        LoadFile,
        Indent,
        Outdent,
        Comment,
        Uncomment,
        AutoComplete,
        FindReplace,
        Other,
        Custom,
        Insert,
        Replace
    }

    [Flags]
    public enum DocumentModificationOptions
    {
        None = 0,
        CheckReadOnly = 1
    }

    /// <summary>One change of text: the deleted text at StartOffset replaced by the inserted text.</summary>
    public class DocumentModification
    {
        internal DocumentModification(DocumentModificationType type, int startOffset, string deletedText, string insertedText)
        {
            Type = type;
            StartOffset = startOffset;
            DeletedText = deletedText;
            InsertedText = insertedText;
        }

        public DocumentModificationType Type { get; private set; }
        public int StartOffset { get; private set; }
        public string DeletedText { get; private set; }
        public string InsertedText { get; private set; }
        public int DeletionEndOffset { get { return StartOffset + DeletedText.Length; } }
        public int InsertionEndOffset { get { return StartOffset + InsertedText.Length; } }
        public bool HasDeletion { get { return DeletedText.Length > 0; } }
        public bool HasInsertion { get { return InsertedText.Length > 0; } }
        /// <summary>Undone and redone in one step with the modification before it.</summary>
        internal bool WithPrevious { get; set; }
    }

    public class DocumentModificationEventArgs : CancelEventArgs
    {
        public DocumentModificationEventArgs(DocumentModification modification)
        {
            Modification = modification;
        }

        public DocumentModification Modification { get; private set; }
    }

    public delegate void DocumentModificationEventHandler(object sender, DocumentModificationEventArgs e);

    /// <summary>Undo and redo over the document's modifications.</summary>
    public class UndoRedoManager
    {
        private readonly Document _document;
        private readonly List<DocumentModification> _undo = new List<DocumentModification>();
        private readonly List<DocumentModification> _redo = new List<DocumentModification>();

        internal UndoRedoManager(Document document)
        {
            _document = document;
        }

        internal bool Suspended { get; set; }

        public bool CanUndo { get { return _undo.Count > 0; } }
        public bool CanRedo { get { return _redo.Count > 0; } }

        internal void Record(DocumentModification m)
        {
            if (Suspended)
                return;
            _redo.Clear();
            // Typing one character after another is undone as one step.
            DocumentModification last = _undo.Count > 0 ? _undo[_undo.Count - 1] : null;
            if (last != null && m.Type == DocumentModificationType.Typing && last.Type == DocumentModificationType.Typing
                && !m.HasDeletion && !last.HasDeletion && last.InsertionEndOffset == m.StartOffset && !m.InsertedText.Contains("\n"))
            {
                _undo[_undo.Count - 1] = new DocumentModification(last.Type, last.StartOffset, string.Empty, last.InsertedText + m.InsertedText);
                return;
            }
            _undo.Add(m);
        }

        internal int Count { get { return _undo.Count; } }

        /// <summary>Makes the modifications recorded since there were count of them one step.</summary>
        internal void Group(int count)
        {
            for (int i = count + 1; i < _undo.Count; i++)
                _undo[i].WithPrevious = true;
        }

        public void Clear()
        {
            _undo.Clear();
            _redo.Clear();
        }

        public bool Undo()
        {
            return Step(_undo, _redo, DocumentModificationType.Undo);
        }

        public bool Redo()
        {
            return Step(_redo, _undo, DocumentModificationType.Redo);
        }

        private bool Step(List<DocumentModification> from, List<DocumentModification> to, DocumentModificationType type)
        {
            if (from.Count == 0 || _document.ReadOnly)
                return false;
            DocumentModification m;
            bool first = true;
            do
            {
                m = from[from.Count - 1];
                from.RemoveAt(from.Count - 1);
                Suspended = true;
                try
                {
                    _document.ReplaceText(type, new TextRange(m.StartOffset, m.InsertionEndOffset), m.DeletedText);
                }
                finally
                {
                    Suspended = false;
                }
                to.Add(new DocumentModification(m.Type, m.StartOffset, m.InsertedText, m.DeletedText) { WithPrevious = !first });
                _document.MoveCaretsAfterUndo(m.StartOffset + m.DeletedText.Length);
                first = false;
            } while (m.WithPrevious);
            return true;
        }
    }
}
