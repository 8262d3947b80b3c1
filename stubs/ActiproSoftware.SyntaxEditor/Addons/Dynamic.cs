// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// the dynamic language, a lexer driven by lexical states and pattern groups read from a
// language definition file.
//
// Language definition format (read by DynamicSyntaxLanguage.LoadFromXml):
//
//   <SyntaxLanguage Key="PowerShell" Type="Namespace.LanguageClass, Assembly" DefaultState="DefaultState">
//     <Style Key="KeywordStyle" ForeColor="Blue" BackColor="" Bold="true" Italic="false" Underline="false" />
//     <State Key="DefaultState" TokenKey="DefaultToken" TokenID="0" Style="DefaultStyle">
//       <ChildState Key="StringState" />
//       <Group Key="ReservedWordToken" ID="5" Style="KeywordStyle" Type="Explicit" CaseSensitive="false"
//              Whitespace="false" ContentDivider="false" LookAhead="" Words="if else function">
//         <Pattern>foreach</Pattern>
//       </Group>
//       <Group Key="VariableToken" ID="39" Style="VariableStyle" Type="Regex"><Pattern>\$\w+</Pattern></Group>
//     </State>
//     <State Key="StringState" TokenKey="StringDefaultToken" TokenID="7" Style="StringStyle">
//       <Scope>
//         <Start Key="StringStartToken" ID="8" Style="StringStyle" Type="Explicit"><Pattern>"</Pattern></Start>
//         <End Key="StringEndToken" ID="9" Style="StringStyle" Type="Explicit"><Pattern>"</Pattern></End>
//       </Scope>
//     </State>
//     <Trigger Key="MemberListTrigger" Text="." States="DefaultState" />
//   </SyntaxLanguage>
//
// Type names the language class to create (default: DynamicOutliningSyntaxLanguage); it needs a
// constructor without parameters. A state is entered from a state that lists it as a ChildState when
// one of its scopes' Start patterns matches, and left when that scope's End pattern matches. At each
// offset the longest match wins among the scope end, the child scopes' starts and the state's groups,
// in that order on a tie. A match that begins with a word character right after a word character,
// or an Explicit word that ends inside a word, does not count. Text nothing matches becomes the
// state's default token (TokenKey, TokenID, Style), one per line. Explicit patterns are literal
// text (Words holds more, split on spaces); Regex patterns are .NET regular expressions. LookAhead is
// a regular expression that must match after the token. Tokens the language marks invalid get the
// style "InvalidTokenStyle" when there is one. A Trigger fires when its Text is typed in one of its
// States (space-separated; none means any).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace ActiproSoftware.SyntaxEditor.Addons.Dynamic
{
    /// <summary>
    /// Turns document text into tokens through a stack of lexical states built from an XML language
    /// definition. LoadFromXml reads styles, then states with their groups and scopes, and links
    /// child states in a second pass, so a ChildState may name a later state. PerformLexicalParse
    /// tracks the current state as a LexFrame chain, takes the longest match from Match, pushes a
    /// frame on a child scope's start and pops it on a scope end. Each token keeps the frame it
    /// began in, so a later parse can resume at a line start and stop once old tokens continue from
    /// the same frame.
    /// </summary>
    public enum LexicalPatternType
    {
        Explicit,
        RegularExpression
    }

    public class LexicalPattern
    {
        private Regex _regex;

        public LexicalPattern(string pattern)
        {
            Pattern = pattern;
        }

        public string Pattern { get; private set; }

        internal Regex GetRegex(bool caseSensitive)
        {
            return _regex ?? (_regex = new Regex(@"\G(?:" + Pattern + ")",
                RegexOptions.Multiline | RegexOptions.CultureInvariant | (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase)));
        }
    }

    /// <summary>Patterns that make tokens of one key, id and style.</summary>
    public class LexicalPatternGroup : ITokenLexicalParseData, IEnumerable
    {
        private readonly List<LexicalPattern> _patterns = new List<LexicalPattern>();
        private Regex _lookAhead;

        public LexicalPatternGroup(LexicalPatternType type, string tokenKey, HighlightingStyle style)
        {
            Type = type;
            TokenKey = tokenKey;
            HighlightingStyle = style;
        }

        public LexicalPatternType Type { get; set; }
        public string TokenKey { get; set; }
        public int TokenID { get; set; }
        public HighlightingStyle HighlightingStyle { get; set; }
        public bool IsWhitespace { get; set; }
        public bool IsContentDivider { get; set; }
        public bool CaseSensitive { get; set; }
        public string LookAhead { get; set; }
        public ILexicalState LexicalState { get; internal set; }
        public ILexicalScope LexicalScope { get; internal set; }
        public SyntaxLanguage Language { get { return LexicalState.Language; } }

        public void Add(LexicalPattern pattern)
        {
            _patterns.Add(pattern);
        }

        public IEnumerator GetEnumerator()
        {
            return _patterns.GetEnumerator();
        }

        /// <summary>The length of the longest pattern matching at pos, or 0.</summary>
        internal int Match(string text, int pos)
        {
            int best = 0;
            foreach (LexicalPattern p in _patterns)
            {
                int len = 0;
                if (Type == LexicalPatternType.Explicit)
                {
                    string w = p.Pattern;
                    if (w.Length > 0 && string.Compare(text, pos, w, 0, w.Length, CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) == 0
                        && !(IsWord(w[w.Length - 1]) && pos + w.Length < text.Length && IsWord(text[pos + w.Length])))
                        len = w.Length;
                }
                else
                {
                    Match m = p.GetRegex(CaseSensitive).Match(text, pos);
                    if (m.Success)
                        len = m.Length;
                }
                if (len > best && (LookAhead == null || LookAheadMatches(text, pos + len)))
                    best = len;
            }
            if (best > 0 && pos > 0 && IsWord(text[pos]) && IsWord(text[pos - 1]))
                return 0;
            return best;
        }

        private bool LookAheadMatches(string text, int pos)
        {
            if (_lookAhead == null)
                _lookAhead = new Regex(@"\G(?:" + LookAhead + ")", RegexOptions.Multiline | (CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase));
            return _lookAhead.IsMatch(text, pos);
        }

        internal static bool IsWord(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }
    }

    public class LexicalPatternGroupCollection : IEnumerable
    {
        private readonly List<LexicalPatternGroup> _groups = new List<LexicalPatternGroup>();

        public int Count { get { return _groups.Count; } }
        public LexicalPatternGroup this[int index] { get { return _groups[index]; } }

        public LexicalPatternGroup this[string tokenKey]
        {
            get { return _groups.Find(g => g.TokenKey == tokenKey); }
        }

        public void Add(LexicalPatternGroup group)
        {
            _groups.Add(group);
        }

        public IEnumerator GetEnumerator()
        {
            return _groups.GetEnumerator();
        }
    }

    /// <summary>How a state is entered (Start) and left (End).</summary>
    public class DynamicLexicalScope : ILexicalScope
    {
        public LexicalPatternGroup StartLexicalPatternGroup { get; set; }
        public LexicalPatternGroup EndLexicalPatternGroup { get; set; }
        public ILexicalState LexicalState { get; internal set; }
    }

    public class DynamicLexicalState : ILexicalState
    {
        public DynamicLexicalState(string key, SyntaxLanguage language)
        {
            Key = key;
            Language = language;
            LexicalPatternGroups = new LexicalPatternGroupCollection();
            LexicalScopes = new List<DynamicLexicalScope>();
            ChildLexicalStates = new List<DynamicLexicalState>();
        }

        public string Key { get; private set; }
        public SyntaxLanguage Language { get; private set; }
        public LexicalPatternGroupCollection LexicalPatternGroups { get; private set; }
        public List<DynamicLexicalScope> LexicalScopes { get; private set; }
        public List<DynamicLexicalState> ChildLexicalStates { get; private set; }
        /// <summary>What text no pattern matches becomes.</summary>
        public LexicalPatternGroup DefaultGroup { get; internal set; }
    }

    /// <summary>The lexer's state stack: the state, the scope it was entered by, and the state below.</summary>
    internal sealed class LexFrame
    {
        public LexFrame(DynamicLexicalState state, DynamicLexicalScope scope, LexFrame parent)
        {
            State = state;
            Scope = scope;
            Parent = parent;
        }

        public readonly DynamicLexicalState State;
        public readonly DynamicLexicalScope Scope;
        public readonly LexFrame Parent;

        public static bool Same(LexFrame a, LexFrame b)
        {
            for (; a != null && b != null; a = a.Parent, b = b.Parent)
            {
                if (a.State != b.State || a.Scope != b.Scope)
                    return false;
            }
            return a == b;
        }
    }

    public class DynamicSyntaxLanguage : SyntaxLanguage
    {
        public DynamicSyntaxLanguage()
        {
        }

        public DynamicSyntaxLanguage(string key, bool secure) : base(key, secure)
        {
        }

        public virtual IToken CreateToken(int startOffset, int length, LexicalParseFlags lexicalParseFlags, IToken parentToken, ITokenLexicalParseData lexicalParseData)
        {
            return new Token(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
        }

        protected IToken CreateInvalidToken(int startOffset, int length, ILexicalState lexicalState)
        {
            var state = lexicalState as DynamicLexicalState;
            return new Token(startOffset, length, LexicalParseFlags.None, null, null)
            {
                Key = "InvalidToken",
                LexicalState = lexicalState,
                HighlightingStyle = HighlightingStyles["InvalidTokenStyle"] ?? (state != null ? state.DefaultGroup.HighlightingStyle : null)
            };
        }

        /// <summary>
        /// Lexes again from the start of the range's first line, putting the tokens into the target
        /// as they are made (so the language can look back at them), and stops past the range at a
        /// line start where the old tokens carry on from the same state.
        /// </summary>
        public override TextRange PerformLexicalParse(Document document, TextRange parseTextRange, ILexicalParseTarget parseTarget)
        {
            var root = DefaultLexicalState as DynamicLexicalState;
            if (root == null)
                return base.PerformLexicalParse(document, parseTextRange, parseTarget);
            var tokens = (TokenCollection)parseTarget;
            List<IToken> list = tokens.List;
            string text = document.Text;

            int lineStart = document.Lines[document.OffsetToPosition(parseTextRange.FirstOffset).Line].StartOffset;
            int idx = list.Count == 0 ? 0 : tokens.IndexOf(lineStart);
            while (idx > 0 && (idx >= list.Count || list[idx].StartOffset > lineStart || !(list[idx] is Token) || ((Token)list[idx]).StateBefore == null))
                idx--;
            LexFrame frame = new LexFrame(root, null, null);
            if (idx > 0 && idx < list.Count)
                frame = (LexFrame)((Token)list[idx]).StateBefore;
            else
                idx = 0;
            int pos = idx < list.Count ? Math.Min(list[idx].StartOffset, lineStart) : 0;
            if (idx == 0)
                pos = 0;
            int from = pos;
            List<IToken> old = list.GetRange(idx, list.Count - idx);
            list.RemoveRange(idx, list.Count - idx);
            int oldIdx = 0, defaultStart = -1;
            bool done = false;
            try
            {
                while (pos < text.Length)
                {
                    if (pos > 0 && pos >= parseTextRange.LastOffset && defaultStart < 0 && text[pos - 1] == '\n')
                    {
                        while (oldIdx < old.Count && old[oldIdx].StartOffset < pos)
                            oldIdx++;
                        if (oldIdx < old.Count && old[oldIdx].StartOffset == pos && old[oldIdx] is Token
                            && LexFrame.Same(frame, ((Token)old[oldIdx]).StateBefore as LexFrame))
                        {
                            list.AddRange(old.Skip(oldIdx));
                            done = true;
                            return new TextRange(from, pos);
                        }
                    }
                    LexicalPatternGroup group;
                    int kind;
                    int len = Match(text, pos, frame, out group, out kind);
                    if (len == 0)
                    {
                        if (defaultStart < 0)
                            defaultStart = pos;
                        pos++;
                        if (text[pos - 1] == '\n')
                        {
                            Add(list, CreateToken(defaultStart, pos - defaultStart, LexicalParseFlags.None, null, frame.State.DefaultGroup), frame);
                            defaultStart = -1;
                        }
                        continue;
                    }
                    if (defaultStart >= 0)
                    {
                        Add(list, CreateToken(defaultStart, pos - defaultStart, LexicalParseFlags.None, null, frame.State.DefaultGroup), frame);
                        defaultStart = -1;
                    }
                    LexFrame before = frame;
                    LexicalParseFlags flags = LexicalParseFlags.None;
                    if (kind == 1)
                    {
                        flags = LexicalParseFlags.LexicalStateEnd;
                        frame = frame.Parent;
                    }
                    else if (kind == 2)
                    {
                        flags = LexicalParseFlags.LexicalStateStart;
                        frame = new LexFrame((DynamicLexicalState)group.LexicalState, (DynamicLexicalScope)group.LexicalScope, frame);
                    }
                    Add(list, CreateToken(pos, len, flags, null, group), before);
                    pos += len;
                }
                if (defaultStart >= 0)
                    Add(list, CreateToken(defaultStart, pos - defaultStart, LexicalParseFlags.None, null, frame.State.DefaultGroup), frame);
                done = true;
            }
            finally
            {
                if (!done)
                {
                    // The language threw: the rest of the text becomes one default token, so the
                    // tokens still cover the text.
                    int last = list.Count > 0 ? list[list.Count - 1].EndOffset : 0;
                    if (last < text.Length)
                        list.Add(new Token(last, text.Length - last, LexicalParseFlags.None, null, root.DefaultGroup));
                }
                if (!done || list.Count == 0 || !list[list.Count - 1].IsDocumentEnd)
                    list.Add(new Token(text.Length, 0, LexicalParseFlags.None, null, root.DefaultGroup) { Key = "DocumentEndToken", IsDocumentEnd = true, StateBefore = frame });
            }
            return new TextRange(from, text.Length);
        }

        private static void Add(List<IToken> list, IToken token, LexFrame before)
        {
            var t = token as Token;
            if (t != null)
                t.StateBefore = before;
            list.Add(token);
        }

        /// <summary>The longest match at pos: kind 1 ends the state, 2 starts a child state, 0 is a token of the state.</summary>
        private static int Match(string text, int pos, LexFrame frame, out LexicalPatternGroup group, out int kind)
        {
            int best = 0;
            group = null;
            kind = 0;
            if (frame.Scope != null && frame.Scope.EndLexicalPatternGroup != null)
                Consider(frame.Scope.EndLexicalPatternGroup, 1, text, pos, ref best, ref group, ref kind);
            foreach (DynamicLexicalState child in frame.State.ChildLexicalStates)
            {
                foreach (DynamicLexicalScope scope in child.LexicalScopes)
                    Consider(scope.StartLexicalPatternGroup, 2, text, pos, ref best, ref group, ref kind);
            }
            foreach (LexicalPatternGroup g in frame.State.LexicalPatternGroups)
                Consider(g, 0, text, pos, ref best, ref group, ref kind);
            return best;
        }

        private static void Consider(LexicalPatternGroup g, int k, string text, int pos, ref int best, ref LexicalPatternGroup group, ref int kind)
        {
            int len = g.Match(text, pos);
            if (len > best)
            {
                best = len;
                group = g;
                kind = k;
            }
        }

        #region Loading

        /// <summary>Reads a language definition file in the format described at the top of this file.</summary>
        public static DynamicSyntaxLanguage LoadFromXml(string path, int encryptionKey)
        {
            // The encryptionKey argument is ignored in this stub and the file is always read as
            // plain XML, whereas the library uses that key to read an encrypted language
            // definition file.
            var xml = new XmlDocument();
            xml.Load(path);
            XmlElement rootEl = xml.DocumentElement;
            DynamicSyntaxLanguage language = CreateLanguage(rootEl.GetAttribute("Type"));
            language.Key = rootEl.GetAttribute("Key");

            foreach (XmlElement el in rootEl.SelectNodes("Style"))
            {
                var style = new HighlightingStyle(el.GetAttribute("Key"), el.GetAttribute("Name"), ParseColor(el.GetAttribute("ForeColor")), ParseColor(el.GetAttribute("BackColor")))
                {
                    Bold = IsTrue(el, "Bold"),
                    Italic = IsTrue(el, "Italic"),
                    Underline = IsTrue(el, "Underline")
                };
                language.HighlightingStyles.Add(style);
            }
            var states = new Dictionary<string, DynamicLexicalState>();
            foreach (XmlElement el in rootEl.SelectNodes("State"))
            {
                var state = new DynamicLexicalState(el.GetAttribute("Key"), language);
                states[state.Key] = state;
                language.LexicalStates.Add(state);
                state.DefaultGroup = new LexicalPatternGroup(LexicalPatternType.Explicit, Attr(el, "TokenKey", "DefaultToken"), StyleOf(language, el))
                {
                    TokenID = IntAttr(el, "TokenID"),
                    LexicalState = state
                };
                foreach (XmlElement g in el.SelectNodes("Group"))
                    state.LexicalPatternGroups.Add(ReadGroup(language, g, state, null));
                foreach (XmlElement s in el.SelectNodes("Scope"))
                {
                    var scope = new DynamicLexicalScope { LexicalState = state };
                    var start = s.SelectSingleNode("Start") as XmlElement;
                    var end = s.SelectSingleNode("End") as XmlElement;
                    if (start != null)
                        scope.StartLexicalPatternGroup = ReadGroup(language, start, state, scope);
                    if (end != null)
                        scope.EndLexicalPatternGroup = ReadGroup(language, end, state, scope);
                    state.LexicalScopes.Add(scope);
                }
            }
            foreach (XmlElement el in rootEl.SelectNodes("State"))
            {
                foreach (XmlElement c in el.SelectNodes("ChildState"))
                    states[el.GetAttribute("Key")].ChildLexicalStates.Add(states[c.GetAttribute("Key")]);
            }
            DynamicLexicalState defaultState;
            language.DefaultLexicalState = states.TryGetValue(rootEl.GetAttribute("DefaultState"), out defaultState)
                ? defaultState : (ILexicalState)language.LexicalStates.FirstOrDefault();
            foreach (XmlElement el in rootEl.SelectNodes("Trigger"))
            {
                var trigger = new Trigger(el.GetAttribute("Key"), el.GetAttribute("Text"));
                trigger.ValidLexicalStates.AddRange(el.GetAttribute("States").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                language.Triggers.Add(trigger);
            }
            language.RaiseChanged();
            return language;
        }

        private static DynamicSyntaxLanguage CreateLanguage(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                return new DynamicOutliningSyntaxLanguage();
            Type type = Type.GetType(typeName);
            string fullName = typeName.Split(',')[0].Trim();
            if (type == null)
            {
                type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
            }
            if (type == null)
                throw new TypeLoadException(typeName);
            return (DynamicSyntaxLanguage)Activator.CreateInstance(type);
        }

        private static LexicalPatternGroup ReadGroup(SyntaxLanguage language, XmlElement el, DynamicLexicalState state, DynamicLexicalScope scope)
        {
            var type = el.GetAttribute("Type").StartsWith("Regex", StringComparison.OrdinalIgnoreCase) ? LexicalPatternType.RegularExpression : LexicalPatternType.Explicit;
            var group = new LexicalPatternGroup(type, el.GetAttribute("Key"), StyleOf(language, el))
            {
                TokenID = IntAttr(el, "ID"),
                IsWhitespace = IsTrue(el, "Whitespace"),
                IsContentDivider = IsTrue(el, "ContentDivider"),
                CaseSensitive = IsTrue(el, "CaseSensitive"),
                LookAhead = el.HasAttribute("LookAhead") && el.GetAttribute("LookAhead").Length > 0 ? el.GetAttribute("LookAhead") : null,
                LexicalState = state,
                LexicalScope = scope
            };
            foreach (string w in el.GetAttribute("Words").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                group.Add(new LexicalPattern(w));
            foreach (XmlElement p in el.SelectNodes("Pattern"))
                group.Add(new LexicalPattern(p.InnerText));
            return group;
        }

        private static HighlightingStyle StyleOf(SyntaxLanguage language, XmlElement el)
        {
            return language.HighlightingStyles[el.GetAttribute("Style")];
        }

        private static string Attr(XmlElement el, string name, string defaultValue)
        {
            return el.HasAttribute(name) ? el.GetAttribute(name) : defaultValue;
        }

        private static int IntAttr(XmlElement el, string name)
        {
            int v;
            return int.TryParse(el.GetAttribute(name), out v) ? v : 0;
        }

        private static bool IsTrue(XmlElement el, string name)
        {
            return string.Equals(el.GetAttribute(name), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static Color ParseColor(string value)
        {
            return string.IsNullOrEmpty(value) ? Color.Empty : ColorTranslator.FromHtml(value);
        }

        #endregion
    }

    /// <summary>A dynamic language whose outlining comes from GetTokenOutliningAction.</summary>
    public class DynamicOutliningSyntaxLanguage : DynamicSyntaxLanguage
    {
        public DynamicOutliningSyntaxLanguage()
        {
        }

        public DynamicOutliningSyntaxLanguage(string key, bool secure) : base(key, secure)
        {
        }
    }
}
