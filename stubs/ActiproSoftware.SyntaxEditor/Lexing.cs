// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// tokens, the token collection, text streams over the tokens, highlighting styles, word
// breaks and the base syntax language (which lexes plain text line by line).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace ActiproSoftware.SyntaxEditor
{
    /// <summary>
    /// Lexing here rebuilds the whole token list on every PerformLexicalParse call, whatever range
    /// is passed. Each line's non-empty text becomes a DefaultToken and each '\n' becomes a
    /// LineTerminatorToken, and the list ends with a zero-length document-end token at the text
    /// length. TokenCollection.IndexOf binary-searches that ordered list by start offset.
    /// TokenCollection.Shift then adjusts tokens after an edit: tokens at or past the old end move
    /// by the delta, and tokens the edit touched shrink and lose their StateBefore. TextStream
    /// keeps a token index and a character offset in step, clamping any offset it is given to the
    /// document. Token moves jump the offset to the token's start, while character moves look the
    /// index up again from the new offset.
    /// </summary>
    [Flags]
    public enum LexicalParseFlags
    {
        None = 0,
        LanguageStart = 1,
        LanguageEnd = 2,
        LexicalStateStart = 4,
        LexicalStateEnd = 8,
        LexicalStateScopeStart = 0x10,
        LexicalStateScopeEnd = 0x20
    }

    public interface ILexicalState
    {
        string Key { get; }
        SyntaxLanguage Language { get; }
    }

    /// <summary>A language's lexical states, also found by key.</summary>
    public class LexicalStateCollection : List<ILexicalState>
    {
        public ILexicalState this[string key] { get { return Find(s => s.Key == key); } }
    }

    public interface ILexicalScope
    {
        ILexicalState LexicalState { get; }
    }

    /// <summary>What a token is made from: its key, id, style and lexical state.</summary>
    public interface ITokenLexicalParseData
    {
        HighlightingStyle HighlightingStyle { get; }
        bool IsContentDivider { get; }
        bool IsWhitespace { get; }
        SyntaxLanguage Language { get; }
        ILexicalScope LexicalScope { get; }
        ILexicalState LexicalState { get; }
        int TokenID { get; }
        string TokenKey { get; }
    }

    public interface IToken
    {
        string Key { get; }
        int ID { get; }
        int StartOffset { get; }
        int EndOffset { get; }
        int Length { get; }
        TextRange TextRange { get; }
        IToken ParentToken { get; }
        ILexicalState LexicalState { get; }
        ILexicalScope LexicalScope { get; }
        HighlightingStyle HighlightingStyle { get; }
        bool IsWhitespace { get; }
        bool IsContentDivider { get; }
        bool IsDocumentEnd { get; }
        LexicalParseFlags LexicalParseFlags { get; }
        bool HasFlag(LexicalParseFlags flag);
    }

    public class Token : IToken
    {
        public Token(int startOffset, int length, LexicalParseFlags flags, IToken parentToken, ITokenLexicalParseData data)
        {
            StartOffset = startOffset;
            EndOffset = startOffset + length;
            LexicalParseFlags = flags;
            ParentToken = parentToken;
            if (data != null)
            {
                Key = data.TokenKey;
                ID = data.TokenID;
                HighlightingStyle = data.HighlightingStyle;
                LexicalState = data.LexicalState;
                LexicalScope = data.LexicalScope;
                IsWhitespace = data.IsWhitespace;
                IsContentDivider = data.IsContentDivider;
            }
        }

        public string Key { get; internal set; }
        public int ID { get; internal set; }
        public int StartOffset { get; internal set; }
        public int EndOffset { get; internal set; }
        public int Length { get { return EndOffset - StartOffset; } }
        public TextRange TextRange { get { return new TextRange(StartOffset, EndOffset); } }
        public IToken ParentToken { get; internal set; }
        public ILexicalState LexicalState { get; internal set; }
        public ILexicalScope LexicalScope { get; internal set; }
        public HighlightingStyle HighlightingStyle { get; internal set; }
        public bool IsWhitespace { get; internal set; }
        public bool IsContentDivider { get; internal set; }
        public bool IsDocumentEnd { get; internal set; }
        public LexicalParseFlags LexicalParseFlags { get; internal set; }
        /// <summary>The lexer's state before this token; null when the token may not start a re-lex.</summary>
        internal object StateBefore { get; set; }

        public bool HasFlag(LexicalParseFlags flag)
        {
            return (LexicalParseFlags & flag) == flag;
        }

        public override string ToString()
        {
            return Key + "[" + StartOffset + "," + EndOffset + ")";
        }
    }

    /// <summary>Where a lexical parse puts its tokens.</summary>
    public interface ILexicalParseTarget
    {
    }

    /// <summary>The document's tokens, in order, covering the whole text, the last one the document end.</summary>
    public class TokenCollection : ILexicalParseTarget, IEnumerable
    {
        private readonly List<IToken> _tokens = new List<IToken>();

        internal TokenCollection(Document document)
        {
            Document = document;
        }

        public Document Document { get; private set; }
        public int Count { get { return _tokens.Count; } }
        public IToken this[int index] { get { return _tokens[index]; } }
        internal List<IToken> List { get { return _tokens; } }

        public IEnumerator GetEnumerator()
        {
            return _tokens.GetEnumerator();
        }

        internal void Clear()
        {
            _tokens.Clear();
        }

        /// <summary>The index of the token holding the offset (the last token for the document end).</summary>
        public int IndexOf(int offset)
        {
            int lo = 0, hi = _tokens.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (_tokens[mid].StartOffset <= offset)
                    lo = mid;
                else
                    hi = mid - 1;
            }
            // Skip zero-length tokens that start where the next one starts.
            while (lo + 1 < _tokens.Count && _tokens[lo].EndOffset <= offset && _tokens[lo + 1].StartOffset <= offset)
                lo++;
            return lo;
        }

        /// <summary>Moves the tokens after a change; tokens the change touched may not start a re-lex.</summary>
        internal void Shift(int start, int oldEnd, int delta)
        {
            foreach (IToken t in _tokens)
            {
                var token = t as Token;
                if (token == null)
                    continue;
                if (token.StartOffset >= oldEnd)
                {
                    token.StartOffset += delta;
                    token.EndOffset += delta;
                }
                else if (token.EndOffset > start || token.StartOffset >= start)
                {
                    token.StateBefore = null;
                    token.EndOffset = Math.Max(token.StartOffset, token.EndOffset + delta);
                }
            }
        }
    }

    /// <summary>A token stream for outlining: the token being looked at.</summary>
    public class TokenStream
    {
        private readonly int _index;

        internal TokenStream(Document document, int index)
        {
            Document = document;
            _index = index;
        }

        public Document Document { get; private set; }

        public IToken Peek()
        {
            return Document.Tokens[_index];
        }
    }

    /// <summary>Moves over the document's tokens and characters from an offset.</summary>
    public class TextStream
    {
        private readonly Document _document;
        private int _index;
        private int _offset;

        internal TextStream(Document document, int offset)
        {
            _document = document;
            _offset = Math.Max(0, Math.Min(offset, document.Length));
            _index = List.Count == 0 ? -1 : document.Tokens.IndexOf(_offset);
        }

        private List<IToken> List { get { return _document.Tokens.List; } }

        public Document Document { get { return _document; } }
        public int Offset
        {
            get { return _offset; }
            set
            {
                _offset = Math.Max(0, Math.Min(value, _document.Length));
                _index = List.Count == 0 ? -1 : _document.Tokens.IndexOf(_offset);
            }
        }
        public IToken Token { get { return _index >= 0 && _index < List.Count ? List[_index] : null; } }
        public string TokenText { get { return _document.GetTokenText(Token); } }
        public char Character { get { return _offset < _document.Length ? _document.Text[_offset] : '\0'; } }
        public DocumentLine DocumentLine { get { return _document.Lines[_document.OffsetToPosition(_offset).Line]; } }
        public bool IsAtDocumentEnd { get { return _offset >= _document.Length; } }

        private bool MoveTo(int index)
        {
            if (index < 0 || index >= List.Count)
                return false;
            _index = index;
            _offset = List[index].StartOffset;
            return true;
        }

        public bool GoToNextToken()
        {
            return MoveTo(_index + 1);
        }

        public bool GoToNextToken(int count)
        {
            return MoveTo(_index + count);
        }

        /// <summary>Moves to the previous token; at the first token it moves to its start and returns false.</summary>
        public bool GoToPreviousToken()
        {
            if (MoveTo(_index - 1))
                return true;
            MoveTo(0);
            return false;
        }

        public bool GoToPreviousToken(int count)
        {
            if (MoveTo(_index - count))
                return true;
            MoveTo(0);
            return false;
        }

        public IToken ReadToken()
        {
            IToken t = Token;
            if (!MoveTo(_index + 1) && t != null)
                _offset = t.EndOffset;
            return t;
        }

        public IToken PeekTokenReverse()
        {
            return _index > 0 ? List[_index - 1] : null;
        }

        public IToken ReadTokenReverse()
        {
            return MoveTo(_index - 1) ? Token : null;
        }

        public bool GoToNextNonWhitespaceToken()
        {
            return Seek(+1, t => !t.IsWhitespace);
        }

        public bool GoToPreviousNonWhitespaceToken()
        {
            return Seek(-1, t => !t.IsWhitespace);
        }

        public bool GoToNextNonWhitespaceOrCommentToken()
        {
            return Seek(+1, t => !t.IsWhitespace && (t.Key == null || t.Key.IndexOf("Comment", StringComparison.Ordinal) < 0));
        }

        public bool GoToNextTokenWithID(params int[] ids)
        {
            return Seek(+1, t => Array.IndexOf(ids, t.ID) >= 0);
        }

        public bool GoToPreviousTokenWithID(params int[] ids)
        {
            return Seek(-1, t => Array.IndexOf(ids, t.ID) >= 0);
        }

        public bool GoToNextTokenWithKey(string key)
        {
            return Seek(+1, t => t.Key == key);
        }

        public bool GoToPreviousTokenWithKey(string key)
        {
            return Seek(-1, t => t.Key == key);
        }

        private bool Seek(int step, Predicate<IToken> match)
        {
            for (int i = _index + step; i >= 0 && i < List.Count; i += step)
            {
                if (match(List[i]))
                    return MoveTo(i);
            }
            return false;
        }

        /// <summary>From an opening token, moves to the token with closeID that closes it, counting nesting by IDs.</summary>
        public bool GoToNextMatchingToken(IToken token, int closeID)
        {
            return GoToMatching(token, closeID, +1);
        }

        public bool GoToPreviousMatchingToken(IToken token, int openID)
        {
            return GoToMatching(token, openID, -1);
        }

        private bool GoToMatching(IToken token, int otherID, int step)
        {
            int start = _document.Tokens.IndexOf(token.StartOffset);
            if (start >= List.Count || List[start] != token)
                start = Math.Max(List.IndexOf(token), start);
            int depth = 0;
            for (int i = start + step; i >= 0 && i < List.Count; i += step)
            {
                int id = List[i].ID;
                if (id == otherID)
                {
                    if (depth == 0)
                        return MoveTo(i);
                    depth--;
                }
                else if (id == token.ID)
                {
                    depth++;
                }
            }
            return false;
        }

        /// <summary>Moves to the token at the end (terminator) of the line before the current one.</summary>
        public bool GoToPreviousDocumentLineEnd()
        {
            int line = _document.OffsetToPosition(Token != null ? Token.StartOffset : _offset).Line;
            if (line == 0)
                return false;
            return MoveTo(_document.Tokens.IndexOf(_document.Lines[line - 1].EndOffset));
        }

        /// <summary>Moves to the token at the start of the line after the current one.</summary>
        public bool GoToNextDocumentLineStart()
        {
            int line = _document.OffsetToPosition(Token != null ? Token.StartOffset : _offset).Line;
            if (line + 1 >= _document.Lines.Count)
                return false;
            return MoveTo(_document.Tokens.IndexOf(_document.Lines[line + 1].StartOffset));
        }

        public void SeekToken(int offset)
        {
            _offset = Math.Max(0, Math.Min(offset, _document.Length));
            _index = List.Count == 0 ? -1 : _document.Tokens.IndexOf(_offset);
        }

        public char PeekCharacter()
        {
            return Character;
        }

        public char ReadCharacter()
        {
            char c = Character;
            if (_offset < _document.Length)
                SeekOffset(_offset + 1);
            return c;
        }

        public char PeekCharacterReverse()
        {
            return _offset > 0 ? _document.Text[_offset - 1] : '\0';
        }

        public char ReadCharacterReverse()
        {
            if (_offset == 0)
                return '\0';
            SeekOffset(_offset - 1);
            return Character;
        }

        private void SeekOffset(int offset)
        {
            _offset = offset;
            if (List.Count > 0)
                _index = _document.Tokens.IndexOf(offset);
        }
    }

    /// <summary>How a token's text is drawn.</summary>
    public class HighlightingStyle
    {
        public HighlightingStyle(string key, string name, Color foreColor, Color backColor)
        {
            Key = key;
            Name = name;
            ForeColor = foreColor;
            BackColor = backColor;
        }

        public string Key { get; set; }
        public string Name { get; set; }
        public Color ForeColor { get; set; }
        public Color BackColor { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
    }

    public class HighlightingStyleCollection : IEnumerable
    {
        private readonly List<HighlightingStyle> _styles = new List<HighlightingStyle>();

        public HighlightingStyle this[string key]
        {
            get { return _styles.Find(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase)); }
        }

        public HighlightingStyle this[int index] { get { return _styles[index]; } }
        public int Count { get { return _styles.Count; } }

        public void Add(HighlightingStyle style)
        {
            _styles.Add(style);
        }

        public IEnumerator GetEnumerator()
        {
            return _styles.GetEnumerator();
        }
    }

    /// <summary>A set of characters.</summary>
    public class CharClass
    {
        private readonly HashSet<char> _chars = new HashSet<char>();

        public CharClass()
        {
        }

        public CharClass(IEnumerable<char> chars)
        {
            foreach (char c in chars)
                _chars.Add(c);
        }

        /// <summary>Characters that are not part of a word.</summary>
        public static CharClass NonWord
        {
            get { return new CharClass("`~!@#$%^&*()-=+[{]}\\|;:'\",.<>/? \t\n"); }
        }

        public void Add(char c)
        {
            _chars.Add(c);
        }

        public void Remove(char c)
        {
            _chars.Remove(c);
        }

        public bool Contains(char c)
        {
            return _chars.Contains(c);
        }

        public CharClass Clone()
        {
            return new CharClass(_chars);
        }
    }

    public interface IWordBreakFinder
    {
        bool IsWordChar(char c);
    }

    /// <summary>Letters, digits and "_" make words, plus the additional characters.</summary>
    public class DefaultWordBreakFinder : IWordBreakFinder
    {
        public DefaultWordBreakFinder()
        {
            WordContainsAdditionalCharacters = new CharClass();
        }

        public CharClass WordContainsAdditionalCharacters { get; private set; }

        public bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || WordContainsAdditionalCharacters.Contains(c);
        }
    }

    /// <summary>Raises TriggerActivated when its text is typed in one of its lexical states.</summary>
    public class Trigger
    {
        public Trigger(string key, string text)
        {
            Key = key;
            Text = text;
            ValidLexicalStates = new List<string>();
        }

        public string Key { get; set; }
        public string Text { get; set; }
        /// <summary>State keys the text must be typed in; empty for any.</summary>
        public List<string> ValidLexicalStates { get; private set; }
    }

    public class SyntaxLanguageEventArgs : EventArgs
    {
        public SyntaxLanguageEventArgs(SyntaxLanguage language)
        {
            Language = language;
        }

        public SyntaxLanguage Language { get; private set; }
    }

    public delegate void SyntaxLanguageEventHandler(object sender, SyntaxLanguageEventArgs e);

    /// <summary>A language: styles, lexical states, triggers and the lexer. This base lexes plain text.</summary>
    public class SyntaxLanguage
    {
        internal static readonly SyntaxLanguage PlainText = new SyntaxLanguage();
        private readonly IWordBreakFinder _wordBreakFinder = new DefaultWordBreakFinder();
        private static readonly HighlightingStyle s_plain = new HighlightingStyle("DefaultStyle", "Default", Color.Empty, Color.Empty);

        public SyntaxLanguage() : this("PlainText", false)
        {
        }

        public SyntaxLanguage(string key, bool secure)
        {
            Key = key;
            HighlightingStyles = new HighlightingStyleCollection();
            LexicalStates = new LexicalStateCollection();
            Triggers = new List<Trigger>();
        }

        public event SyntaxLanguageEventHandler Changed;

        public string Key { get; set; }
        public HighlightingStyleCollection HighlightingStyles { get; private set; }
        public LexicalStateCollection LexicalStates { get; private set; }
        public ILexicalState DefaultLexicalState { get; set; }
        public List<Trigger> Triggers { get; private set; }

        public virtual IWordBreakFinder WordBreakFinder { get { return _wordBreakFinder; } }
        public virtual bool IntelliPromptCodeSnippetsSupported { get { return false; } }
        public virtual bool IntelliPromptMemberListSupported { get { return false; } }
        public virtual bool IntelliPromptParameterInfoSupported { get { return false; } }

        protected internal void RaiseChanged()
        {
            Changed?.Invoke(this, new SyntaxLanguageEventArgs(this));
        }

        /// <summary>Lexes the range's lines again into the target and returns the range lexed.</summary>
        public virtual TextRange PerformLexicalParse(Document document, TextRange parseTextRange, ILexicalParseTarget parseTarget)
        {
            var list = ((TokenCollection)parseTarget).List;
            list.Clear();
            string text = document.Text;
            int pos = 0;
            while (pos < text.Length)
            {
                int nl = text.IndexOf('\n', pos);
                int end = nl < 0 ? text.Length : nl;
                if (end > pos)
                    list.Add(new Token(pos, end - pos, LexicalParseFlags.None, null, null) { Key = "DefaultToken", HighlightingStyle = s_plain });
                if (nl < 0)
                    break;
                list.Add(new Token(nl, 1, LexicalParseFlags.None, null, null) { Key = "LineTerminatorToken", HighlightingStyle = s_plain });
                pos = nl + 1;
            }
            list.Add(new Token(text.Length, 0, LexicalParseFlags.None, null, null) { Key = "DocumentEndToken", IsDocumentEnd = true });
            return new TextRange(0, text.Length);
        }

        /// <summary>Outlining for a token; this base gives none.</summary>
        public virtual void GetTokenOutliningAction(TokenStream tokenStream, ref string outliningKey, ref OutliningNodeAction tokenAction)
        {
        }

        public virtual void SetOutliningNodeCollapsedText(OutliningNode node)
        {
        }
    }
}
