using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using ActiproSoftware.SyntaxEditor;
using FenreRix.Engine.Shell;
using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    /// <summary>
    /// Provides method for dealing with breakpoints.
    /// </summary>
    internal static class PSSyntaxEditorScriptPreprocessor
    {
        /// <summary>
        /// Automation Engine internal binder.
        /// </summary>
        private static InternalBinder _ibAutomationEngine;

        /// <summary>
        /// Dictionary(line number-&gt;stack of the pair (offset in document, breakpoint offset in line)).
        /// </summary>
        private static Dictionary<int, Stack<KeyValuePair<int, int>>> _offsetInLineTranslation = new Dictionary<int, Stack<KeyValuePair<int, int>>>();
        
        /// <summary>
        /// Offset incremement.
        /// </summary>
        private static int _offsetInc = 0;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idOpenBrace = 3;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idCloseBrace = 4;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idLineTerminator = 5;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idPipeline = 6;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idCmdDividers = 7;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idStringEnd = 8;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idCommentEnd = 11;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idStringEndv2 = 12;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idCommentStart = 13;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idOpenRegionTagEnd = 14;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idEndRegionTagEnd = 15;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idCommentBlockStart = 16;

        /// <summary>
        /// Token id.
        /// </summary>
        private static readonly int idCommentBlockEnd = 17;

        /// <summary>
        /// Initializes static members of the <see cref="PSSyntaxEditorScriptPreprocessor"/> class.
        /// Performs initialization.
        /// </summary>
        static PSSyntaxEditorScriptPreprocessor()
        {
            // The host callback does nothing, so this host only exists to satisfy the engine
            // constructor; parsing needs no live session.
            MonadHost host = new MonadHost(HostCallback, "Preprocessor");
            Runspace runspace = RunspaceFactory.CreateRunspace();
            System.Reflection.Assembly assembly = runspace.GetType().Assembly;
            InitialSessionState iss = InitialSessionState.Create();

            // The engine type is reached through the binder by name from the runspace assembly, so
            // it is bound to whichever System.Management.Automation is loaded.
            _ibAutomationEngine = new InternalBinder(assembly, "System.Management.Automation.AutomationEngine", new object[] { host, runspace.RunspaceConfiguration, iss });
        }

        /// <summary>
        /// This method is called from AutomationEngine.Host property.
        /// </summary>
        /// <param name="param">Additional parameters.</param>
        private static void HostCallback(HostCallbackParameter param)
        {
        }

        /// <summary>
        /// Checks the script.
        /// </summary>
        /// <param name="scriptText">The script text.</param>
        public static void CheckScript(string scriptText)
        {
            // An empty or null script is replaced by a space and newline so parsing succeeds and
            // reports no error.
            scriptText = string.IsNullOrEmpty(scriptText) ? " \n" : scriptText;  // Without this check 'ParseScriptBlock' method throws exception for the string.Empty.
            // This method throw exceptions when syntax error was found.
            try
            {
                InvokeMethodParameter newWay = new InvokeMethodParameter("ParseScriptBlock", new object[] { scriptText });
                InvokeMethodParameter oldWay = new InvokeMethodParameter("ParseScriptBlock", new object[] { scriptText, false });

                // The one-argument overload is tried first; the two-argument form with false is
                // the fallback. If neither exists, no check is made and no exception is thrown.
                if (_ibAutomationEngine.IsMethodExist(newWay))
                {
                    _ibAutomationEngine.InvokeMethod(newWay);
                }
                else if (_ibAutomationEngine.IsMethodExist(oldWay))
                {
                    _ibAutomationEngine.InvokeMethod(oldWay);
                }
            }
            catch (Exception ex)
            {
                // Reflection wraps the parse error, so the inner exception carries the syntax
                // message to callers. If there is no inner exception, this throws null instead.
                throw ex.InnerException; // the inner must have the error message!
            }
        }

        /// <summary>
        /// Determines whether line number is allowed to be breakpoint.
        /// </summary>
        /// <param name="doc">Source document.</param>
        /// <param name="lineNumber">Line number.</param>
        /// <returns><c>true</c> when offset is allowed to be a breakpoint; else false.</returns>
        public static bool IsLineBreakPointAllowed(Document doc, int lineNumber)
        {
            // Line numbers are zero-based; any line at or past the count is refused rather than
            // indexed.
            if (doc.Lines.Count <= lineNumber)
            {
                return false;
            }
            int realOffset, realEndOffset;
            return IsOffsetBreakPointAllowed(doc, doc.Lines[lineNumber].StartOffset, out realOffset, out realEndOffset);
        }

        /// <summary>
        /// Determines whether offset is allowed to be breakpoint.
        /// </summary>
        /// <param name="doc">Source document.</param>
        /// <param name="offset">Offset in question.</param>
        /// <returns><c>true</c> when offset is allowed to be a breakpoint; else false.</returns>
        public static bool IsOffsetBreakPointAllowed(Document doc, int offset)
        {
            int realOffset, realEndOffset;
            return IsOffsetBreakPointAllowed(doc, offset, out realOffset, out realEndOffset);
        }

        /// <summary>
        /// Determines whether offset is allowed to be breakpoint.
        /// </summary>
        /// <param name="doc">Source document.</param>
        /// <param name="offset">Offset in question.</param>
        /// <param name="startOffset">Modified start offset.</param>
        /// <param name="endOffset">Modified end offset.</param>
        /// <returns><c>true</c> when offset is allowed to be a breakpoint; else false.</returns>
        public static bool IsOffsetBreakPointAllowed(Document doc, int offset, out int startOffset, out int endOffset)
        {
            // The statement is bracketed by walking back to the previous separator and then
            // forward from that point, so the range covers the whole command around the offset.
            startOffset = GotoCommandSeparatorOffset(doc, offset, false, false);
            endOffset = GotoCommandSeparatorOffset(doc, startOffset, true, false);
            endOffset = TrimLineTerminator(doc, endOffset, false);
            // An empty or whitespace-only range cannot hold a breakpoint.
            if (endOffset <= startOffset || doc.GetSubstring(startOffset, endOffset - startOffset).Trim().Length == 0)
            {
                return false;
            }
            TextStream ts = doc.GetTextStream(startOffset);
            bool result = false;
            // Leading whitespace is skipped so the check runs on the first real token. A range
            // with only whitespace tokens left returns false.
            if (ts.Token.IsWhitespace)
            {
                if (ts.GoToNextNonWhitespaceToken())
                {
                    result = CheckAndCorrectStartOffset(ref startOffset, ts);
                }
            }
            else
            {
                result = CheckAndCorrectStartOffset(ref startOffset, ts);
            }
            // The statement must also start on the clicked line, or one line before it when that
            // start line ends in a backtick.
            return result && CheckOffsetLines(doc, offset, startOffset);
        }

        /// <summary>
        /// Checks whether the given start offset correct.
        /// </summary>
        /// <param name="doc">Source document.</param>
        /// <param name="offset">Offset as position.</param>
        /// <param name="startOffset">Offset as position to check.</param>
        private static bool CheckOffsetLines(Document doc, int offset, int startOffset)
        {
            // A line whose remaining text is just a backtick continues onto the next line, so the
            // clicked line may be one below the statement start.
            if (IsBackTickLine(doc, startOffset))
            {
                /*
                 * For backtrick:
                 *      When the user placed breakpoint at the N line we have:
                 *              documentline.lineNumber == targetposition.line AND statementStartPosition.line = N+1
                 *  OR         documentline.lineNumber + 1 == targetposition.line AND statementStartPosition.line = N+1
                 */
                var line = doc.OffsetToPosition(offset);
                return (line.Line == doc.OffsetToPosition(startOffset).Line ||
                        line.Line == doc.OffsetToPosition(startOffset).Line + 1);
            }

            var _line = doc.OffsetToPosition(offset);
            return _line.Line == doc.OffsetToPosition(startOffset).Line;
        }

        /// <summary>
        /// True when the text from the offset to the end of its line, with leading blanks removed,
        /// is exactly one backtick.
        /// </summary>
        public static bool IsBackTickLine(Document doc, int startOffset)
        {
            var line = doc.OffsetToPosition(startOffset);

            return
                string.Equals(
                    doc.Lines[line.Line].Text.Substring(line.Character).TrimStart().ToString(),
                    "`");
        }

        /// <summary>
        /// Gets the real offset.
        /// </summary>
        /// <param name="doc">Source document.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="forward">if set to <c>true</c> if will be search forward.</param>
        /// <returns>Real offset.</returns>
        private static int TrimLineTerminator(Document doc, int offset, bool forward)
        {
            return TrimLineTerminator(doc.GetTextStream(offset), forward);
        }

        /// <summary>
        /// Moves past consecutive newline characters in the given direction and returns the offset
        /// reached. The stream position is left there for the caller.
        /// </summary>
        private static int TrimLineTerminator(TextStream ts, bool forward)
        {
            if (forward)
            {
                while (ts.PeekCharacter() == '\n') ts.ReadCharacter();
            }
            else
            {
                while (ts.PeekCharacterReverse() == '\n') ts.ReadCharacterReverse();
            }
            return ts.Offset;
        }

        /// <summary>
        /// Checkes the given start offset and corrects it if required.
        /// </summary>
        /// <param name="startOffset">Offset to check.</param>
        /// <param name="ts">Text stream.</param>
        /// <returns><c>true</c> when offset is allowed to be a breakpoint; else false.</returns>
        private static bool CheckAndCorrectStartOffset(ref int startOffset, TextStream ts)
        {
            IToken t = ts.Token;
            string text = ts.TokenText;
            // The start offset is snapped to the token start even when the method then returns
            // false.
            startOffset = ts.Token.StartOffset;
            
            // A start inside comments, strings, here-strings or on a line terminator is not an
            // executable statement.
            if (t.Key == "LineTerminatorToken" ||
                t.Key == "CommentDefaultToken" ||
                t.Key == "HereStringEndToken" ||
                t.Key == "HereStringDefaultToken" ||
                t.Key == "StringDefaultToken" ||
                t.Key == "StringDefaultToken" ||
                t.Key == "SingleQuoteStringEndToken" ||
                t.Key == "StringDefaultToken" ||
                t.Key == "DoubleQuoteStringEndToken" ||
                t.Key == "DoubleQuoteStringEscapedCharacterToken")
            {
                return false;
            }
            
            // Block openers, comments, and keywords that only introduce a clause are refused;
            // "else" must match exactly, the others only by prefix.
            if (text.Length == 0 || text.StartsWith("#") || text.StartsWith("{") ||
                text.StartsWith("filter", StringComparison.InvariantCultureIgnoreCase) ||
                text.StartsWith("param", StringComparison.InvariantCultureIgnoreCase) ||
                text.Equals("else", StringComparison.InvariantCultureIgnoreCase) ||
                text.StartsWith("trap", StringComparison.InvariantCultureIgnoreCase) ||
                text.StartsWith("finally", StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            // The stream is moved past any newlines after the token, then walked back over line
            // terminators and comment ends to the previous real token.
            startOffset = TrimLineTerminator(ts, true);
            do
            {
                // Nothing
            } while (ts.GoToPreviousNonWhitespaceToken() &&
                     ts.Token != null &&
                     (ts.Token.Key == "LineTerminatorToken" || ts.Token.Key == "CommentEndToken"));

            IToken endText = ts.Token;
            string endTextString = ts.TokenText;
            // If the previous real token is a comma or a binary operator, this line continues the
            // previous expression and is not a statement start.
            if (((endText.Key == "DefaultToken") && (endTextString == ",")) ||
                ((endText.Key == "OperatorToken") && (!IsUnaryOperatorToken(endTextString))))
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Goes to command separator.
        /// </summary>
        /// <param name="doc">Source document.</param>
        /// <param name="fromOffset">Start offset.</param>
        /// <param name="forward">if set to <c>true</c> chage direction of search.</param>
        /// <param name="withInLine">Checks if the found line contains the original one.</param>
        /// <returns>-1 on failure.</returns>
        public static int GotoCommandSeparatorOffset(Document doc, int fromOffset, bool forward, bool withInLine)
        {
            // Returns the end of the nearest separator token in the chosen direction, or the
            // document end or start when none is found.
            TextStream ts = doc.GetTextStream(fromOffset);
            int resultOffset = -1;
            int[] searchTokenTypes;
            if (forward)
            {
                searchTokenTypes = new[] { 
                            idCloseBrace,
                            idLineTerminator,
                            idPipeline,
                            idCmdDividers,
                            idCommentStart,
                            idCommentBlockStart
                        };
            }
            else
            {
                // Going backwards, string, comment and region ends also count as boundaries so a
                // statement never starts inside them; a pipe does not, as the debugger stops only
                // at a pipeline's first command.
                searchTokenTypes = new[] { 
                            idOpenBrace, 
                            idLineTerminator,
                            idCmdDividers,
                            idStringEnd,
                            idCommentEnd,
                            idStringEndv2,
                            idOpenRegionTagEnd,
                            idEndRegionTagEnd,
                            idCommentBlockEnd
                        };
            }
            if (forward ? ts.GoToNextTokenWithID(searchTokenTypes) : ts.GoToPreviousTokenWithID(searchTokenTypes))
            {
                // A separator just after a hyphen-backtick token is a line continuation, so the
                // search goes on from that token.
                bool lineContinues = ts.PeekTokenReverse() != null && ts.PeekTokenReverse().Key == "HyphenBackTick";
                resultOffset = lineContinues ? 
                    GotoCommandSeparatorOffset(doc, forward ? ts.Token.StartOffset : ts.Token.StartOffset, forward, withInLine) 
                    : ts.Token.EndOffset;
                // If the token found is whitespace, the result moves back to the end of the
                // previous non-whitespace token.
                if (ts.Token.IsWhitespace && ts.GoToPreviousNonWhitespaceToken())
                {
                    resultOffset = ts.Token.EndOffset;
                }
            }
            else
            {
                resultOffset = forward ? doc.Lines[doc.Lines.Count - 1].EndOffset : 0;
            }
            ts = doc.GetTextStream(resultOffset);

            // Checks whether it is correct offset
            if (!withInLine)
            {
                return resultOffset;
            }
            DocumentPosition position = doc.OffsetToPosition(resultOffset);
            if (position.Line == doc.OffsetToPosition(fromOffset).Line)
            {
                return resultOffset;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Checkes whether the passed <see paramref="tokenText"/> is unary operator.
        /// </summary>
        /// <param name="tokenText">Token text.</param>
        private static bool IsUnaryOperatorToken(string tokenText)
        {
            // Only "++" and "--" count as unary, so a line may begin after them; every other
            // operator joins the lines.
            switch (tokenText)
            {
                case "++":
                case "--":
                    return true;
                default:
                    return false;
            }
        }
    }
}
