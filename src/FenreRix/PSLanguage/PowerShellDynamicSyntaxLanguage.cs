/*
 * Adds PowerShell-aware lexing, coloring, outlining and .NET member-type lookup to a SyntaxEditor
 * dynamic language by overriding its token-creation, outlining and parse hooks.
 * PerformLexicalParse stores the document, refreshes the declared-function table before and after
 * the base lexer runs, and afterwards refills the list of script variable names. While lexing, the
 * base calls CreateToken for each match. That method reclassifies the token by scanning back for
 * the cmdlet that owns it, checking parameters against PSCommandISense command data, and resolving
 * member chains through reflection with caches keyed by path or property. UpdateTokens later
 * re-lexes ranges whose coloring depends on PSCommandISense aliases, variables or functions,
 * driven by flags kept in UpdateInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.SyntaxEditor.Addons.Dynamic;
using ActiproSoftware.ComponentModel;
using ActiproSoftware.SyntaxEditor;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Management.Automation;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using FenreRix.Engine.Shared;

namespace FenreRix.PSLanguage
{
    #region Language

    /// <summary>
    /// Pattern matching comes from the dynamic base class; the overrides below only adjust how
    /// matched text becomes tokens, how blocks fold and what collapsed blocks show.
    /// </summary>
    public class PowerShellDynamicSyntaxLanguage : DynamicOutliningSyntaxLanguage
    {
        /// <summary>
        /// Looked up in the directory of the executing assembly, not the current working directory.
        /// </summary>
        const string c_strSyntaxFileName = "PowerShellSyntax.xml";

        /// <summary>
        /// Token IDs passed to GoToNextMatchingToken and GoToPreviousMatchingToken to find a
        /// partner bracket or comment-block end; they must agree with the IDs the loaded language
        /// definition gives these tokens.
        /// </summary>
        const int c_OpenParenthesisTokenID = 1;
        const int c_CloseParenthesisTokenID = 2;
        const int c_OpenCurlyBraceTokenID = 3;
        const int c_CloseCurlyBraceTokenID = 4;
        const int c_CommentBlockStartTokenID = 16;
        const int c_CommentBlockEndTokenID = 17;

        /// <summary>
        /// When the definition file is absent the document is left with whatever language it
        /// already had, and no error is raised.
        /// </summary>
        public static void InitDocWithSyntax(Document doc)
        {
            string strSyntaxFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), c_strSyntaxFileName);
            if (File.Exists(strSyntaxFilePath))
            {
                doc.LoadLanguageFromXml(strSyntaxFilePath, 0);
            }
        }

        /// <summary>
        /// Caches each PSPropertyInfo's value after its first read, so expanding the same property
        /// again during lexing does not read it again; ClearExpandPropertyCache empties it.
        /// </summary>
        private Dictionary<PSPropertyInfo, object> _propertyInfo2Value = new Dictionary<PSPropertyInfo, object>();
        /// <summary>
        /// Maps a token key to the first pattern group with that key in the default lexical state;
        /// it stays null until OnChanged runs, and every string-key CreateToken overload and the
        /// CmdletParamToken lookups depend on it.
        /// </summary>
        Dictionary<string, LexicalPatternGroup> _lexicalPatterns;

        //this collection stores local variables (including global variables imported to the context)
        Dictionary<string, object> _variablesList;

        /// <summary>
        /// Script-declared functions, keyed case-insensitively by name with any "scope:" prefix
        /// removed; UpdateFunctionList replaces the whole table on each parse.
        /// </summary>
        Dictionary<string, FunctionDeclarationData> _declaredFunctionsList;
        /// <summary>
        /// Tokens lexed as calls to script-declared functions, grouped by name, so the calls can be
        /// re-lexed once their declaration disappears.
        /// </summary>
        Dictionary<string, List<IToken>> _functionsCallsList;



        /// <summary>
        /// The cmdlet whose arguments are currently being lexed, or null;
        /// CreateWithProcessPreviousCommandletToken scans back for an owning cmdlet only while this
        /// is non-null.
        /// </summary>
        IToken _currentCmdletToken;
        /// <summary>
        /// Parameter texts typed after the current cmdlet; reset when a new CmdletToken is created
        /// and appended when a parameter token is accepted.
        /// </summary>
        StringCollection _currentTypedCmdletParams = new StringCollection();

        /// <summary>
        /// Set at the start of every PerformLexicalParse; CreateToken falls back to plain base
        /// behavior while it is null.
        /// </summary>
        Document documentReference;
        /// <summary>
        /// Maps the key built by GetMethodKey to the resolved .NET type, including null results, so
        /// failed lookups are not repeated; ClearNetMethodPathCache empties it.
        /// </summary>
        Dictionary<string, Type> netMethodPath2TypeCache = new Dictionary<string, Type>();
        /// <summary>
        /// Tracks which PSCommandISense collections changed since coloring was last refreshed; it
        /// is filled by the PropertyChanged handler and cleared at the end of UpdateTokens.
        /// </summary>
        UpdateInfo _modifiedCollections = new UpdateInfo();

        /// <summary>
        /// Both constructors do the same setup: they hook Changed so the pattern map is rebuilt,
        /// create the case-insensitive tables, and subscribe to the static
        /// PSCommandISense.PropertyChanged event.
        /// </summary>
        public PowerShellDynamicSyntaxLanguage()
        {
            this.Changed += new SyntaxLanguageEventHandler(PowerShellDynamicSyntaxLanguage_Changed);
            _variablesList = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            _declaredFunctionsList = new Dictionary<string, FunctionDeclarationData>(StringComparer.InvariantCultureIgnoreCase);
            _functionsCallsList = new Dictionary<string, List<IToken>>(StringComparer.InvariantCultureIgnoreCase);
            PSCommandISense.PropertyChanged += new PropertyChangedEventHandler(PSCommandISense_PropertyChanged);
        }

        /// <summary>
        /// Rebuilds the key-to-pattern-group map from the default lexical state; it runs on every
        /// Changed event and must have run before any string-key token creation.
        /// </summary>
        public void OnChanged()
        {
            LexicalPatternGroupCollection patternCollection = ((DynamicLexicalState)this.DefaultLexicalState).LexicalPatternGroups;
            _lexicalPatterns = new Dictionary<string, LexicalPatternGroup>();
            foreach (LexicalPatternGroup patternGroup in patternCollection)
            {
                // When several groups share a key, only the first one in collection order is kept.
                if (!_lexicalPatterns.ContainsKey(patternGroup.TokenKey))
                {
                    _lexicalPatterns.Add(patternGroup.TokenKey, patternGroup);
                }
            }
        }

        void PowerShellDynamicSyntaxLanguage_Changed(object sender, SyntaxLanguageEventArgs e)
        {
            OnChanged();
        }

        /// <summary>
        /// Returns the pattern texts of the "SwitchOptions" group, read fresh from the default
        /// lexical state on each call.
        /// </summary>
        public List<string> SwitchOptionNames
        {
            get
            {
                var res = new List<string>();
                var patternCollection = ((DynamicLexicalState)this.DefaultLexicalState).LexicalPatternGroups;
                var switchOptions = patternCollection["SwitchOptions"];
                foreach (LexicalPattern pattern in switchOptions)
                    res.Add(pattern.Pattern);
                return res;
            }
        }

        public PowerShellDynamicSyntaxLanguage(string key, bool secure)
            : base(key, secure)
        {
            this.Changed += new SyntaxLanguageEventHandler(PowerShellDynamicSyntaxLanguage_Changed);
            _variablesList = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            _declaredFunctionsList = new Dictionary<string, FunctionDeclarationData>(StringComparer.InvariantCultureIgnoreCase);
            _functionsCallsList = new Dictionary<string, List<IToken>>(StringComparer.InvariantCultureIgnoreCase);
            PSCommandISense.PropertyChanged += new PropertyChangedEventHandler(PSCommandISense_PropertyChanged);
        }

        /// <summary>
        /// Decides whether the token at the stream's current position opens or closes a fold, and
        /// of which kind. Brace and comment-block pairs fold only when their partner is found on a
        /// different line. Here-strings and regions fold unconditionally. Consecutive single-line
        /// comments are grouped into one fold by looking at the neighboring lines.
        /// </summary>
        public override void GetTokenOutliningAction(TokenStream tokenStream, ref string outliningKey, ref OutliningNodeAction tokenAction)
        {
            IToken token = tokenStream.Peek();
            // A separate stream positioned at the token, so matching and line jumps do not move
            // the stream the outliner is walking.
            TextStream tokenStreamFiltered = documentReference.GetTextStream(token.StartOffset);
            switch (token.Key)
            {
                case "OpenCurlyBraceToken":
                    // An open brace carrying the LanguageStart flag, or one with no matching close
                    // brace, never starts a fold.
                    if (!token.HasFlag(LexicalParseFlags.LanguageStart) && tokenStreamFiltered.GoToNextMatchingToken(token, c_CloseCurlyBraceTokenID))
                    {
                        DocumentPosition tokenPosition = tokenStream.Document.OffsetToPosition(tokenStreamFiltered.Token.StartOffset);
                        DocumentPosition tokenPositionStart = tokenStream.Document.OffsetToPosition(token.StartOffset);
                        // For example, "{ $x }" written on one line gives both braces the same
                        // line, so no fold is created.
                        if (tokenPosition.Line == tokenPositionStart.Line)
                        {
                            tokenAction = OutliningNodeAction.None; //do not register tokens that begin looking like a block, but end on the same line
                        }
                        else
                        {
                            outliningKey = "CurlyBraceBlock";
                            tokenAction = OutliningNodeAction.Start;
                        }
                    }
                    else
                    {
                        outliningKey = "CurlyBraceBlock";
                        tokenAction = OutliningNodeAction.None;
                    }
                    break;
                case "CloseCurlyBraceToken":
                    if (tokenStreamFiltered.GoToPreviousMatchingToken(token, c_OpenCurlyBraceTokenID))
                    {
                        DocumentPosition tokenPosition = tokenStream.Document.OffsetToPosition(tokenStreamFiltered.Token.StartOffset);
                        DocumentPosition tokenPositionStart = tokenStream.Document.OffsetToPosition(token.StartOffset);
                        if (tokenPosition.Line == tokenPositionStart.Line)
                        {
                            tokenAction = OutliningNodeAction.None; //do not register tokens that begin looking like a block, but end on the same line
                        }
                        else
                        {
                            outliningKey = "CurlyBraceBlock";
                            tokenAction = OutliningNodeAction.End;
                        }
                    }
                    else
                    {
                        outliningKey = "CurlyBraceBlock";
                        tokenAction = OutliningNodeAction.None;
                    }
                    break;
                // Here-string and region markers are paired by the outliner through their shared
                // key, without checking for a partner here.
                case "HereStringStartToken":
                    outliningKey = "HereStringBlock";
                    tokenAction = OutliningNodeAction.Start;
                    break;
                case "OpenRegionTag":
                    outliningKey = "RegionBlock";
                    tokenAction = OutliningNodeAction.Start;
                    break;
                case "HereStringEndToken":
                    outliningKey = "HereStringBlock";
                    tokenAction = OutliningNodeAction.End;
                    break;
                case "EndRegionTagEndToken":
                    outliningKey = "RegionBlock";
                    tokenAction = OutliningNodeAction.End;
                    break;
                // A run of comment lines folds as one block. This start opens it only if the
                // previous line does not end in a comment and the next line also starts with one.
                // For example, three consecutive "#" lines give a fold from the first to the
                // third, while a lone comment line gives none.
                case "CommentStartToken":
                    // If the stream lands on a CommentEndToken, this comment continues a run that
                    // an earlier line already opened, so nothing is done.
                    tokenStreamFiltered.GoToPreviousDocumentLineEnd();
                    if (tokenStreamFiltered.Token.Key == "CommentEndToken")
                    {
                        break;
                    }
                    else
                    {
                        // If the jump back left the stream somewhere else, there was a previous
                        // line, so one forward jump returns to this line before the second one
                        // reaches the next line.
                        if (tokenStreamFiltered.Token != token)
                            tokenStreamFiltered.GoToNextDocumentLineStart();
                        tokenStreamFiltered.GoToNextDocumentLineStart();
                        if (tokenStreamFiltered.Token.Key == "CommentStartToken")
                        {
                            outliningKey = "MultiLineComment";
                            tokenAction = OutliningNodeAction.Start;
                            break;
                        }
                    }
                    break;
                case "CommentEndToken":
                    // This is the mirror of the start case: the end closes the run only if the
                    // next line does not start another comment and the previous line ended in a
                    // comment.
                    tokenStreamFiltered.GoToNextDocumentLineStart();
                    if (tokenStreamFiltered.Token.Key == "CommentStartToken")
                    {
                        break;
                    }
                    else
                    {
                        if (tokenStreamFiltered.Token != token)
                            tokenStreamFiltered.GoToPreviousDocumentLineEnd();
                        tokenStreamFiltered.GoToPreviousDocumentLineEnd();
                        // On the first line of the document there is no previous line, so the
                        // comment stays unfolded.
                        if (tokenStreamFiltered.Token == null)
                            break;
                        if (tokenStreamFiltered.Token.Key == "CommentEndToken")
                        {
                            outliningKey = "MultiLineComment";
                            tokenAction = OutliningNodeAction.End;
                            break;
                        }
                    }
                    break;
                // Block comments use the same same-line rule as braces, matched through the
                // block-end token ID.
                case "CommentBlockStartToken":
                    if (tokenStreamFiltered.GoToNextMatchingToken(token, c_CommentBlockEndTokenID))
                    {
                        DocumentPosition tokenPosition = tokenStream.Document.OffsetToPosition(tokenStreamFiltered.Token.StartOffset);
                        DocumentPosition tokenPositionStart = tokenStream.Document.OffsetToPosition(token.StartOffset);
                        if (tokenPosition.Line == tokenPositionStart.Line)
                        {
                            tokenAction = OutliningNodeAction.None; //do not register tokens that begin looking like a block, but end on the same line
                        }
                        else
                        {
                            outliningKey = "CommentBlock";
                            tokenAction = OutliningNodeAction.Start;
                        }
                    }
                    else
                    {
                        outliningKey = "CommentBlock";
                        tokenAction = OutliningNodeAction.None;
                    }
                    break;
                case "CommentBlockEndToken":
                    if (tokenStreamFiltered.GoToPreviousMatchingToken(token, c_CommentBlockStartTokenID))
                    {
                        DocumentPosition tokenPosition = tokenStream.Document.OffsetToPosition(tokenStreamFiltered.Token.StartOffset);
                        DocumentPosition tokenPositionStart = tokenStream.Document.OffsetToPosition(token.StartOffset);
                        if (tokenPosition.Line == tokenPositionStart.Line)
                        {
                            tokenAction = OutliningNodeAction.None;
                        }
                        else
                        {
                            outliningKey = "CommentBlock";
                            tokenAction = OutliningNodeAction.End;
                        }
                    }
                    else
                    {
                        outliningKey = "CommentBlock";
                        tokenAction = OutliningNodeAction.None;
                    }
                    break;
                case "FunctionDeclarationToken":
                    break;
                default:
                    // Any other token that starts a lexical-state scope opens a fold under the
                    // brace key.
                    if (token.HasFlag(LexicalParseFlags.LexicalStateScopeStart))
                    {
                        tokenAction = OutliningNodeAction.Start;
                        outliningKey = "CurlyBraceBlock";
                    }
                    break;
            }
        }

        /// <summary>
        /// Adding '$', '-' and '{' makes text such as "$var", "Get-Item" or "${x}" count as a
        /// single word for word-based navigation and selection.
        /// </summary>
        public override IWordBreakFinder WordBreakFinder
        {
            get
            {
                var res = (base.WordBreakFinder as DefaultWordBreakFinder);
                res.WordContainsAdditionalCharacters.Add('$');
                res.WordContainsAdditionalCharacters.Add('-');
                res.WordContainsAdditionalCharacters.Add('{');
                return res;
            }
        }

        /// <summary>
        /// Splits only on Environment.NewLine; text without that sequence is returned whole.
        /// </summary>
        static string StringBeforeNewLine(string strText)
        {
            int index = strText.IndexOf(Environment.NewLine);
            if (index >= 0)
            {
                return strText.Substring(0, index);
            }
            return strText;
        }

        /// <summary>
        /// Sets the text a collapsed fold shows to a single line taken from its content; keys not
        /// handled here, such as CurlyBraceBlock, keep the default collapsed text.
        /// </summary>
        public override void SetOutliningNodeCollapsedText(OutliningNode node)
        {
            string textInCommentBlock;
            if (node.ParseData.Key == "CommentBlock")
            {
                // For example, "<#\r\n Summary line\r\n#>" loses "<", "#" and the leading space
                // and line break, leaving "Summary line" as the first line.
                string strTrimStartCommentBlock = node.Text.TrimStart('<');
                string strTrimStartComment = strTrimStartCommentBlock.TrimStart('#');
                textInCommentBlock = strTrimStartComment.TrimStart(' ', '\r', '\n');
                node.CollapsedText = StringBeforeNewLine(textInCommentBlock);
            }
            else if (node.ParseData.Key == "MultiLineComment")
            {
                node.CollapsedText = StringBeforeNewLine(node.Text);
            }
            else if (node.ParseData.Key == "RegionBlock")
            {
                // For example, "#region Helpers" collapses to "Helpers".
                node.CollapsedText = StringBeforeNewLine(node.Text).Remove(0, "#region".Length).Trim();
            }
            else if (node.ParseData.Key == "HereStringBlock")
            {
                // Skips the opening line of the here-string and shows its first content line; for
                // "@\"\r\nhello\r\nworld" the result is "hello".
                node.CollapsedText = node.Text.Substring(node.Text.IndexOf(Environment.NewLine) + Environment.NewLine.Length);
                node.CollapsedText = StringBeforeNewLine(node.CollapsedText);
            }

        }

        public override bool IntelliPromptCodeSnippetsSupported
        {
            get { return true; }
        }

        public override bool IntelliPromptMemberListSupported
        {
            get { return true; }
        }

        public override bool IntelliPromptParameterInfoSupported
        {
            get { return true; }
        }

        /// <summary>
        /// Called by the base lexer for each pattern match. The method reclassifies the match from
        /// the surrounding tokens, the owning cmdlet and PSCommandISense data, and it may rebuild
        /// the token under another key, give it a parent, or mark it invalid. Overloads that take a
        /// LexicalParseData re-enter this method, while the string-key overloads go straight to the
        /// base, so a key swapped that way is not re-dispatched.
        /// </summary>
        public override IToken CreateToken(int startOffset, int length, LexicalParseFlags lexicalParseFlags, IToken parentToken, ITokenLexicalParseData lexicalParseData)
        {
            IToken createdToken = null;
            // Reclassification needs the document text, so it is skipped until PerformLexicalParse
            // has stored the document.
            if (documentReference != null)
            {
                switch (lexicalParseData.TokenKey)
                {
                    // After a closing brace, the cmdlet context is recomputed from the text before
                    // it, so arguments that follow belong to the command enclosing the block.
                    case "CloseCurlyBraceToken":
                        _currentCmdletToken = GetPreviousCmdletToken(startOffset);
                        break;
                    // A switch option is first tried as a parameter of the owning cmdlet. The
                    // nested call re-enters this method as CmdletParamToken and returns an invalid
                    // token when no cmdlet or parameter matches, and in that case the default
                    // switch token is created instead.
                    case "SwitchOptions":
                        createdToken = CreateToken(startOffset, length, lexicalParseFlags, parentToken, new LexicalParseData(_lexicalPatterns["CmdletParamToken"]));
                        if (createdToken.Key == "CmdletParamToken")
                        {
                            return createdToken;
                        }
                        break;
                    // A member access after a variable, an automatic variable or an existing
                    // member chain becomes a child of the preceding token, so GetNetType can walk
                    // the chain. It is kept only if its type resolves; any other case gives an
                    // invalid token.
                    case "NetClassStaticMethodExpandProperty":
                    case "NetClassStaticMethodExpandMethod":
                        TextStream filteredTokens = documentReference.GetTextStream(startOffset - 1);
                        IToken prevToken = filteredTokens.ReadTokenReverse();
                        IToken createdParentToken = null;
                        if (prevToken != null)
                        {
                            // For a call such as "M(...)", the parenthesized group is skipped and
                            // the token before it becomes the candidate parent.
                            if (prevToken.Key == "CloseParenthesisToken")
                                if (filteredTokens.GoToPreviousMatchingToken(prevToken, c_OpenParenthesisTokenID))
                                    prevToken = filteredTokens.PeekTokenReverse();
                            if (prevToken != null)
                            {
                                if (prevToken.ParentToken != null || prevToken.Key == "VariableToken" || prevToken.Key == "PSAutoVars")
                                {
                                    createdParentToken = base.CreateToken(startOffset, length, lexicalParseFlags, prevToken, lexicalParseData);
                                    if (!IsNetTypeNull(createdParentToken))
                                    {
                                        return createdParentToken;
                                    }
                                }
                            }
                        }
                        return base.CreateInvalidToken(startOffset, length, lexicalParseData.LexicalState);
                    // A bracketed type name stays a type only if PSCommandISense has it loaded,
                    // directly or with a "system." prefix; otherwise it is lexed as plain dotted
                    // text.
                    case "NetClassStatic":
                        string typeText = documentReference.GetSubstring(startOffset, length, LineTerminator.CarriageReturnNewline).ToLower();
                        if (CheckNetTypeExists(typeText))
                        {
                            break;
                        }
                        return CreateToken(startOffset, length, lexicalParseFlags, parentToken, "Dotted");
                    // Command-like words are classified against the owning cmdlet and known
                    // commands; when the result is a cmdlet, a new command context starts with an
                    // empty parameter list.
                    case "AliasToken":
                    case "DefaultToken":
                    case "Dotted":
                    case "CmdletToken":
                    case "FilePathToken":
                    case "CmdletTokenStart":
                        string strTokenText = documentReference.GetSubstring(startOffset, length, LineTerminator.CarriageReturnNewline).ToLower();
                        createdToken = CreateWithProcessPreviousCommandletToken(strTokenText, startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
                        if (createdToken.Key == "CmdletToken")
                        {
                            _currentCmdletToken = createdToken;
                            _currentTypedCmdletParams = new StringCollection();
                        }
                        return createdToken;
                    // "foreach" directly after a pipeline is lexed as a CmdletToken instead of a
                    // keyword; every other reserved word keeps its key.
                    case "ReservedWordToken":
                        string reservedWord = documentReference.GetSubstring(startOffset, length, LineTerminator.CarriageReturnNewline).ToLower();
                        if (IsReservedWord(reservedWord, startOffset))
                        {
                            return base.CreateToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
                        }
                        else
                        {
                            return CreateToken(startOffset, length, lexicalParseFlags, parentToken, "CmdletToken");
                        }
                    // Operators that look like parameters are first tried as a parameter of the
                    // owning cmdlet; if that fails they are processed as operators. "%" after a
                    // pipeline becomes a CmdletToken instead.
                    case "OperatorToken":
                        string operatorText = documentReference.GetSubstring(startOffset, length, LineTerminator.CarriageReturnNewline).ToLower();
                        if (IsOperator(operatorText, startOffset))
                        {
                            createdToken = CreateToken(startOffset, length, lexicalParseFlags, parentToken, new LexicalParseData(_lexicalPatterns["CmdletParamToken"]));
                            if (createdToken.Key == "CmdletParamToken")
                            {
                                return createdToken;
                            }
                            else
                            {
                                return CreateWithProcessPreviousCommandletToken(operatorText, startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
                            }
                        }
                        else
                        {
                            return CreateToken(startOffset, length, lexicalParseFlags, parentToken, "CmdletToken");
                        }
                    case "NetClassStaticMethod":
                        TextStream tokenStream = documentReference.GetTextStream(startOffset - 1);
                        // Steps back three tokens from the ':' before the method name (the method
                        // token is not made yet) to reach the owning type.
                        // This covers "[Type]::Member", and "[Type[]]::Member" via the extra
                        // square-brace check. The method becomes a child of the type token, so
                        // GetNetType can walk the chain.
                        tokenStream.GoToPreviousToken(3);
                        Type type = null;
                        IToken netClassToken = null;
                        if (tokenStream.Token.Key == "NetClassStatic"
                            ||
                            (tokenStream.Token.Key == "CloseSquareBraceToken" 
                            && tokenStream.ReadTokenReverse().Key == "OpenSquareBraceToken" 
                            && tokenStream.ReadTokenReverse().Key == "NetClassStatic"))
                        {
                            netClassToken = base.CreateToken(startOffset, length, lexicalParseFlags, tokenStream.Token, lexicalParseData);
                            type = GetNetType(netClassToken);
                            if (type!=null)
                            {
                                return netClassToken;
                            }
                            else
                            {
                                return base.CreateInvalidToken(startOffset, length, lexicalParseData.LexicalState);
                            }
                        }
                        return base.CreateInvalidToken(startOffset, length, lexicalParseData.LexicalState);
                    // Only parameters accepted for the owning cmdlet are recorded in the
                    // typed-parameter list.
                    case "CmdletParamToken":
                        string paramString = documentReference.GetSubstring(startOffset, length, LineTerminator.CarriageReturnNewline).ToLower();
                        createdToken = CreateWithProcessPreviousCommandletToken(paramString, startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
                        if (createdToken.Key == "CmdletParamToken")
                        {
                            _currentTypedCmdletParams.Add(paramString);
                        }
                        return createdToken;
                    // Like a closing brace, a closing parenthesis resets the command context to
                    // the one before it; the incoming flags are also replaced with
                    // LexicalStateStart before the base token is created.
                    case "CloseParenthesisToken":
                        lexicalParseFlags = LexicalParseFlags.LexicalStateStart;
                        _currentCmdletToken = GetPreviousCmdletToken(startOffset);
                        break;
                    // Declarations are recorded in the function table as they are lexed, so later
                    // calls in the same pass can be recognized.
                    case "FunctionDeclarationToken":
                        return CreateFunctionDeclarationToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
                    case "SlashedToken":
                        string strSlashedText = documentReference.GetSubstring(startOffset, length, LineTerminator.CarriageReturnNewline).ToLower();
                        return CreateWithProcessPreviousCommandletToken(strSlashedText, startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
                    default:
                        break;
                }
            }
            // Keys not handled above, and every key while no document is stored, fall through to
            // the base token unchanged.
            return base.CreateToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
        }

        /// <summary>
        /// Records the declaration under its name without any "scope:" prefix, which
        /// GetFunctionDeclarationData strips, so calls by the plain name find it.
        /// </summary>
        IToken CreateFunctionDeclarationToken(int startOffset, int length, LexicalParseFlags lexicalParseFlags, IToken parentToken, ITokenLexicalParseData lexicalParseData)
        {
            IToken funcToken = base.CreateToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
            string funcName = documentReference.GetTokenText(funcToken);

            FunctionDeclarationData funcData = GetFunctionDeclarationData(startOffset, funcToken, ref funcName);
            // A later declaration with the same name, in any letter case, replaces the earlier
            // entry.
            _declaredFunctionsList[funcName] = funcData;
            return funcToken;
        }

        /// <summary>
        /// Collects the text inside the parenthesis group that follows the declaration token and
        /// splits an optional scope prefix off the name, which is returned through funcName. For
        /// example, "global:f ($a, $b)" gives scope "global", name "f" and parameters "$a, $b".
        /// </summary>
        FunctionDeclarationData GetFunctionDeclarationData(int startOffset, IToken funcToken, ref string funcName)
        {
            string paramString = string.Empty;
            TextStream ts = documentReference.GetTextStream(startOffset);
            // Only a parenthesis group that comes right after the declaration is read; a param()
            // block inside the body is not read here, and the parameter string stays empty.
            if (ts.GoToNextNonWhitespaceToken() && ts.Token.Key == "OpenParenthesisToken")
            {
                int startPar = ts.Token.StartOffset;
                if (ts.GoToNextMatchingToken(ts.Token, c_CloseParenthesisTokenID))
                {
                    int endPar = ts.Token.EndOffset;
                    // An empty group "()" yields an empty range, so the parameter string stays
                    // empty.
                    if (endPar > startPar + 1)
                    {
                        TextRange tr = new TextRange(startPar + 1, endPar - 1);
                        paramString = documentReference.GetSubstring(tr).Trim();
                    }
                }
            }

            string scopeName = string.Empty;
            // Splitting into at most two parts means "a:b:c" gives scope "a" and name "b:c".
            if (funcName.Contains(":"))
            {
                string[] splittedName = funcName.Split(new char[] { ':' }, 2);
                scopeName = splittedName[0];
                funcName = splittedName[1];
            }
            return new FunctionDeclarationData(funcToken, scopeName, paramString);
        }

        /// <summary>
        /// parentToken is the matching declaration token. Only a call after the end of that
        /// declaration is lexed as a FunctionToken (with no parent) and recorded for later
        /// re-lexing; a use at or before the declaration gets the default token.
        /// </summary>
        IToken CreateFunctionToken(int startOffset, int length, LexicalParseFlags lexicalParseFlags, IToken parentToken, ITokenLexicalParseData lexicalParseData)
        {
            if (startOffset > parentToken.EndOffset)
            {
                IToken funcToken = CreateToken(startOffset, length, lexicalParseFlags, null, "FunctionToken");
                string funcName = documentReference.GetTokenText(funcToken);
                if (!_functionsCallsList.ContainsKey(funcName))
                    _functionsCallsList[funcName] = new List<IToken>();
                _functionsCallsList[funcName].Add(funcToken);
                return funcToken;
            }
            else
                return base.CreateToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
        }

        /// <summary>
        /// Rebuilds the token under another key from the pattern map; it calls the base directly,
        /// so the new key is not reclassified again.
        /// </summary>
        IToken CreateToken(int startOffset, int length, LexicalParseFlags lexicalParseFlags, IToken parentToken, string tokenKey)
        {
            return CreateToken(startOffset, length, lexicalParseFlags, parentToken, tokenKey, null);
        }

        IToken CreateToken(int startOffset, int length, LexicalParseFlags lexicalParseFlags, IToken parentToken, string tokenKey, string hilightStyleName)
        {          
            // Requires the key to exist in the pattern map, which OnChanged fills.
            LexicalParseData newParseData = new LexicalParseData(_lexicalPatterns[tokenKey]);
            if (!String.IsNullOrEmpty(hilightStyleName))
            {
                // The style name picks a highlighting style from the language's
                // HighlightingStyles, overriding the pattern's own style.
                newParseData.HighlightingStyle = HighlightingStyles[hilightStyleName];
            }
            return base.CreateToken(startOffset, length, lexicalParseFlags, parentToken, newParseData);
        }

        /// <summary>
        /// Classifies a word from the command it belongs to. Inside a cmdlet's arguments most words
        /// become identifiers or strings drawn in the string style, parameters must match the
        /// cmdlet, and after get-help, get-command or gcm the word becomes a cmdlet child. Outside
        /// arguments, declared script functions become function tokens, and known commands become
        /// cmdlets.
        /// </summary>
        IToken CreateWithProcessPreviousCommandletToken(string tokenText, int startOffset, int length, LexicalParseFlags lexicalParseFlags, IToken parentToken, ITokenLexicalParseData lexicalParseData)
        {
            StringCollection tCmdletParams;
            // The backward scan starts one character before the token and runs only while a
            // command context exists; the result replaces the context, so leaving a statement
            // clears it.
            IToken previousCmdletToken = _currentCmdletToken == null ? null : GetPreviousCmdletToken(startOffset-1, out tCmdletParams);
            _currentCmdletToken = previousCmdletToken;
            string previousCmdletTokenText = string.Empty;
            if (previousCmdletToken != null)
            {
                previousCmdletTokenText = documentReference.GetTokenText(previousCmdletToken).ToLower();
            }
            switch (lexicalParseData.TokenKey)
            {
                //aliase also is suitable for this
                case "CmdletToken":
                case "AliasToken":
                    // A PSCommandISense function name is colored with the function style; other
                    // names go on to the checks after the switch.
                    if (PSCommandISense.Functions.ContainsKey(tokenText))
                    {
                        return CreateToken(startOffset, length, lexicalParseFlags, parentToken, "CmdletToken", "FunctionStyle");
                    }
                    break;
                case "CmdletParamToken":
                {
                    if (previousCmdletToken == null)
                        return base.CreateInvalidToken(startOffset, length, lexicalParseData.LexicalState);

                    // The typed text must match one parameter of the owning command exactly, or be
                    // an unambiguous prefix of one, as GetParam decides.
                    if (GetParam(PSCommandISense.GetCommand(previousCmdletTokenText), tokenText) == null)
                        return base.CreateInvalidToken(startOffset, length, lexicalParseData.LexicalState);
                    // Parenting the parameter to its cmdlet lets later lookups reach the command
                    // from the parameter token.
                    parentToken = previousCmdletToken;
                    return base.CreateToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
                }
                // Inside a cmdlet's arguments an operator-like word is treated as an argument
                // value in string style.
                case "OperatorToken":
                    if (previousCmdletToken != null)
                    {
                        return CreateToken(startOffset, length, lexicalParseFlags, parentToken, "IdentifierToken", "StringDefaultStyle");
                    }
                    return base.CreateToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
                // Paths and dotted words are kept under their own key but drawn as strings when
                // they are cmdlet arguments.
                case "Dotted":
                case "SlashedToken":
                case "FilePathToken":
                case "CmdletTokenStart":
                    if (previousCmdletToken != null)
                    {
                        return CreateToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData.TokenKey, "StringDefaultStyle");
                    }
                    else if (_declaredFunctionsList.ContainsKey(tokenText))
                    {
                        return CreateFunctionToken(startOffset, length, lexicalParseFlags, _declaredFunctionsList[tokenText].Token, lexicalParseData);
                    }
                    return base.CreateToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
                default:
                    return base.CreateToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
            }

            // Script-declared functions take precedence over PSCommandISense commands of the same
            // name.
            if (_declaredFunctionsList.ContainsKey(tokenText))
            {
                return CreateFunctionToken(startOffset, length, lexicalParseFlags, _declaredFunctionsList[tokenText].Token, lexicalParseData);
            }

            if (previousCmdletToken != null)
            {
                // For example, in "Get-Help Get-Item" the word "get-item" becomes a CmdletToken
                // parented to "get-help" and drawn as a string.
                if (previousCmdletTokenText == "get-help" || previousCmdletTokenText == "get-command" || previousCmdletTokenText == "gcm")
                {
                    return CreateToken(startOffset, length, lexicalParseFlags, previousCmdletToken, "CmdletToken", "StringDefaultStyle");
                }
                return CreateToken(startOffset, length, lexicalParseFlags, parentToken, "IdentifierToken", "StringDefaultStyle");
            }
            else
            {
                // Outside any command context, a word is a cmdlet only if PSCommandISense knows a
                // command by that text.
                var command = PSCommandISense.GetCommand(tokenText);
                if (command == null)
                {
                    return CreateToken(startOffset, length, lexicalParseFlags, parentToken, "IdentifierToken");
                }
                else
                {
                    return CreateToken(startOffset, length, lexicalParseFlags, parentToken, "CmdletToken");
                }
            }
        }

        /// <summary>
        /// Maps a variable token, or a property chain starting from one, to the live PowerShell
        /// object behind it. Variables are looked up by normalized lower-case name; a property
        /// token recurses to its parent and wraps that property's value. The result is null when
        /// nothing is found or reading fails.
        /// </summary>
        public PSObjectEnumerator GetPSObjectEnumeratorFromToken(Document document, IToken token)
        {
            PSObjectEnumerator pso = null;
            string tokenText = document.GetTokenText(token);
            switch (token.Key)
            {
                case "VariableToken":
                case "PSAutoVars":
                    {
                        string tokenVariable = tokenText.ToLower();

                        //processing legacy {$variable}
                        tokenVariable = GetNormalizedVariableName(tokenVariable);

                        // For example, "${My}" and "$my" both normalize to "my" and find the same
                        // entry.
                        if (PSCommandISense.PSVariables.ContainsKey(tokenVariable))
                        {
                            pso = PSObjectEnumerator.AsPSObjectEnumerator(PSCommandISense.PSVariables[tokenVariable]);
                        }
                        return pso;
                    }
                case "NetClassStaticMethodExpandProperty":
                    // A property read that throws is logged, and the method returns null.
                    if (token.ParentToken != null)
                    {
                        pso = GetPSObjectEnumeratorFromToken(document, token.ParentToken);
                        if (pso != null && pso.Properties.ContainsKey(tokenText))
                        {
                            try
                            {
                                return PSObjectEnumerator.AsPSObjectEnumerator(GetPSValueFromProperty(pso.Properties[tokenText]));
                            }
                            catch (Exception e)
                            {
                                Logger.StaticLogError(e);
                            }
                        }
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Uses the declared type name of a property rather than reading its value, so no property
        /// getter is run just to test for existence.
        /// </summary>
        public bool IsNetTypeNull(IToken tokenNetMethod)
        {
            return GetNetType(tokenNetMethod, false) == null;
        }

        public Type GetNetType(IToken tokenNetMethod)
        {
            return GetNetType(tokenNetMethod, true);
        }

        /// <summary>
        /// Reads a property value at most once; later requests return the stored value until
        /// ClearExpandPropertyCache runs.
        /// </summary>
        private object GetPSValueFromProperty(PSPropertyInfo psi)
        {
            object value = null;
            if (_propertyInfo2Value.ContainsKey(psi))
            {
                value = _propertyInfo2Value[psi];
            }
            else
            {
                value = psi.Value;
                _propertyInfo2Value[psi] = value;
            }
            return value;
        }

        public void ClearExpandPropertyCache()
        {
            _propertyInfo2Value.Clear();
        }

        public void ClearNetMethodPathCache()
        {
            netMethodPath2TypeCache.Clear();
        }

        /// <summary>
        /// Builds the cache key from the token's key and the texts of the token and all its
        /// ancestors, root first, joined with dots; a token with key K, text "B" and parent text
        /// "A" gives "$#$K$#$A.B".
        /// </summary>
        string GetMethodKey(IToken tokenNetMethod)
        {
            List<string> pathList = new List<string>();
            IToken currentToken = tokenNetMethod;
            while (currentToken != null)
            {
                pathList.Insert(0, documentReference.GetTokenText(currentToken));
                currentToken = currentToken.ParentToken;
            }
            return "$#$"+tokenNetMethod.Key+"$#$" + string.Join(".", pathList.ToArray());
        }

        /// <summary>
        /// Resolves the .NET type a member token evaluates to, using its parent chain. Type names
        /// resolve through PSCommandISense loaded types, variables and expanded properties through
        /// their live objects, and other parents through a recursive call. bExamineValue chooses
        /// between a property value's runtime type and its declared type name.
        /// </summary>
        Type GetNetType(IToken tokenNetMethod, bool bExamineValue)
        {
            using (new GlobalTimeLogger("GetNetType"))
            {
                Type result = null;

                string methodKey = GetMethodKey(tokenNetMethod);
                // A cached null is returned as well, so unresolvable chains are not examined
                // again.
                if (netMethodPath2TypeCache.TryGetValue(methodKey, out result))
                {
                    return result;
                }

                // A token with no parent cannot be resolved and is cached as null.
                IToken netMethodParentToken = tokenNetMethod.ParentToken;
                if (netMethodParentToken != null)
                {
                    Type netClassType = null;
                    string textTokenClassStaticMethod = documentReference.GetTokenText(tokenNetMethod);
                    TextStream ts = documentReference.GetTextStream(netMethodParentToken.EndOffset);
                    switch (netMethodParentToken.Key)
                    {
                        // A static member's parent is the type name itself, resolved against
                        // loaded types.
                        case "NetClassStatic":
                            netClassType = GetTypeBySignature(documentReference.GetTokenText(netMethodParentToken));
                            break;
                        case "VariableToken":
                        case "PSAutoVars":
                        case "NetClassStaticMethodExpandProperty":
                            {
                                // The type taken from the live object is kept only while the
                                // parent's own type does not resolve; when it does, the reflection
                                // lookup below replaces it.
                                PSObjectEnumerator pso = GetPSObjectEnumeratorFromToken(documentReference, netMethodParentToken);
                                if (pso != null)
                                {
                                    //for pso,we don,t have an intelliprompt memberlist, so we perform reflection here
                                    result = GetNetTypeFromPSObjectEnumerator(tokenNetMethod, bExamineValue, result, textTokenClassStaticMethod, pso);
                                }
                                netClassType = GetNetType(netMethodParentToken);
                                break;
                            }
                        default:
                            // Other parents, such as a member in a longer chain, resolve
                            // recursively from their own parents.
                            netClassType = GetNetType(netMethodParentToken);
                            break;
                    }
                    if (netClassType != null)
                    {
                        result = GetNetTypeByClassType(tokenNetMethod, netClassType, textTokenClassStaticMethod, ts);
                    }
                }
                // save the cached copy
                netMethodPath2TypeCache[methodKey] = result;
                return result;
            }
        }

        /// <summary>
        /// Finds the member named by the token on netClassType by reflection and returns its result
        /// type. Properties and fields apply to property and static tokens, methods to method and
        /// static tokens. An enum-typed result is replaced by its base type, and null is returned
        /// if no member matches.
        /// </summary>
        static Type GetNetTypeByClassType(IToken tokenNetMethod, Type netClassType, string textTokenClassStaticMethod, TextStream ts)
        {
            // The stream starts at the end of the parent token; "[]" right there, as in
            // "[String[]]::Member", switches the lookup to System.Array. The second character is
            // read only when the first is '['.
            if (ts.ReadCharacter() == '[' &&
                     ts.ReadCharacter() == ']')
            {
                //it is a collection
                netClassType = GetTypeBySignature("system.array");
            }

            IntelliPromptMemberListItem[] items;
            // "::" access lists public static members; property and method expansions list public
            // instance members.
            if (tokenNetMethod.Key == "NetClassStaticMethod")
                items = IntelliPromptMemberList.GetItemReflectionForTypeMembers(netClassType,
                    IntelliPromptTypeMemberFlags.Constructor |
                    IntelliPromptTypeMemberFlags.Field |
                    IntelliPromptTypeMemberFlags.Method |
                    IntelliPromptTypeMemberFlags.Property |
                    IntelliPromptTypeMemberFlags.Public |
                    IntelliPromptTypeMemberFlags.Static);
            else
                items = IntelliPromptMemberList.GetItemReflectionForTypeMembers(netClassType,
                    IntelliPromptTypeMemberFlags.Constructor |
                    IntelliPromptTypeMemberFlags.Field |
                    IntelliPromptTypeMemberFlags.Method |
                    IntelliPromptTypeMemberFlags.Property |
                    IntelliPromptTypeMemberFlags.Public |
                    IntelliPromptTypeMemberFlags.Instance);
            foreach (IntelliPromptMemberListItem item in items)
            {
                if (string.Equals(item.Text, textTokenClassStaticMethod,
                StringComparison.InvariantCultureIgnoreCase))
                {
                    MemberInfo mInfo = (MemberInfo)item.Tag;
                    // Member names are compared ignoring case, and the first listed member with a
                    // matching name and a suitable kind is used.
                    if (mInfo is PropertyInfo && (tokenNetMethod.Key == "NetClassStaticMethodExpandProperty" || tokenNetMethod.Key == "NetClassStaticMethod"))
                    {
                        var pi = (PropertyInfo)mInfo;
                        return pi.PropertyType.IsEnum
                                   ? pi.PropertyType.BaseType
                                   : pi.PropertyType;
                    }
                    if (mInfo is MethodInfo && (tokenNetMethod.Key == "NetClassStaticMethodExpandMethod" || tokenNetMethod.Key == "NetClassStaticMethod"))
                    {
                        var methodInfo = (MethodInfo)mInfo;
                        return methodInfo.ReturnType.IsEnum
                                   ? methodInfo.ReturnType.BaseType
                                   : methodInfo.ReturnType;
                    }
                    if (mInfo is FieldInfo && (tokenNetMethod.Key == "NetClassStaticMethodExpandProperty" || tokenNetMethod.Key == "NetClassStaticMethod"))
                    {
                        var fi = (FieldInfo)mInfo;
                        return fi.IsLiteral //enum field
                                   ? fi.ReflectedType.BaseType //enum type
                                   : fi.FieldType;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves a member's type from the live object wrapper instead of reflection on a known
        /// type. A property gives the runtime type of its value when bExamineValue is set, or
        /// otherwise the type named by TypeNameOfValue. A method gives the return type of its first
        /// overload. Other keys return the incoming result unchanged.
        /// </summary>
        private Type GetNetTypeFromPSObjectEnumerator(IToken tokenNetMethod, bool bExamineValue, Type result, string textTokenClassStaticMethod, PSObjectEnumerator pso)
        {
            switch (tokenNetMethod.Key)
            {
                case "NetClassStaticMethodExpandProperty":
                    if (pso.Properties.ContainsKey(textTokenClassStaticMethod))
                    {
                        try
                        {
                            // If reading the value fails (a null value also fails on GetType), the
                            // declared type name is used instead; an ExtendedTypeSystemException
                            // from that fallback is logged and yields null.
                            try
                            {
                                //вызов PSObjectEnumerator.SearhForType(typeName) использует reflection для 
                                // всех загруженных типов. Это дорого
                                result = bExamineValue ? GetPSValueFromProperty(pso.Properties[textTokenClassStaticMethod]).GetType() : PSObjectEnumerator.SearhForType(pso.Properties[textTokenClassStaticMethod].TypeNameOfValue);
                            }
                            catch
                            {
                                result = PSObjectEnumerator.SearhForType(pso.Properties[textTokenClassStaticMethod].TypeNameOfValue);
                            }
                        }
                        catch (ExtendedTypeSystemException e)
                        {
                            Logger.StaticLastCreatedLogger.LogError(e);
                            result = null;
                        }

                    }
                    break;

                case "NetClassStaticMethodExpandMethod":
                    // The method must be listed both in Methods and in the reflected method table;
                    // with several overloads only the first one's return type is used.
                    if (pso.Methods.ContainsKey(textTokenClassStaticMethod))
                    {
                        Dictionary<string, MethodInfo[]> mInfosDict = pso.GetMethodsInfo();
                        if (mInfosDict.ContainsKey(textTokenClassStaticMethod))
                        {
                            var mi = mInfosDict[textTokenClassStaticMethod];
                            if (mi.Length > 0)
                            {
                                result = mi[0].ReturnType.IsEnum
                                             ? mi[0].ReturnType.BaseType
                                             : mi[0].ReturnType;
                            }
                        }
                    }
                    break;

            }
            return result;
        }


        /// <summary>
        /// Replaces the declared-function table with the declarations found in the current tokens.
        /// Calls to names that are no longer declared are re-lexed, so they lose function coloring,
        /// and are then dropped from the call table.
        /// </summary>
        void UpdateFunctionList(IEnumerable<IToken> functions, ILexicalParseTarget parseTarget)
        {
            Dictionary<string, FunctionDeclarationData> newFunctionsDict = new Dictionary<string, FunctionDeclarationData>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var funcToken in functions)
            {
                string funcName = documentReference.GetTokenText(funcToken);
                FunctionDeclarationData funcData = GetFunctionDeclarationData(funcToken.StartOffset, funcToken, ref funcName);
                newFunctionsDict[funcName] = funcData;
            }
            // Only the table is swapped here; existing declaration tokens are not re-lexed.
            _declaredFunctionsList = newFunctionsDict;
            //update calls
            foreach (var funcName in _functionsCallsList.Keys.ToList())
            {
                // Iterates over a copy of the keys because entries are removed inside the loop.
                if (!newFunctionsDict.ContainsKey(funcName))
                {
                    //reparsing if function call hasn,t declaration
                    var callsList = _functionsCallsList[funcName].ToList();
                    foreach (var funcTokenCall in callsList)
                    {
                        base.PerformLexicalParse(documentReference, funcTokenCall.TextRange, parseTarget);
                    }
                    _functionsCallsList.Remove(funcName);
                }
            }

        }

        /// <summary>
        /// Only "Aliases" and "Variables" changes set a flag; function changes are detected by
        /// snapshot comparison in CheckFunctions.
        /// </summary>
        void PSCommandISense_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _modifiedCollections.UpdateCondition(e.PropertyName, true);
        }

        /// <summary>
        /// CheckFunctions must run first so that FunctionsChanged is current for the updates, and
        /// ColoringIsCorrect must run last to clear the flags and take new snapshots; each update
        /// re-lexes only tokens whose coloring depends on a collection that changed.
        /// </summary>
        public void UpdateTokens(TokenCollection tokens)
        {
            using (new GlobalTimeLogger("UpdateTokens"))
            {
                _modifiedCollections.CheckFunctions();
                UpdateIdentifiers(tokens);
                UpdateFunctionCmdlets(tokens);
                UpdateAliases(tokens);
                UpdateVariables(tokens);
                _modifiedCollections.ColoringIsCorrect();
            }
        }

        /// <summary>
        /// Identifiers are re-lexed when any tracked collection changed and their text is now a
        /// function, a known command or an alias, so they can become cmdlet tokens.
        /// </summary>
        void UpdateIdentifiers(TokenCollection tokens)
        {
            ///updating ID 43 (IdentifierToken)
            using (new GlobalTimeLogger("UpdateIdentifiers"))
            {
                if (_modifiedCollections.AliasesChanged || _modifiedCollections.VariablesChanged || _modifiedCollections.FunctionsChanged)
                {
                    UpdateByID(tokens, PSLanguageXMLNames.TokenIDs.Identifier,
                        x =>
                        {
                            string tokenText = documentReference.GetTokenText(x);
                            return PSCommandISense.Functions.ContainsKey(documentReference.GetTokenText(x)) 
                                    ||
                                    PSCommandISense.GetCommand(tokenText) != null
                                    ||
                                    PSCommandISense.Aliases.Contains(tokenText);
                        });
                }
            }
        }

        /// <summary>
        /// Runs only when the function or command lists changed, and re-lexes each cmdlet token
        /// whose text fails the predicate below.
        /// </summary>
        void UpdateFunctionCmdlets(TokenCollection tokens)
        {
            ///updating ID 33 (FunctionCmdlets)
            using (new GlobalTimeLogger("UpdateFunctionCmdlets"))
            {


                if (_modifiedCollections.FunctionsChanged)
                {
                    UpdateByID(tokens, PSLanguageXMLNames.TokenIDs.Cmdlet,
                        x =>
                        {
                            string tokenText = documentReference.GetTokenText(x);
                            // The predicate is true when the text is not a PSCommandISense
                            // function or has no command information.
                            return !PSCommandISense.Functions.ContainsKey(tokenText) || PSCommandISense.GetCommand(tokenText) == null;
                        });
                }
            }
        }

        /// <summary>
        /// Alias tokens whose text is no longer in the alias list are re-lexed.
        /// </summary>
        void UpdateAliases(TokenCollection tokens)
        {
            ///updating ID 57 aliases
            using (new GlobalTimeLogger("UpdateAliases"))
            {
                if (_modifiedCollections.AliasesChanged)
                {
                    UpdateByID(tokens, PSLanguageXMLNames.TokenIDs.Alias,
                        x => !PSCommandISense.Aliases.Contains(documentReference.GetTokenText(x)));
                }
            }
        }

        /// <summary>
        /// After the variable collection changes, member chains that start at a variable are
        /// re-lexed so their types resolve against the new values. Chains after automatic variables
        /// also extend over members that were lexed as invalid, so those can become valid.
        /// </summary>
        void UpdateVariables(TokenCollection tokens)
        {
            ///updating variables ID 39
            using (new GlobalTimeLogger("UpdateVariables"))
            {
                if (_modifiedCollections.VariablesChanged)
                {
                    // Automatic variable names are compared without their leading '$', matching
                    // the form GetNormalizedVariableName returns.
                    var autoVarNames = PSCommandISense.AutoVariables.Keys.Cast<string>().Select(x => x.TrimStart('$')).ToList();
                    List<TextRange> rangesWithVariables = new List<TextRange>();
                    int tokensCount = tokens.Count;
                    // The loop stops two tokens early so tokens[j + 1] and tokens[j + 2] always
                    // exist for the pair checks.
                    for (int i = 0; i < tokensCount - 2; i++)
                    {
                        //takes all the range with variables
                        if (tokens[i].ID == PSLanguageXMLNames.TokenIDs.Variable)
                        {
                            // For example, "$v.A.B" lexes as $v, ".", A, ".", B, so j moves 0, 2,
                            // 4 and the range spans "$v" through "B".
                            if (autoVarNames.Contains(GetNormalizedVariableName(documentReference.GetTokenText(tokens[i]))))
                            {
                                int j = i;
                                // A range is added only when at least one member pair follows the
                                // variable.
                                while (j + 2 < tokensCount && (IsInvalidProperty(tokens, j) || IsNetPropertyOrMethod(tokens, j)))
                                {
                                    j += 2;
                                }
                                if (j > i)
                                    rangesWithVariables.Add(new TextRange(tokens[i].StartOffset, tokens[j].EndOffset));
                            }
                            else
                            {
                                int j = i;
                                while (j + 2 < tokensCount && IsNetPropertyOrMethod(tokens, j))
                                {
                                    j += 2;
                                }
                                if (j > i)
                                    rangesWithVariables.Add(new TextRange(tokens[i].StartOffset, tokens[j].EndOffset));
                            }
                        }
                    }
                    foreach (TextRange range in rangesWithVariables)
                    {
                        PerformLexicalParseWithException(tokens, range);
                    }
                }
            }
        }

        /// <summary>
        /// True when the token after index j is a Default token, such as the dot, and the one after
        /// that is any member-access token.
        /// </summary>
        private static bool IsNetPropertyOrMethod(TokenCollection tokens, int j)
        {
            return tokens[j+1].ID == PSLanguageXMLNames.TokenIDs.Default && (tokens[j+2].ID == PSLanguageXMLNames.TokenIDs.NetClassStaticMethodExpandProperty || tokens[j+2].ID == PSLanguageXMLNames.TokenIDs.NetClassStaticMethodExpandMethod || tokens[j+2].ID == PSLanguageXMLNames.TokenIDs.NetClassStaticMethod);
        }

        /// <summary>
        /// Matches a Default separator followed by an invalid Default-ID token, which is how a
        /// member that failed to resolve ends up after the dot.
        /// </summary>
        private static bool IsInvalidProperty(TokenCollection tokens, int j)
        {
            return tokens[j + 1].ID == PSLanguageXMLNames.TokenIDs.Default && tokens[j + 2].ID == PSLanguageXMLNames.TokenIDs.Default &&
                                        string.Equals(tokens[j + 1].Key, "DefaultToken") &&
                                        string.Equals(tokens[j + 2].Key, "InvalidToken");
        }

        /// <summary>
        /// The matching tokens are copied to a list first because re-lexing changes the token
        /// collection being filtered.
        /// </summary>
        void UpdateByID(TokenCollection tokens, int id, Func<IToken, bool> IsReparsingNeeded)
        {
            var filteredTokens = tokens.OfType<IToken>().Where(x => x.ID == id).ToList();
            foreach (IToken tok in filteredTokens)
            {
                if (IsReparsingNeeded(tok))
                {
                    PerformLexicalParseWithException(tokens, tok.TextRange);
                }
            }
        }

        /// <summary>
        /// If re-lexing the range throws, the error is logged and the whole line holding the range
        /// start is re-lexed, widened by one character on each side.
        /// </summary>
        private void PerformLexicalParseWithException(TokenCollection tokens, TextRange range)
        {
            try
            {
                base.PerformLexicalParse(documentReference, range, tokens);
            }
            catch (Exception e)
            {
                Logger.StaticLogError(e);
                DocumentLine line = documentReference.Lines[documentReference.OffsetToPosition(range.StartOffset).Line];
                base.PerformLexicalParse(documentReference, new TextRange(line.StartOffset - 1, line.EndOffset + 1), tokens);
            }
        }

        /// <summary>
        /// Stores the document for all the helpers, then wraps the base lexing with two
        /// function-table refreshes. The first refresh uses the tokens present before lexing, so
        /// calls to removed declarations are re-lexed; the second includes declarations created by
        /// this pass. Failures are logged, and the requested range is returned as if it had been
        /// parsed.
        /// </summary>
        public override TextRange PerformLexicalParse(Document document, TextRange parseTextRange, ILexicalParseTarget parseTarget)
        {
            try
            {
                documentReference = document;

                if (parseTarget is TokenCollection)
                {
                    UpdateFunctionList(((TokenCollection)parseTarget).OfType<IToken>().Where(x => x.ID == PSLanguageXMLNames.TokenIDs.FunctionDeclaration), parseTarget);
                }
                var result = base.PerformLexicalParse(document, parseTextRange, parseTarget);
                if (parseTarget is TokenCollection)
                {
                    UpdateFunctionList(((TokenCollection)parseTarget).OfType<IToken>().Where(x => x.ID == PSLanguageXMLNames.TokenIDs.FunctionDeclaration), parseTarget);
                }
                return result;
            }
            catch (Exception e)
            {
                Logger.StaticLogError(e);
                return parseTextRange;
            }
            finally
            {
                // The variable list is rebuilt from all document tokens even when lexing failed.
                FillScriptVariablesList(documentReference);
            }
        }

        /// <summary>
        /// Returns a copy taken under the same lock that FillScriptVariablesList uses, so callers
        /// never see a half-filled list.
        /// </summary>
        public IList<string> ScriptVariables
        {
            get
            {
                lock (_variablesList)
                {
                    return _variablesList.Keys.ToList();
                }
            }
        }

        /// <summary>
        /// Names are returned without scope prefixes and in the table's own order.
        /// </summary>
        public IList<string> DeclaredFunctions
        {
            get
            {
                return _declaredFunctionsList.Keys.ToList();
            }
        }

        /// <summary>
        /// Script declarations take precedence; a PSCommandISense function gets a parameter string
        /// built from its runtime parameters, with no token and an empty scope. Unknown names give
        /// null.
        /// </summary>
        public FunctionDeclarationData GetDeclaredFunctionData(string funcName)
        {
            if (_declaredFunctionsList.ContainsKey(funcName))
                return _declaredFunctionsList[funcName];
            else if (PSCommandISense.Functions.ContainsKey(funcName))
            {
                // For example, parameters Path of type String and Count of type Int32 give "String
                // Path,Int32 Count".
                string paramString = string.Empty;
                var funcRuntimeParams = PSCommandISense.Functions[funcName].RuntimeDefinedParameterDictionary;
                foreach (var p in funcRuntimeParams.Values)
                {
                    paramString += p.ParameterType.Name + " " + p.Name + ",";
                }
                //removing ',' symbols in the end
                paramString = paramString.TrimEnd(',');
                return new FunctionDeclarationData(null, string.Empty, paramString);
            }
            else
                return null;
        }

        /// <summary>
        /// Stores names exactly as written, including "$" and letter case except that keys match
        /// case-insensitively; values are unused and set to null.
        /// </summary>
        void FillScriptVariablesList(Document documentReference)
        {
            lock (_variablesList)
            {
                _variablesList.Clear();
                foreach (IToken token in documentReference.Tokens)
                {
                    if (token.Key == "VariableToken")
                    {
                        _variablesList[documentReference.GetTokenText(token)] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Only "foreach" can stop being a reserved word, and only when a pipeline precedes it.
        /// </summary>
        private bool IsReservedWord(string commandText, int offset)
        {
            return (commandText.ToLower() != "foreach" || !IsPipeLineBehind(offset));
        }

        private bool IsOperator(string commandText, int offset)
        {
            return (commandText.ToLower() != "%" || !IsPipeLineBehind(offset));
        }

        /// <summary>
        /// Scans back over line terminators, comment ends and hyphen-backtick tokens; it returns
        /// true at the first pipeline token and false at any other token or at the start of the
        /// document. For example, "Get-Process |" followed by a new line and "foreach" returns
        /// true.
        /// </summary>
        private bool IsPipeLineBehind(int offset)
        {
            TextStream documentStream = documentReference.GetTextStream(offset);
            while (documentStream.GoToPreviousNonWhitespaceToken())
            {
                if (documentStream.Token == null)
                    break;

                if (documentStream.Token.Key == "PipelineToken")
                    return true;
                if (documentStream.Token.Key == "LineTerminatorToken" ||
                    documentStream.Token.Key == "CommentEndToken" ||
                    documentStream.Token.Key == "HyphenBackTick")
                {}
                else return false;
            }
            return false;
            
        }

        /// <summary>
        /// The text is expected in lower case; "string" is found through the "system.string" entry.
        /// </summary>
        private static bool CheckNetTypeExists(string textNetTypeSignature)
        {
            return (PSCommandISense.LoadedTypes[textNetTypeSignature] != null) || (PSCommandISense.LoadedTypes["system." + textNetTypeSignature] != null);
        }

        /// <summary>
        /// Lower-cases the signature and retries with a "system." prefix, so "Int32" resolves like
        /// "System.Int32".
        /// </summary>
        static Type GetTypeBySignature(string typeSignature)
        {
            typeSignature = typeSignature.ToLower();
            Type type = PSCommandISense.LoadedTypes[typeSignature];
            if (type == null)
                type = PSCommandISense.LoadedTypes["system." + typeSignature];

            return type;
        }



        /// <summary>
        /// Matches a typed parameter such as "-pat" to a parameter of the command. A hyphen or en
        /// dash prefix is required. An exact name match ignoring case wins; otherwise a single
        /// prefix match is returned, and two or more prefix matches return null. With Path and
        /// PassThru, "-path" and "-pat" give Path, while "-pa" gives null.
        /// </summary>
        public static MonadCommandParameterInfo GetParam(MonadCommandInfo commandInfo, string paramString)
        {
            MonadCommandParameterInfo res = null;
            if (commandInfo != null)
            {
                // Text that does not start with a dash gives null, while "-" alone leaves an empty
                // name and also gives null.
                if (paramString[0] != '-' && paramString[0] != '\u2013')
                    return null;
                paramString = paramString.Substring(1);
                if (!String.IsNullOrEmpty(paramString))
                {
                    foreach (MonadCommandParameterInfo p in commandInfo.Parameters)
                    {
                        if (string.Equals(p.Name, paramString, StringComparison.InvariantCultureIgnoreCase))
                            return p;
                    }

                    //не нашли явного совпадения по полному имени - будем искать по частичному
                    foreach (MonadCommandParameterInfo p in commandInfo.Parameters)
                    {
                        // A second prefix match means the abbreviation is ambiguous, so nothing is
                        // returned.
                        if (p.Name.StartsWith(paramString, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (res != null)
                                return null;
                            else
                                res = p;
                        }
                    }
                }
            }
            return res;
        }




        /// <summary>
        /// Convenience overload that discards the parameter list.
        /// </summary>
        IToken GetPreviousCmdletToken(int offset)
        {
            StringCollection tCmdletParams;
            return GetPreviousCmdletToken(offset, out tCmdletParams);
        }

        /// <summary>
        /// Метод возвращает предыдущий Cmdlet, а также устанавливает параметр typedCmdletParams для
        /// кэширования Cmdlet параметров перед данным Cmdlet.
        /// </summary>
        public IToken GetPreviousCmdletToken(int offset, out StringCollection typedCmdletParams)
        {
            // This overload returns the stored parameter list of the current command instead of
            // collecting one.
            typedCmdletParams = _currentTypedCmdletParams;
            // A negative offset happens when a token starts at offset 0 and the caller passes
            // offset - 1; there is nothing before it.
            if (offset < 0) return null;
            TextStream documentStream = documentReference.GetTextStream(offset);

            IToken resToken = null;
            int openCurlyBraceCount = 0, openParenthesisCount = 0;
            do
            {
                // A statement ends at a command divider, pipeline, line break or comment end,
                // unless the preceding token is a backtick continuation.
                if ((documentStream.Token.Key == "CmdDividers" ||
                    documentStream.Token.Key == "PipelineToken" ||
                    documentStream.Token.Key == "LineTerminatorToken" ||
                    documentStream.Token.Key == "CommentEndToken") &&
                    documentStream.PeekTokenReverse() != null &&
                    documentReference.GetTokenText(documentStream.PeekTokenReverse()) != "`")
                {
                    break;
                }
                switch (documentStream.Token.Key)
                {
                    // An open bracket reached while walking back is one the start offset lies
                    // inside; the negative count stops a cmdlet outside it from being taken, as in
                    // "Get-Item (-P", where the scan from "-P" passes "(" and then rejects
                    // Get-Item.
                    case "OpenParenthesisToken":
                        --openParenthesisCount;
                        break;
                    case "CloseParenthesisToken":
                        // A closed group is skipped by jumping to its partner, so a cmdlet inside
                        // "(...)" or "{...}" is never taken as the owner; an unmatched close
                        // raises the count instead.
                        if (!documentStream.GoToPreviousMatchingToken(documentStream.Token, c_OpenParenthesisTokenID))
                        {
                            ++openParenthesisCount;
                        }
                        break;
                    case "OpenCurlyBraceToken":
                        --openCurlyBraceCount;
                        break;
                    case "CloseCurlyBraceToken":
                        if (!documentStream.GoToPreviousMatchingToken(documentStream.Token, c_OpenCurlyBraceTokenID))
                        {
                            ++openCurlyBraceCount;
                        }
                        break;
                    // A double-quoted string is skipped as a whole by jumping back to its start
                    // token.
                    case "DoubleQuoteStringEndToken":
                        documentStream.GoToPreviousTokenWithKey("DoubleQuoteStringStartToken");
                        break;
                }
                documentStream.GoToPreviousToken();
                // A cmdlet is accepted only when both bracket counts are back to zero.
                if (documentStream.Token.Key == "CmdletToken" && openParenthesisCount == 0 &&
                    openCurlyBraceCount == 0)
                {
                    break; //we have found Cmdlet
                }
            } while (documentStream.Offset != 0);
            if (documentStream.Token.Key == "CmdletToken" && openParenthesisCount == 0 &&
                openCurlyBraceCount == 0)
            {
                resToken = documentStream.Token;
                // A cmdlet token parented to another cmdlet, such as a name after get-help,
                // resolves to its parent.
                if (resToken.ParentToken != null && resToken.ParentToken.Key == "CmdletToken")
                {
                    resToken = resToken.ParentToken; //for properties and methods token of classes retrun token its self
                }
            }

            return resToken;
        }

        /// <summary>
        /// Метод возвращает предыдущий Cmdlet, а также устанавливает параметр typedCmdletParams для
        /// кэширования Cmdlet параметров перед данным Cmdlet и typedCmdletParamValues - для кэширования
        /// Cmdlet параметрических значений перед данным Cmdlet либо возвращет пустую коллекцию,
        /// если предыдущий Cmdlet не обнаружен.
        /// </summary>
        public IToken GetPreviousCmdletToken(int offset, out StringCollection typedCmdletParams, out StringCollection typedCmdletParamValues)
        {
            // Unlike the two-argument overload, this one always collects fresh lists by walking
            // back, so they hold only the parameters of the current statement, newest first.
            typedCmdletParams = new StringCollection();
            typedCmdletParamValues = new StringCollection();
            if (offset < 0) return null;
            TextStream documentStream = documentReference.GetTextStream(offset);

            IToken resToken = null;
            int openCurlyBraceCount = 0, openParenthesisCount = 0;
            do
            {
                if ((documentStream.Token.Key == "CmdDividers" ||
                    documentStream.Token.Key == "PipelineToken" ||
                    documentStream.Token.Key == "LineTerminatorToken" ||
                    documentStream.Token.Key == "CommentEndToken") &&
                    documentStream.PeekTokenReverse() != null &&
                    documentReference.GetTokenText(documentStream.PeekTokenReverse()) != "`")
                {
                    break;
                }
                // Each parameter is paired with the identifier or path that follows it, or with an
                // empty string when there is none, so both lists stay the same length.
                if (documentStream.Token.Key == "CmdletParamToken")
                {
                    typedCmdletParams.Add(documentStream.TokenText.ToLower());
                    TextStream docStream = documentReference.GetTextStream(documentStream.Offset);
                    if (docStream.GoToNextNonWhitespaceToken())
                    {
                        if (docStream.Token.Key == "IdentifierToken" || docStream.Token.Key == "SlashedToken")
                        {
                            typedCmdletParamValues.Add(docStream.TokenText);
                        }
                        else
                            typedCmdletParamValues.Add(string.Empty);
                    }
                    else
                        typedCmdletParamValues.Add(string.Empty);
                }
                switch (documentStream.Token.Key)
                {
                    case "OpenParenthesisToken":
                        --openParenthesisCount;
                        break;
                    case "CloseParenthesisToken":
                        if (!documentStream.GoToPreviousMatchingToken(documentStream.Token, c_OpenParenthesisTokenID))
                        {
                            ++openParenthesisCount;
                        }
                        break;
                    case "OpenCurlyBraceToken":
                        --openCurlyBraceCount;
                        break;
                    case "CloseCurlyBraceToken":
                        if (!documentStream.GoToPreviousMatchingToken(documentStream.Token, c_OpenCurlyBraceTokenID))
                        {
                            ++openCurlyBraceCount;
                        }
                        break;
                }
                documentStream.GoToPreviousToken();
                if (documentStream.Token.Key == "CmdletToken" && openParenthesisCount == 0 &&
                    openCurlyBraceCount == 0)
                {
                    break; //we have found Cmdlet
                }
            } while (documentStream.Offset != 0);
            if (documentStream.Token.Key == "CmdletToken" && openParenthesisCount == 0 &&
                openCurlyBraceCount == 0)
            {
                resToken = documentStream.Token;
                if (resToken.ParentToken != null && resToken.ParentToken.Key == "CmdletToken")
                {
                    resToken = resToken.ParentToken; //for properties and methods token of classes retrun token its self
                }
            }

            return resToken;
        }

        /// <summary>
        /// Matches "${name}" with a word-character name or one of the single characters '^', '$'
        /// and '?'.
        /// </summary>
        static bool IsSimpleVariable(string varName)
        {
            return Regex.IsMatch(varName, @"^\${(\w+|\^|\$|\?)}$");
        }

        /// <summary>
        /// Reduces a variable's source text to a bare name: escaped braces become plain ones, the
        /// leading '$' is dropped, doubled backticks become single ones, a backtick before a word
        /// character is removed, and a surrounding brace pair is stripped. For example, "${my var}"
        /// becomes "my var" and "${``a}" becomes "a".
        /// </summary>
        public static string GetNormalizedVariableName(string strVariable)
        {
            using (new GlobalTimeLogger("GetNormalizedVariableName"))
            {        
                // варианты присваивания имен переменным в скобках

                ///Первый способ: явный синтаксис фигурных скобок

                //как я понял, в первую очередь нужно заменить все '`{','`}' переходы на другие символы, чтобы не производить дальнейшую 
                //обработку на квадратные скобки

                strVariable = strVariable.Replace("`{", "{");
                strVariable = strVariable.Replace("`}", "}");

                // A lone "$" is kept as is, since nothing would remain after the prefix.
                if (strVariable.StartsWith("$") && strVariable.Length>1)
                    strVariable = strVariable.Substring(1, strVariable.Length - 1);

                // ${``process n a m e`}, ${``process n a m e`}|ft -a

                //как я понял, нужно удалять символы '`', которые соседствуют со словами,
                //т.е. на трех шагах надо избавиться от 
                //патерна `[`\w+(\s+\w+)*\s*`]
                //в случае :
                // [`\w+(\s+\w+)*\s*`]
                //варианта, нужно убрать лищние '`'

                //первый шаг: заменить '``' на '`'
                strVariable = strVariable.Replace("``", "`");

                //третий: убрать все лишнии '`'
                using (new GlobalTimeLogger("GetNormalizedVariableName1"))
                {
                    strVariable = Regex.Replace(strVariable, @"`(?=\w)", string.Empty);
                }

                ///Второй способ означает скрытие так же, как и отображающий способ, 
                ///только с одной разницей: фигурные скобки заменяются на два обратных апострофа
                if (strVariable.StartsWith("{") && strVariable.EndsWith("}"))
                {
                    // Only one outer brace pair is removed, so "{{a}}" becomes "{a}".
                    strVariable = strVariable.Substring(1, strVariable.Length - 2);
                }
                return strVariable;
            }
        }

        /// <summary>
        /// Produces the form shown to users: the same backtick clean-up as
        /// GetNormalizedVariableName, and "${name}" rewritten as "$name" when the name is simple.
        /// For example, "${abc}" becomes "$abc", while "${a b}" keeps its braces.
        /// </summary>
        public static string GetDisplayNameVariable(string strVariable)
        {
            if (strVariable.Contains("`{"))
            {
                strVariable = strVariable.Replace("`{", "{");
            }
            if (strVariable.Contains("`}"))
            {
                strVariable = strVariable.Replace("`}", "}");
            }
            //первый шаг: заменить '``' на '`'
            if (strVariable.Contains("``"))
            {
                strVariable = strVariable.Replace("``", "`");
            }
            

            //третий: убрать все лишнии '`'
            if (Regex.IsMatch(strVariable, @"`(?=\w)"))
            {
                strVariable = Regex.Replace(strVariable, @"`(?=\w)", string.Empty);
            }

            // For a simple "${x}", Substring(2, Length - 3) drops the "${" prefix and the final
            // "}".
            if (strVariable.StartsWith("${") && strVariable.EndsWith("}") && IsSimpleVariable(strVariable))//case ${}${}- old variable with {} notation
            {
                strVariable = "$" + strVariable.Substring(2, strVariable.Length - 3);
            }

            return strVariable;
        }

        #region Helper classes
        //we have some problems, when indexing big data, and multiple events run Collection.Sort() and some complex Contains() operations by lists
        //and eat a lot of memory 
        //so this class keeps all the state of the changed lists
        class UpdateInfo
        {
            /// <summary>
            /// Set through UpdateCondition from PSCommandISense property change notices and cleared
            /// by ColoringIsCorrect.
            /// </summary>
            public bool AliasesChanged;
            public bool VariablesChanged;
            /// <summary>
            /// Set only by CheckFunctions when a snapshot differs from the current lists.
            /// </summary>
            public bool FunctionsChanged;

            /// <summary>
            /// Snapshots of function names and command keys taken when coloring was last refreshed;
            /// they start empty, so the first check after any function or command exists reports a
            /// change.
            /// </summary>
            public List<string> _functions = new List<string>();
            public List<string> _commands = new List<string>();
            /// <summary>
            /// Property names other than "Aliases" and "Variables" leave all flags unchanged.
            /// </summary>
            public void UpdateCondition(string propertyName, bool newValue)
            {
                switch (propertyName)
                {
                    case "Aliases":
                        AliasesChanged = newValue;
                        break;
                    case "Variables":
                        VariablesChanged = newValue;
                        break;
                }
            }

            /// <summary>
            /// Marks coloring as current by clearing all three flags and taking fresh snapshots for
            /// the next CheckFunctions.
            /// </summary>
            public void ColoringIsCorrect()
            {
                AliasesChanged = false;
                VariablesChanged = false;
                FunctionsChanged = false;
                _functions = PSCommandISense.Functions.Keys.ToList();
                _commands = PSCommandISense.AllCommandKeys.ToList();
            }

            /// <summary>
            /// The lists are compared with Utils.IsEqualsEnumerables using ordinal string equality;
            /// the flag is only ever set here, and it is cleared by ColoringIsCorrect.
            /// </summary>
            public void CheckFunctions()
            {
                if (!Utils.IsEqualsEnumerables(_functions, PSCommandISense.Functions.Keys, (x,y) => string.Equals(x,y))
                    ||
                    !Utils.IsEqualsEnumerables(_commands, PSCommandISense.AllCommandKeys, (x, y) => string.Equals(x, y)))
                   
                {
                    FunctionsChanged = true;
                }
            }
        }
        #endregion
    }




    #endregion
}
