/*
 * Keeps a snapshot of the script debugger's call stack for the SDK. A CallStackProvider subscribes
 * to its DebugContext's DebuggerStateChanged event. On each change it checks whether the debugger
 * manager is suspended, clears the list and reads the runspace debugger's call-stack collection
 * through InternalBinder. It then builds CallStackItem objects with one of two loaders, chosen by
 * MonadShell.IsPowerShell30. Readers get copies through Items, all list access goes through one
 * lock, and Close detaches the handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using FenreRix.Engine.Shell;
using FenreRix.ScriptEditor;
using FenreRix.ScriptEditor.Shared;
using FenreRix.ScriptEditor.Shared.Debugger;

namespace FenreRix.SDK
{
    /// <summary>
    /// Represents one call stack element in script debugger.
    /// </summary>
    public class CallStackItem
    {
        /// <summary>
        /// Gets Line number of the command inside the script <see cref="ScriptName"></see>
        /// </summary>
        public int Line { get; private set; }

        /// <summary>
        /// Gets Column number of the command inside the script <see cref="ScriptName"></see>
        /// </summary>
        public int Column { get; private set; }

        /// <summary>
        /// Gets Script name where the command was invoked.
        /// </summary>
        public string ScriptName { get; private set; }

        /// <summary>
        /// Gets collection of invocation arguments.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> Arguments { get; private set; }

        /// <summary>
        /// Gets name script debugger command.
        /// </summary>
        public string InvocationName { get; private set; }

        /// <summary>
        /// Only code in this assembly creates items, and every property has a private setter set
        /// once here, so a CallStackItem does not change after a loader builds it.
        /// </summary>
        internal CallStackItem(string scriptName, int line, int column, string invocationName, IEnumerable<KeyValuePair<string, object>> arguments)
        {
            ScriptName = scriptName;
            Line = line;
            Column = column;
            Arguments = arguments;
            InvocationName = invocationName;
        }
    }
    internal class CallStackProvider
    {
        DebugContext _debugContext;
        /// <summary>
        /// Set by Close so that a second Close returns without touching the context, which is null
        /// by then.
        /// </summary>
        bool _disposed = false;
        readonly object _syncRoot = new object();
        readonly List<CallStackItem> _items = new List<CallStackItem>();

        internal CallStackProvider(DebugContext debugContext)
        {
            _debugContext = debugContext;
            _debugContext.DebuggerStateChanged += OnDebuggerStateChanged;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while the handler
        /// clears and refills the list.
        /// </summary>
        internal CallStackItem[] Items
        {
            get
            {
                lock (_syncRoot)
                    return _items.ToArray();
            }
        }
        /// <summary>
        /// Runs the action while holding _syncRoot; lock is reentrant, so nesting this call on the
        /// same thread does not block.
        /// </summary>
        void IvokeSyncInternalAction(Action action)
        {
            lock (_syncRoot)
                action();
        }

        internal void Close()
        {
            IvokeSyncInternalAction(() =>
                   {
                       if (_disposed) return;
                       _debugContext.DebuggerStateChanged -= OnDebuggerStateChanged;
                       _debugContext = null;
                       _disposed = true;
                   });
        }
        /// <summary>
        /// Prepends each frame, so the list is in the reverse of the collection's order: frames A,
        /// B, C give items C, B, A. Position data comes from the frame's
        /// FunctionContext.CurrentPosition, and that position's Text becomes the invocation name.
        /// </summary>
        void LoadPowershel30Callstack(ICollection callstackItemCollection)
        {
            foreach (var obj in callstackItemCollection)
            {
                InternalBinder CallStackFrame = new InternalBinder(obj);
                InvocationInfo ii = CallStackFrame.GetProperty("InvocationInfo") as InvocationInfo;
                InternalBinder FunctionContext = new InternalBinder(CallStackFrame.GetProperty("FunctionContext"));
                InternalBinder CurrentPosition = new InternalBinder(FunctionContext.GetProperty("CurrentPosition"));
                // Each frame takes the lock separately, so a read of Items during the rebuild can
                // return a partial list.
                IvokeSyncInternalAction(() =>
                       {
                           _items.Insert(0, new CallStackItem(CurrentPosition.GetProperty("File") as string,
                                                                    (int)CurrentPosition.GetProperty("StartLineNumber"),
                                                                    (int)CurrentPosition.GetProperty("StartColumnNumber"),
                                                                    CurrentPosition.GetProperty("Text").ToString(),
                                                                    ii.BoundParameters));
                       });
            }
        }

        /// <summary>
        /// Reads fields rather than properties, keeps the collection's order and skips frames whose
        /// InvocationInfo has no invocation name.
        /// </summary>
        void LoadPowershel20Callstack(ICollection callstackItemCollection)
        {
            foreach (var item in callstackItemCollection)
            {
                int columnNumber;
                InternalBinder callStackFrame = new InternalBinder(item);
                InvocationInfo ii = callStackFrame.GetField("InvocationInfo") as InvocationInfo;
                if (!string.IsNullOrEmpty(ii.InvocationName))
                {
                    int valueBreakPoint = ii.Line.IndexOf(ii.InvocationName);
                    // The column is the one-based position of the invocation name in the source
                    // line, or 1 when it is not found. For example, in "  Get-Foo -x 1" with name
                    // "Get-Foo", IndexOf gives 2 and the column is 3.
                    columnNumber = valueBreakPoint >= 0 ? valueBreakPoint + 1 : 1;

                    IvokeSyncInternalAction(() =>
                           {
                               // Takes the PositionMessage text after its first "+"; with no "+",
                               // IndexOf gives -1 and Substring(0) keeps the whole message.
                               _items.Add(new CallStackItem(ii.ScriptName,
                                                                    ii.ScriptLineNumber,
                                                                    columnNumber,
                                                                    ii.PositionMessage.Substring(ii.PositionMessage.IndexOf("+") + 1),
                                                                    ii.BoundParameters));
                           });
                }
            }
        }
        /// <summary>
        /// Rebuilds only while the debugger manager reports a stop (Suspended). In every other state the
        /// previous snapshot is left as it was.
        /// </summary>
        void OnDebuggerStateChanged(object sender, EventArgs args)
        {
            IDebuggerManager debuggerManager = Main.Instance.GetDebuggerManager();
            if (debuggerManager.State != ShellExecutingState.Suspended) return;
            // Cleared before the collection is read, so Items is empty until the loader adds
            // frames, and stays empty if the field cannot be read.
            IvokeSyncInternalAction(() => _items.Clear());
            // Reads a non-public field of the debugger shell's runspace debugger, so this depends on
            // the field having this name.
            InternalBinder runspaceDebugger = new InternalBinder(debuggerManager.Shell.Runspace.Debugger);
            ICollection callStackList = runspaceDebugger.GetField("_callStack") as ICollection;
            if (callStackList == null) return;

            try
            {
                // The 3.0 loader reads frame properties and the 2.0 loader reads frame fields.
                if (!MonadShell.IsPowerShell30)
                {
                    LoadPowershel20Callstack(callStackList);
                }
                else
                {
                    LoadPowershel30Callstack(callStackList);
                }
            }
            catch (Exception ex)
            {
                Logger.StaticLogError(ex);
                // A failure part-way through clears the list so no half-built stack remains; the
                // error is logged and not rethrown.
                IvokeSyncInternalAction(() => _items.Clear());
            }
        }
    }
}
