/*
 * Tracks the script debugger's state for SDK callers by translating eight debugger manager events
 * into four DebuggerState values. It raises DebuggerStateChanged only when the value actually
 * changes. The call stack is held by a CallStackProvider that listens to that same event, so
 * call-stack updates follow the state notifications.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using FenreRix.ScriptEditor;
using FenreRix.ScriptEditor.Shared;
using FenreRix.ScriptEditor.Shared.Debugger;
using FenreRix.Engine.Shell;

namespace FenreRix.SDK
{
    /// <summary>
    /// Represents the current script debug context.
    /// </summary>
    public class DebugContext
    {
        readonly IDebuggerManager _debuggerManager;
        readonly CallStackProvider _callStackProvider;

        /// <summary>
        /// Gets the current state of the script debugger.
        /// </summary>
        public DebuggerState DebuggerState { get; private set; }

        /// <summary>
        /// A script debugger state was changed.
        /// </summary>
        public event EventHandler DebuggerStateChanged;

        /// <summary>
        /// Gets script debug call stack items.
        /// </summary>
        public CallStackItem[] CallStack
        {
            get
            {
                return _callStackProvider.Items;
            }
        }

        internal DebugContext()
        {
            _debuggerManager = Main.Instance.GetDebuggerManager();
            _debuggerManager.NestedCompleted += (s, ea) => SetDebuggerState(DebuggerState.Paused, ea);
            _debuggerManager.NestedFailed += (s, ea) => SetDebuggerState(DebuggerState.Paused, ea);
            _debuggerManager.NestedStarted += (s, ea) => SetDebuggerState(DebuggerState.ExecWhenPaused, ea);
            _debuggerManager.ScriptCompleted += (s, ea) => SetDebuggerState(DebuggerState.Stopped, ea);
            _debuggerManager.ScriptFailed += (s, ea) => SetDebuggerState(DebuggerState.Stopped, ea);
            _debuggerManager.ScriptResumed += (s, ea) => SetDebuggerState(DebuggerState.Running, ea);
            _debuggerManager.ScriptStarted += (s, ea) => SetDebuggerState(DebuggerState.Running, ea);
            _debuggerManager.ScriptSuspended += (s, ea) => SetDebuggerState(DebuggerState.Paused, ea);
            // Created after the subscriptions above; its constructor subscribes to
            // DebuggerStateChanged, and that handler is what refreshes CallStack.
            _callStackProvider = new CallStackProvider(this);
        }

        void SetDebuggerState(DebuggerState newState, EventArgs args)
        {
            // Repeated events for the same state raise nothing. For example, ScriptSuspended
            // followed by NestedCompleted both map to Paused, so only the first one notifies. The
            // state is updated even when no handler is attached.
            if (DebuggerState != newState)
            {
                DebuggerState = newState;
                if (DebuggerStateChanged != null)
                {
                    MonadShell.CreateDefaultRunspace(false);
                    // Handlers receive ScriptEditorFactory.CurrentInstance as sender, not this
                    // DebugContext, along with the debugger manager's own event arguments.
                    DebuggerStateChanged(ScriptEditorFactory.CurrentInstance, args);
                }
            }
        }
    }
}
