// Stand-in for Windows PowerShell's System.Management.Automation: the runspace debugger and its
// breakpoints. The helper program's runspace stops at breakpoints; its DebuggerStop and
// BreakpointUpdated come here as requests, are raised as events, and the ResumeAction goes back.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation
{
    public enum DebuggerResumeAction { Continue, StepInto, StepOut, StepOver, Stop }

    public enum BreakpointUpdateType { Set, Removed, Enabled, Disabled, HitCountUpdated }

    public enum VariableAccessMode { Read, Write, ReadWrite }

    public abstract class Breakpoint
    {
        internal Breakpoint(int id, string script) { Id = id; Script = script; }
        public int Id { get; }
        public string Script { get; }
        public bool Enabled { get; internal set; }
        public int HitCount { get; internal set; }
        public ScriptBlock Action { get; internal set; }
    }

    public class LineBreakpoint : Breakpoint
    {
        internal LineBreakpoint(int id, string script, int line, int column) : base(id, script) { Line = line; Column = column; }
        public int Line { get; }
        public int Column { get; }
        public override string ToString() => Column == 0 ? "Line breakpoint on '" + Script + ":" + Line + "'" : "Line breakpoint on '" + Script + ":" + Line + ", " + Column + "'";
    }

    public class CommandBreakpoint : Breakpoint
    {
        internal CommandBreakpoint(int id, string script, string command) : base(id, script) { Command = command; }
        public string Command { get; }
        public override string ToString() => "Command breakpoint on '" + Command + "'";
    }

    public class VariableBreakpoint : Breakpoint
    {
        internal VariableBreakpoint(int id, string script, string variable, VariableAccessMode mode) : base(id, script) { Variable = variable; AccessMode = mode; }
        public string Variable { get; }
        public VariableAccessMode AccessMode { get; }
        public override string ToString() => "Variable breakpoint on '$" + Variable + "' (" + AccessMode + " access)";
    }

    public class DebuggerStopEventArgs : EventArgs
    {
        public DebuggerStopEventArgs(InvocationInfo invocationInfo, Collection<Breakpoint> breakpoints, DebuggerResumeAction resumeAction)
        {
            InvocationInfo = invocationInfo;
            Breakpoints = new ReadOnlyCollection<Breakpoint>(breakpoints ?? new Collection<Breakpoint>());
            ResumeAction = resumeAction;
        }
        public InvocationInfo InvocationInfo { get; }
        public ReadOnlyCollection<Breakpoint> Breakpoints { get; }
        public DebuggerResumeAction ResumeAction { get; set; }
    }

    public class BreakpointUpdatedEventArgs : EventArgs
    {
        public BreakpointUpdatedEventArgs(Breakpoint breakpoint, BreakpointUpdateType updateType, int breakpointCount)
        {
            Breakpoint = breakpoint;
            UpdateType = updateType;
            BreakpointCount = breakpointCount;
        }
        public Breakpoint Breakpoint { get; }
        public BreakpointUpdateType UpdateType { get; }
        public int BreakpointCount { get; }
    }

    public class Debugger
    {
        /// <summary>
        /// The call stack while stopped, innermost frame last (as the engine keeps it); each frame has
        /// InvocationInfo and FunctionContext.CurrentPosition (File, StartLineNumber, StartColumnNumber, Text).
        /// </summary>
        private List<CallStackFrameInfo> _callStack = new List<CallStackFrameInfo>();
        internal int StopDepth;

        internal Debugger() { }

        public event EventHandler<DebuggerStopEventArgs> DebuggerStop;
        public event EventHandler<BreakpointUpdatedEventArgs> BreakpointUpdated;

        public bool InBreakpoint => StopDepth > 0;

        internal DebuggerResumeAction RaiseStop(InvocationInfo info, Collection<Breakpoint> breakpoints, List<CallStackFrameInfo> stack)
        {
            var outer = _callStack;
            _callStack = stack;
            try
            {
                var e = new DebuggerStopEventArgs(info, breakpoints, DebuggerResumeAction.Continue);
                DebuggerStop?.Invoke(this, e);
                return e.ResumeAction;
            }
            finally { _callStack = outer; }
        }

        internal void RaiseBreakpointUpdated(BreakpointUpdatedEventArgs e) => BreakpointUpdated?.Invoke(this, e);
    }

    internal class CallStackFrameInfo
    {
        public InvocationInfo InvocationInfo { get; set; }
        public FunctionContextInfo FunctionContext { get; set; }
        public string FunctionName { get; set; }
    }

    internal class FunctionContextInfo
    {
        public ScriptPositionInfo CurrentPosition { get; set; }
    }

    internal class ScriptPositionInfo
    {
        public string File { get; set; }
        public int StartLineNumber { get; set; }
        public int StartColumnNumber { get; set; }
        public string Text { get; set; }
        public override string ToString() => Text;
    }
}
