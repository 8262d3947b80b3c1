/*
 * Holds compile-time constant names and numbers for PowerShell token kinds, completion triggers
 * and highlighting styles, grouped in four nested classes that have no behaviour of their own.
 * TokenKeys gives token kinds string names and TokenIDs gives them integers, and the two classes
 * cover many of the same kinds. Every member is const, so its value is copied into any code that
 * refers to it when that code is compiled. A changed value therefore takes effect only after that
 * code is rebuilt too.
 */
using System;
using System.Xml.Serialization;

using System.Management.Automation;




namespace FenreRix.PSLanguage
{ 
    #region Lang data
    
    /// <summary>
    /// The outer class is static, but the nested classes are plain public classes holding only
    /// constants, so they are reached through their type names, as in
    /// PSLanguageXMLNames.TokenKeys.Variable.
    /// </summary>
    public static class PSLanguageXMLNames
    {
        /// <summary>
        /// Most values are the member name with a Token suffix, but not all, so text matched
        /// against these keys must use the value and not the member name.
        /// </summary>
        public class TokenKeys
        { 
            public const string OpenParenthesis = "OpenParenthesisToken";
            public const string CloseParenthesis = "CloseParenthesisToken";
            public const string OpenCurlyBrace = "OpenCurlyBraceToken";
            public const string CloseCurlyBrace = "CloseCurlyBraceToken";
            public const string OpenRegionTag = "OpenRegionTag";
            public const string CloseRegionTag = "CloseRegionTag";
            /// <summary>
            /// The member and value names do not line up here: OpenRegionEndTag holds
            /// OpenRegionTagEndToken and CloseRegionEndTag holds EndRegionTagEndToken.
            /// </summary>
            public const string OpenRegionEndTag = "OpenRegionTagEndToken";
            public const string CloseRegionEndTag = "EndRegionTagEndToken";
            public const string OpenSquareBrace = "OpenSquareBraceToken";
            public const string CloseSquareBrace = "CloseSquareBraceToken";
            public const string CmdDividers = "CmdDividers";
            public const string LineTerminator = "LineTerminatorToken";
            /// <summary>
            /// NetClassStatic and its three method variants also appear under the same member names
            /// in TokenIDs, with the values 25 to 28.
            /// </summary>
            public const string NetClassStatic = "NetClassStatic";
            public const string NetClassStaticMethod = "NetClassStaticMethod";
            public const string NetClassStaticMethodExpandMethod = "NetClassStaticMethodExpandMethod";
            public const string NetClassStaticMethodExpandProperty = "NetClassStaticMethodExpandProperty";
            public const string Dotted = "Dotted";
            /// <summary>
            /// This is named Commandlet here but Cmdlet in TokenIDs, and AutoVars below corresponds
            /// to PSAutoVars there, so a key and its ID cannot be paired by member name alone.
            /// </summary>
            public const string Commandlet = "CmdletToken";
            public const string CmdletTokenStart = "CmdletTokenStart";
            public const string CmdletParam = "CmdletParamToken";
            public const string CmdletParamTokenStart = "CmdletParamTokenStart";
            public const string AutoVars = "PSAutoVars";
            public const string Operator = "OperatorToken";
            public const string Variable = "VariableToken";

            /// <summary>
            /// HereStringDefaultToken differs from StringDefaultToken, so the contents of a
            /// here-string form a kind of their own.
            /// </summary>
            public const string HereStringStart = "HereStringStartToken";
            public const string HereStringEnd = "HereStringEndToken";
            public const string HereStringDefault = "HereStringDefaultToken";
            public const string StringStart = "StringStartToken";
            public const string StringEnd = "StringEndToken";
            public const string StringDefault = "StringDefaultToken";
            /// <summary>
            /// Comments come as a single-line start, end and default set, plus a separate block
            /// start and end pair.
            /// </summary>
            public const string CommentDefault = "CommentDefaultToken";
            public const string CommentStart = "CommentStartToken";
            public const string CommentEnd = "CommentEndToken";
            public const string CommentBlockStart = "CommentBlockStartToken";
            public const string CommentBlockEnd = "CommentBlockEndToken";
            public const string ReservedWord = "ReservedWordToken";

            /// <summary>
            /// SingleQuoteStringDefault and DoubleQuoteStringDefault hold the same value as
            /// StringDefault. Comparing by value cannot tell the quote style of string contents
            /// apart; only the start and end keys carry the quote style.
            /// </summary>
            public const string SingleQuoteStringDefault = "StringDefaultToken";
            public const string SingleQuoteStringStart = "SingleQuoteStringStartToken";
            public const string SingleQuoteStringEnd = "SingleQuoteStringEndToken";
            public const string DoubleQuoteStringDefault = "StringDefaultToken";
            public const string DoubleQuoteStringStart = "DoubleQuoteStringStartToken";
            public const string DoubleQuoteStringEnd = "DoubleQuoteStringEndToken";
            public const string DoubleQuoteStringEscapedCharacter = "DoubleQuoteStringEscapedCharacterToken";
            public const string Identifier = "IdentifierToken";
            public const string IntegerNumber = "IntegerNumberToken";
            public const string Default = "DefaultToken";
            public const string Slashed = "SlashedToken";
            public const string FunctionDeclaration = "FunctionDeclarationToken";
            public const string Function = "FunctionToken";
            public const string Pipeline = "PipelineToken";
            public const string DocumentStart = "DocumentStartToken";
            public const string DocumentEnd = "DocumentEndToken";
            public const string HyphenBackTick = "HyphenBackTick";
            public const string FilePath = "FilePathToken";
            public const string Whitespace = "WhitespaceToken";
            public const string SwitchOptions = "SwitchOptions";
            public const string Alias = "AliasToken";
        }

        /// <summary>
        /// These are integer IDs for token kinds, and their values do not follow declaration order.
        /// EscapeSequence, Boolean, RealNumber, HexIntegerNumber, Other, IncompleteVariable and
        /// RegionComment have no key in TokenKeys, so neither class can be generated from the
        /// other.
        /// </summary>
        public class TokenIDs
        { 
		    /// <summary>
		    /// Default is 0, so an unassigned int field or default(int) already reads as the
		    /// Default token ID.
		    /// </summary>
		    public const int Default                         = 0;
            public const int Whitespace                      = 18;
	        public const int LineTerminator                  = 5;
		    public const int OpenParenthesis                 = 1; 
		    public const int CloseParenthesis                = 2; 
		    public const int OpenCurlyBrace                  = 3; 
		    public const int CloseCurlyBrace                 = 4; 
		    public const int OpenSquareBrace                 = 19; 
		    public const int CloseSquareBrace                = 20; 
		    public const int Pipeline                        = 6; 
		    public const int EscapeSequence                  = 21; 
		    public const int HyphenBackTick                  = 22; 
		    public const int CmdDividers                     = 7; 
		    /// <summary>
		    /// This is the ID for the kind that TokenKeys calls AutoVars.
		    /// </summary>
		    public const int PSAutoVars                      = 23;
            public const int Boolean                         = 24;
		    public const int NetClassStatic                  = 25; 
		    public const int NetClassStaticMethod            = 26; 
		    public const int NetClassStaticMethodExpandProperty = 27; 
		    public const int NetClassStaticMethodExpandMethod = 28;
		    public const int FunctionDeclaration             = 29; 
		    public const int Dotted                          = 30; 
		    public const int ReservedWord                    = 31; 
		    public const int Operator                        = 32;
		    /// <summary>
		    /// This pairs with TokenKeys.Commandlet.
		    /// </summary>
		    public const int Cmdlet                          = 33; 
		    public const int CmdletTokenStart                = 34; 
		    public const int SwitchOptions                   = 36; 
		    public const int CmdletParamTokenStart           = 37; 
		    public const int CmdletParam                     = 38; 
		    /// <summary>
		    /// Variable and IncompleteVariable take the consecutive IDs 39 and 40, while TokenKeys
		    /// has a key only for Variable.
		    /// </summary>
		    public const int Variable                        = 39; 
		    public const int IncompleteVariable              = 40; 
		    public const int FilePath                        = 41; 
		    public const int Slashed                         = 42; 
		    public const int Identifier                      = 43; 
		    public const int Function                        = 44; 
		    public const int RealNumber                      = 45;
		    public const int IntegerNumber                   = 46; 
		    public const int HexIntegerNumber                = 47;
		    public const int Other                           = 48;
            public const int HereStringStart                 = 18;
            public const int HereStringEnd                   = 8;
            public const int DoubleQuoteStringEscapedCharacter = 49;
            public const int HereStringDefault               = 50;
            public const int DoubleQuoteStringStart          = 20;
            public const int DoubleQuoteStringEnd            = 9;
            public const int StringDefault                   = 54;
            public const int SingleQuoteStringStart          = 21;
            public const int SingleQuoteStringEnd            = 10;
            public const int OpenRegionTag                   = 22;
            public const int OpenRegionTagEnd                = 14;
            public const int RegionComment                   = 56;
            public const int CloseRegionTag                  = 23;
            public const int EndRegionTagEnd                 = 15;
            public const int CommentBlockStart               = 16;
            public const int CommentBlockEnd                 = 17;
            public const int CommentDefault                  = 58;
            public const int CommentStart                    = 13;
            public const int CommentEnd                      = 11;
            public const int Alias = 57;
        }

        /// <summary>
        /// Trigger names form a set separate from token names. CmdLetParam holds
        /// CmdLetParamValueTrigger, and FilePath and FilePathback are two distinct trigger names.
        /// </summary>
        public class TriggerKeys
        { 
            public const string MemberList = "MemberListTrigger";
            public const string CmdLet = "CmdLetTrigger";
            public const string CmdLetParam = "CmdLetParamValueTrigger";
            public const string Static = "StaticVariableTrigger"; 
            public const string MethodParams = "MethodParamsTrigger";
            public const string ParameterSet = "ParameterSetTrigger";
            public const string FilePath = "FilePathTrigger";
            public const string FilePathback = "FilePathTriggerBack";
            public const string VariableTrigger = "VariableTrigger";
        }

        /// <summary>
        /// Only two style names are defined. StringDefault here is StringDefaultStyle, not the
        /// token key StringDefaultToken, so styles and tokens do not share values.
        /// </summary>
        public class HighLightingStyles
        { 
            public const string StringDefault = "StringDefaultStyle";
            public const string Function = "FunctionStyle";
        }
    }


    #endregion
} 
