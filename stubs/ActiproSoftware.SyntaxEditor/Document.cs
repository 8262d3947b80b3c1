// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// the document, holding the text (lines end in "\n" inside), its tokens, outlining,
// indicators, undo and redo, and loading and saving.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ActiproSoftware.SyntaxEditor.Addons.Dynamic;

namespace ActiproSoftware.SyntaxEditor
{
    public partial class Document
    {
        /// <summary>
        /// Keeps the text as one string with "\n" line ends and a list of line start offsets, with
        /// tokens, indicators, outlining and undo hung off it. Every edit, load and Text assignment
        /// funnels into ReplaceText. ReplaceText normalizes line ends, raises a cancelable
        /// TextChanging, then under SyncRoot splices the string, rebuilds line starts, shifts
        /// tokens, indicators and outlining by the length change, records undo, and lexes only the
        /// inserted range before raising TextChanged. Changes in language or parsing mode lex the
        /// whole text again, using plain text when lexical parsing is off. Loading suspends undo
        /// recording, then clears the history and Modified. Saving only expands line ends when
        /// CR-LF is asked for.
        /// </summary>
        private string _text = string.Empty;
        private List<int> _lineStarts = new List<int> { 0 };
        private SyntaxLanguage _language;
        private bool _lexicalParsingEnabled = true;
        private bool _readOnly;
        private readonly object _syncRoot = new object();

        public Document()
        {
            Lines = new DocumentLineCollection(this);
            Tokens = new TokenCollection(this);
            UndoRedo = new UndoRedoManager(this);
            Outlining = new OutliningManager(this);
            SpanIndicatorLayers = new SpanIndicatorLayerCollection(this);
            LineIndicators = new LineIndicatorCollection(this, -1);
            Reparse();
        }

        public event DocumentModificationEventHandler TextChanging;
        public event DocumentModificationEventHandler TextChanged;
        /// <summary>Raised when something that is painted changed without a text change (indicators, outlining, language).</summary>
        internal event EventHandler Invalidated;
        internal event Action<int> CaretHint;

        public object SyncRoot { get { return _syncRoot; } }
        public string Filename { get; set; }
        public bool Modified { get; set; }
        public bool LineModificationMarkingEnabled { get; set; }
        public DocumentLineCollection Lines { get; private set; }
        public TokenCollection Tokens { get; private set; }
        public UndoRedoManager UndoRedo { get; private set; }
        public OutliningManager Outlining { get; private set; }
        public SpanIndicatorLayerCollection SpanIndicatorLayers { get; private set; }
        public LineIndicatorCollection LineIndicators { get; private set; }
        internal List<int> LineStarts { get { return _lineStarts; } }

        public bool ReadOnly
        {
            get { return _readOnly; }
            set { _readOnly = value; }
        }

        public int Length { get { return _text.Length; } }
        public int TabSize { get { return 4; } }
        public char this[int offset] { get { return _text[offset]; } }

        public string Text
        {
            get { return _text; }
            set { ReplaceText(DocumentModificationType.ReplaceText, new TextRange(0, _text.Length), value ?? string.Empty); }
        }

        public SyntaxLanguage Language
        {
            get { return _language ?? (_language = new SyntaxLanguage()); }
            set
            {
                _language = value;
                Reparse();
            }
        }

        public bool LexicalParsingEnabled
        {
            get { return _lexicalParsingEnabled; }
            set
            {
                if (_lexicalParsingEnabled == value)
                    return;
                _lexicalParsingEnabled = value;
                Reparse();
            }
        }

        private SyntaxLanguage Lexer
        {
            get { return _lexicalParsingEnabled ? Language : SyntaxLanguage.PlainText; }
        }

        internal void RaiseInvalidated()
        {
            Invalidated?.Invoke(this, EventArgs.Empty);
        }

        internal void MoveCaretsAfterUndo(int offset)
        {
            CaretHint?.Invoke(offset);
        }

        /// <summary>Lexes the whole text again and rebuilds the outlining.</summary>
        public void Reparse()
        {
            Tokens.Clear();
            Lexer.PerformLexicalParse(this, new TextRange(0, _text.Length), Tokens);
            Outlining.Invalidate();
            RaiseInvalidated();
        }

        #region Text access

        public string GetSubstring(int offset, int length)
        {
            offset = Math.Max(0, Math.Min(offset, _text.Length));
            length = Math.Max(0, Math.Min(length, _text.Length - offset));
            return _text.Substring(offset, length);
        }

        public string GetSubstring(int offset, int length, LineTerminator lineTerminator)
        {
            return ApplyLineTerminator(GetSubstring(offset, length), lineTerminator);
        }

        public string GetSubstring(TextRange range)
        {
            return GetSubstring(range.FirstOffset, range.Length);
        }

        public string GetSubstring(TextRange range, LineTerminator lineTerminator)
        {
            return ApplyLineTerminator(GetSubstring(range), lineTerminator);
        }

        internal static string ApplyLineTerminator(string text, LineTerminator lineTerminator)
        {
            return lineTerminator == LineTerminator.CarriageReturnNewline ? text.Replace("\n", "\r\n") : text;
        }

        public string GetTokenText(IToken token)
        {
            return token == null ? string.Empty : GetSubstring(token.StartOffset, token.Length);
        }

        public TextStream GetTextStream(int offset)
        {
            return new TextStream(this, offset);
        }

        public DocumentPosition OffsetToPosition(int offset)
        {
            offset = Math.Max(0, Math.Min(offset, _text.Length));
            int line = _lineStarts.BinarySearch(offset);
            if (line < 0)
                line = ~line - 1;
            return new DocumentPosition(line, offset - _lineStarts[line]);
        }

        public int PositionToOffset(DocumentPosition position)
        {
            int line = Math.Max(0, Math.Min(position.Line, _lineStarts.Count - 1));
            DocumentLine l = Lines[line];
            return l.StartOffset + Math.Max(0, Math.Min(position.Character, l.Length));
        }

        /// <summary>The word (by the language's word break finder) around the offset.</summary>
        public TextRange GetWordTextRange(int offset)
        {
            IWordBreakFinder finder = Language.WordBreakFinder;
            offset = Math.Max(0, Math.Min(offset, _text.Length));
            int start = offset, end = offset;
            if ((end >= _text.Length || !finder.IsWordChar(_text[end])) && start > 0 && finder.IsWordChar(_text[start - 1]))
            {
                start--;
                end = start;
            }
            if (end < _text.Length && !finder.IsWordChar(_text[end]))
                return new TextRange(offset, offset);
            while (start > 0 && finder.IsWordChar(_text[start - 1]))
                start--;
            while (end < _text.Length && finder.IsWordChar(_text[end]))
                end++;
            return new TextRange(start, end);
        }

        public string GetWordText(int offset)
        {
            return GetSubstring(GetWordTextRange(offset));
        }

        #endregion

        #region Modification

        public bool InsertText(DocumentModificationType type, int offset, string text)
        {
            return ReplaceText(type, new TextRange(offset, offset), text);
        }

        public bool InsertText(DocumentModificationType type, int offset, string text, DocumentModificationOptions options)
        {
            return ReplaceText(type, new TextRange(offset, offset), text, options);
        }

        public bool DeleteText(DocumentModificationType type, int offset, int length)
        {
            return ReplaceText(type, new TextRange(offset, offset + length), string.Empty);
        }

        public bool AppendText(string text)
        {
            return InsertText(DocumentModificationType.InsertText, _text.Length, text);
        }

        public bool AppendText(string text, DocumentModificationOptions options)
        {
            return InsertText(DocumentModificationType.InsertText, _text.Length, text, options);
        }

        public bool ReplaceText(DocumentModificationType type, int offset, int length, string text)
        {
            return ReplaceText(type, new TextRange(offset, offset + length), text);
        }

        public bool ReplaceText(DocumentModificationType type, TextRange range, string text, DocumentModificationOptions options)
        {
            if ((options & DocumentModificationOptions.CheckReadOnly) != 0 && _readOnly)
                return false;
            return ReplaceText(type, range, text);
        }

        /// <summary>Every change of text goes through here: events, undo, tokens, indicators.</summary>
        public bool ReplaceText(DocumentModificationType type, TextRange range, string text)
        {
            int start = Math.Max(0, Math.Min(range.FirstOffset, _text.Length));
            int end = Math.Max(start, Math.Min(range.LastOffset, _text.Length));
            string inserted = NormalizeLineEnds(text ?? string.Empty);
            if (type == DocumentModificationType.InsertFormatAutoIndent)
                inserted = IndentLikeLine(start, inserted);
            string deleted = _text.Substring(start, end - start);
            if (inserted.Length == 0 && deleted.Length == 0)
                return false;
            var m = new DocumentModification(type, start, deleted, inserted);
            var e = new DocumentModificationEventArgs(m);
            TextChanging?.Invoke(this, e);
            if (e.Cancel)
                return false;

            lock (_syncRoot)
            {
                _text = _text.Substring(0, start) + inserted + _text.Substring(end);
                BuildLineStarts();
                int delta = inserted.Length - deleted.Length;
                Tokens.Shift(start, end, delta);
                SpanIndicatorLayers.Shift(start, end, delta);
                LineIndicators.Shift(start, end, delta);
                Outlining.Shift(start, end, delta);
                UndoRedo.Record(m);
                Modified = true;
                Lexer.PerformLexicalParse(this, new TextRange(start, start + inserted.Length), Tokens);
                Outlining.Invalidate();
            }
            TextChanged?.Invoke(this, e);
            return true;
        }

        internal static string NormalizeLineEnds(string text)
        {
            return text.IndexOf('\r') < 0 ? text : text.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>Gives each inserted line after the first the indent of the line the text goes into.</summary>
        private string IndentLikeLine(int offset, string text)
        {
            DocumentLine line = Lines[OffsetToPosition(offset).Line];
            string lineText = line.Text;
            int n = 0;
            while (n < lineText.Length && (lineText[n] == ' ' || lineText[n] == '\t'))
                n++;
            return n == 0 ? text : text.Replace("\n", "\n" + lineText.Substring(0, n));
        }

        private void BuildLineStarts()
        {
            var starts = new List<int> { 0 };
            for (int i = _text.IndexOf('\n'); i >= 0; i = _text.IndexOf('\n', i + 1))
                starts.Add(i + 1);
            _lineStarts = starts;
        }

        public void TrimTrailingWhitespace()
        {
            for (int i = Lines.Count - 1; i >= 0; i--)
            {
                DocumentLine line = Lines[i];
                string t = line.Text;
                int n = t.TrimEnd(' ', '\t').Length;
                if (n < t.Length)
                    DeleteText(DocumentModificationType.Other, line.StartOffset + n, t.Length - n);
            }
        }

        #endregion

        #region Files

        /// <summary>Replaces the text with what the stream holds, from its current position.</summary>
        public void LoadFile(Stream stream, Encoding encoding)
        {
            using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8, encoding == null, 4096, true))
            {
                SetTextUnrecorded(reader.ReadToEnd(), DocumentModificationType.LoadFile);
            }
        }

        public void LoadFile(string path)
        {
            using (Stream s = File.OpenRead(path))
            {
                LoadFile(s, null);
            }
            Filename = path;
        }

        private void SetTextUnrecorded(string text, DocumentModificationType type)
        {
            UndoRedo.Suspended = true;
            try
            {
                ReplaceText(type, new TextRange(0, _text.Length), text);
            }
            finally
            {
                UndoRedo.Suspended = false;
            }
            UndoRedo.Clear();
            Modified = false;
        }

        public void SaveFile(string path, Encoding encoding, LineTerminator lineTerminator)
        {
            File.WriteAllText(path, ApplyLineTerminator(_text, lineTerminator), encoding ?? Encoding.UTF8);
        }

        public void SaveFile(string path, LineTerminator lineTerminator)
        {
            SaveFile(path, Encoding.UTF8, lineTerminator);
        }

        /// <summary>Loads a language definition (see DynamicSyntaxLanguage's loader) and lexes the text with it.</summary>
        public void LoadLanguageFromXml(string path, int encryptionKey)
        {
            Language = DynamicSyntaxLanguage.LoadFromXml(path, encryptionKey);
        }

        #endregion
    }
}
