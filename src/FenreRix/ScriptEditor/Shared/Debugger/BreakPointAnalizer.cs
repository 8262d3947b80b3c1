/*
 * Decides, at each PowerShell debugger stop, whether the editor should suspend, skip the stop, or
 * change how execution resumes. Initialize(args) stores the stop event and sets its resume action
 * to StepInto. The query methods turn the stop's InvocationInfo into a zero-based editor position
 * and check it against the breakpoints that BreakpointManager holds for the control's file and
 * line. A saved user resume choice lets execution step through later breakpoints on the same line
 * and then reapply that choice.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Management.Automation;

using FenreRix.Engine;
using FenreRix.Engine.Shared;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    internal class BreakPointAnalizer
    {
        private PSSyntaxEditorControl _control;
        private DebuggerStopEventArgs _args;

        public DebuggerResumeAction ResumeAction { get { return _args.ResumeAction; } set { _args.ResumeAction = value; } }

        /// <summary>
        /// Holds the resume action that was replaced by a forced StepInto; Enable marks that a
        /// search for later breakpoints on the current line is in progress.
        /// </summary>
        DisablableValue<DebuggerResumeAction> _prevUserState = new DisablableValue<DebuggerResumeAction>();
        private BreakpointManager BreakpointManager { get; set; }
        internal IEnumerable<string> ExceptionFilePaths { get; set; }

        internal BreakPointAnalizer(PSSyntaxEditorControl control, BreakpointManager breakpointManager)
        {
            _control = control;
            BreakpointManager = breakpointManager;
            ExceptionFilePaths = new List<string>();
        }

        internal void Initialize(DebuggerStopEventArgs args)
        {
            _args = args;
            // StepInto is the default for every new stop, so the debugger halts again at the next
            // statement unless something later overrides it.
            _args.ResumeAction = DebuggerResumeAction.StepInto;
        }

        internal void Initialize(PSSyntaxEditorControl control)
        {
            _control = control;
        }

        internal void CorrectResumeIfLineContainsOtherBreakpoints()
        {
            // Only a non-StepInto choice is saved and replaced, so that a later breakpoint further
            // right on the same line is still reached; RestoreUserAnswer reapplies the saved
            // action afterwards.
            if (_args.ResumeAction != DebuggerResumeAction.StepInto && IsLineContainsOtherBP()) {
                _prevUserState = new DisablableValue<DebuggerResumeAction>(true, _args.ResumeAction);
                _args.ResumeAction = DebuggerResumeAction.StepInto;
            }
        }

        internal bool NeedSuspend()
        {
            // Suspends when the line has no editor breakpoint, when the stop came from a non-line
            // breakpoint, or when the stop is internal, covered by an editor breakpoint span, or
            // not part of a same-line search, provided the offset is allowed.
            return !IsLineContainsBP() || ((IsSEInternalBreakPoint() || IsOurBreakPoint() || !_prevUserState.Enable) && IsOffsetBreakPointAllowed()) || !IsLineOrNullBreakPoint();
        }

        internal bool IsSkipBreakPoint()
        {
            return InSearchNextBreakpointInCurrentLine() || !IsLineBreakPointAllowed();
        }

        internal SEPosition GetPosition()
        {
            var ii = _args.InvocationInfo;
            return new SEPosition(_control.Document, ii.ScriptLineNumber - 1, ii.OffsetInLine - 1);
        }

        internal bool IsInternalDebug()
        {
            var ii = _args.InvocationInfo;
            // A stop with no script name counts as internal.
            if (String.IsNullOrEmpty(ii.ScriptName))
                return true;

            // A path comparison that throws is logged and counted as no match.
            return ExceptionFilePaths.Where((x) => {
                try {
                    return ScriptUtils.IsEqualsPath(ii.ScriptName, x);
                }
                catch (Exception e) {
                    Logger.StaticLogError(e);
                    return false;
                }
            }).Count() > 0;
        }

        internal void ForgetUserAnswer()
        {
            _prevUserState.Enable = false;
        }

        internal void RestoreUserAnswer()
        {
            // Turns off the saved state before reapplying its value.
            _prevUserState.Enable = false;
            ResumeAction = _prevUserState.Value;
        }

        internal void SetContinueUserAnswer()
        {
            _prevUserState = new DisablableValue<DebuggerResumeAction>(true, DebuggerResumeAction.Continue);
        }

        private bool InSearchNextBreakpointInCurrentLine()
        {
            return _prevUserState.Enable && IsLineContainsOtherBP();
        }

        private bool IsSEInternalBreakPoint()
        {
            // Only the first breakpoint in the event is compared by Id.
            return IsContainsBreakpoints(_args) && BreakpointManager.AllInternalBreakPointBPs.Where((x) => { return x.Id == _args.Breakpoints[0].Id; }).Count() > 0;
        }

        private bool IsLineOrNullBreakPoint()
        {
            return !IsContainsBreakpoints(_args) || _args.Breakpoints[0] is LineBreakpoint;
        }

        private static bool IsContainsBreakpoints(DebuggerStopEventArgs args)
        {
            return args.Breakpoints != null && args.Breakpoints.Count != 0;
        }

        private bool IsOffsetBreakPointAllowed()
        {
            return PSSyntaxEditorScriptPreprocessor.IsOffsetBreakPointAllowed(_control.Document, GetPosition().Offset);
        }

        private bool IsLineBreakPointAllowed()
        {
            return PSSyntaxEditorScriptPreprocessor.IsLineBreakPointAllowed(_control.Document, _args.InvocationInfo.ScriptLineNumber - 1);
        }

        private bool IsOurBreakPoint()
        {
            var pos = GetPosition();
            var bps = BreakpointManager.GetBreakpointsForFileAndLine(_control.ActualFileName, _control.Document, pos.Line);
            // Both span ends are inclusive: a breakpoint spanning 4 to 9 matches offsets 4 through
            // 9.
            bps = bps.Where((x) => x.startOffset <= pos.Offset && x.endOffset >= pos.Offset).ToList();
            return bps.Count() > 0;
        }

        private bool IsLineContainsBP()
        {
            var pos = GetPosition();
            var bps = BreakpointManager.GetBreakpointsForFileAndLine(_control.ActualFileName, _control.Document, pos.Line);
            return bps.Count() > 0;
        }

        private bool IsLineContainsOtherBP()
        {
            var pos = GetPosition();
            var bps = BreakpointManager.GetBreakpointsForFileAndLine(_control.ActualFileName, _control.Document, pos.Line);
            // Only breakpoints that start strictly after the current offset count as other
            // breakpoints.
            bps = bps.Where((x) => x.startOffset > pos.Offset).ToList();
            return bps.Count() > 0;
        }
    }
}
