using System;
using System.Linq;
using System.Text;
using ActiproSoftware.SyntaxEditor;
using System.IO;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// <p>Provides mechanism to retrive file paths from token text.</p>
    /// <p>Each text path should correspond to one of syntax language token keys:</p>
    /// <list type="bullet">
    ///    <item><term>FilePathToken</term> - unqouted file path e.g.<example>C:\Program Files (x86)\Quest\PowerGUI\Settings.xml</example></item>
    ///    <item><term>StringDefaultToken</term> - quoted file path e.g.<example>"C:\Program Files (x86)\Quest\PowerGUI\Settings.xml"</example></item>
    ///    <item><term>IdentifierToken</term> - token without any terminating quote or any whitespaces e.g.<example>C:\Progra</example></item>
    ///    <item><term>SlashedToken</term> - token parts of file path splitted by slashes and entered without terminating quote e.g.<example>Progra</example></item>
    /// </list>
    /// </summary>
    internal class PathMathcer
    {
        // Keys for Language syntax definitions
        // Breaks token path
        private static readonly string[] PathTokenBreakers = new[]
                                                                 {
                                                                     "DocumentEndToken",
                                                                     "LineTerminatorToken",
                                                                     "WhitespaceToken",
                                                                     "CommentStartToken",
                                                                     "CommentBlockStartToken",
                                                                     "SingleQuoteStringStartToken",
                                                                     "SingleQuoteStringEndToken",
                                                                     "DoubleQuoteStringStartToken",
                                                                     "DoubleQuoteStringEndToken"
                                                                 };
        // Use for path tokenization
        private readonly SyntaxEditor _editor;
        private static readonly string DirectorySeparatorChar = new string(new[] { Path.DirectorySeparatorChar });
        private static readonly string AltDirectorySeparatorChar = new string(new[] { Path.AltDirectorySeparatorChar });
        private static readonly string DotText = ".";
        private static readonly string ColonText = ":";

        private static readonly string[] PathSeparators = new[] 
        { 
            DirectorySeparatorChar,
            AltDirectorySeparatorChar,
            DotText,
            ColonText
        };

        internal static bool IsPathBreaker(IToken token)
        {
            return PathTokenBreakers.Any(it => StringComparer.InvariantCultureIgnoreCase.Equals(it, token.Key));
        }

        internal PathMathcer(SyntaxEditor editor)
        {
            _editor = editor;
        }

        internal PathMatchResult Parse()
        {
            try
            {
                // The stream starts at the token under the caret and is walked backwards from
                // there.
                TextStream stream = _editor.Document.GetTextStream(_editor.Caret.Offset);
                var result = new PathMatchResult(_editor)
                {
                    RootPath = TryParseFilePath(stream)
                };

                // When the caret token is not a file path, parsing falls back to the nearest
                // separator or string token and then to a backward rebuild from single tokens.
                if (string.IsNullOrEmpty(result.RootPath))
                {
                    SkeepTokens(stream);
                    result.RootPath = TryParserQuotedString(stream) ?? GetPathFromTokenStream(stream);
                }

                // The start of the path is the token the stream stopped on after parsing.
                result.StartOffset = stream.Token.StartOffset;
                return result;
            }
            catch (Exception exc)
            {
                Logger.StaticLogError(exc);
                return null;
            }
        }

        private string GetPathFromTokenText(TextStream stream)
        {
            // Only the part of the token before the caret counts, so with the caret 3 past the
            // token start, "C:\Windows" gives "C:\".
            return stream.TokenText.Substring(0, _editor.Caret.Offset - stream.Token.StartOffset);
        }

        /// <summary>
        /// Parse FilePathToken up to offset
        /// </summary>
        /// <param name="stream">a lexer for text, that exactly know about a file path</param>
        /// <returns>a path parsed from given text lexer</returns>
        private string TryParseFilePath(TextStream stream)
        {
            return stream.Token.Key != "FilePathToken" ? null : GetPathFromTokenText(stream);
        }

        private string TryParserQuotedString(TextStream stream)
        {
            if (stream.Token.Key != "StringDefaultToken")
            {
                return null;
            }

            // Quoted string ended

            return _editor.Caret.Offset >= stream.Token.EndOffset ? stream.TokenText : GetPathFromTokenText(stream);
        }

        /// <summary>
        /// Parse file path tail-homing 
        /// </summary>
        /// <param name="stream">a lexer for text, that don't known about file path semantic</param>
        /// <returns>a path parsed from given text lexer</returns>
        private string GetPathFromTokenStream(TextStream stream)
        {
            StringBuilder sb = new StringBuilder();
            do
            {
                // Tokens are read right to left, so each one is put in front of the text gathered
                // so far.
                sb.Insert(0, stream.TokenText);
            } while (Shift(stream));
            return sb.ToString();
        }

        private bool Shift(TextStream stream)
        {
            if (!stream.GoToPreviousToken())
            {
                return false;
            }

            switch (stream.Token.Key)
            {
                case "IdentifierToken":
                case "SlashedToken":
                case "StringDefaultToken":
                case "IntegerNumberToken":
                case "FilePathToken":
                    return true;
            }

            // A separator token such as '\', '.' or ':' continues the path; any other token ends
            // it, and the stream steps forward again so that it rests on the last path token.
            bool tokenIsPath = PathSeparators.Any(it => it == stream.TokenText);
            if (!tokenIsPath)
            {
                stream.GoToNextToken();
            }
            return tokenIsPath;
        }

        private void SkeepTokens(TextStream stream)
        {
            do
            {
                // This rewinds to the nearest slash, file path token or string token, or to the
                // first token of the document.
                if (stream.TokenText == DirectorySeparatorChar || stream.TokenText == AltDirectorySeparatorChar)
                {
                    return;
                }
                if (stream.Token.Key == "FilePathToken" || stream.Token.Key == "StringDefaultToken")
                {
                    return;
                }
            } while (stream.GoToPreviousToken());
        }
    }
}
