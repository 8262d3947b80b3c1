/*
 * Implements a PowerShell host for a window with no console: the PSHost subclass hands out a user
 * interface whose every write is wrapped in a HostWriteParameter and passed to a
 * MonadHostCallback, unless IgnoreOutput is set. Line writes append Environment.NewLine before
 * sending, plain writes send the text as given, and coloured writes also carry both colours. Reads
 * and prompts answer null, except choice prompts, which return the default, and the raw interface
 * reports one stored size for all its buffer and window sizes and never has a key. The host also
 * keeps a stack of pushed runspaces whose top is its Runspace. Two interfaces describe a runspace
 * with its debugger stops and the session state read from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Threading;

namespace FenreRix.Engine.Shell.Host
{
    /// <summary>
    /// Receives what the host has to show: written text, clear requests, debug stops.
    /// </summary>
    public delegate void MonadHostCallback(HostCallbackParameter param);

    /// <summary>
    /// The kind of request a HostCallbackParameter carries; a receiver reads it from Type to choose
    /// how to handle the request.
    /// </summary>
    public enum HostCallbackParameterTypeEnum
    {
        Write,
        ClearOutput,
        Debug
    }

    /// <summary>
    /// Which stream a write came from: MonadHostUIBase maps its five line writers onto these one to
    /// one, and Write, with or without colours, onto Output.
    /// </summary>
    public enum HostWriteTypeEnum
    {
        Output,
        Error,
        Warning,
        Debug,
        Verbose
    }

    /// <summary>
    /// One request from the host to its window; Type tells which.
    /// </summary>
    public abstract class HostCallbackParameter : EventArgs
    {
        /// <summary>
        /// Fixed per subclass, so a receiver can switch on it before casting; HostWriteParameter
        /// returns Write.
        /// </summary>
        public abstract HostCallbackParameterTypeEnum Type { get; }
    }

    /// <summary>
    /// Text written by the session. Colours are null unless the script chose them.
    /// </summary>
    public class HostWriteParameter : HostCallbackParameter
    {
        /// <summary>
        /// The text is kept unchanged; a line write arrives here already ending in
        /// Environment.NewLine.
        /// </summary>
        public HostWriteParameter(HostWriteTypeEnum writeType, string text, ConsoleColor? foreground, ConsoleColor? background)
        {
            WriteType = writeType;
            Text = text;
            Foreground = foreground;
            Background = background;
        }

        public override HostCallbackParameterTypeEnum Type
        {
            get { return HostCallbackParameterTypeEnum.Write; }
        }

        public HostWriteTypeEnum WriteType { get; private set; }
        public string Text { get; private set; }
        public ConsoleColor? Foreground { get; private set; }
        public ConsoleColor? Background { get; private set; }
    }

    /// <summary>
    /// A PSHost that hands all output to its callback; it can push a remote runspace.
    /// </summary>
    public abstract class MonadHostBase : PSHost
    {
        /// <summary>
        /// Created once per host object, so InstanceId stays the same for the host's whole life.
        /// </summary>
        private readonly Guid m_InstanceId = Guid.NewGuid();
        private readonly MonadHostUIBase m_UI;
        /// <summary>
        /// Runspaces given to PushRunspace, the most recent on top; nothing here opens, closes or
        /// disposes them.
        /// </summary>
        private readonly Stack<Runspace> m_Pushed = new Stack<Runspace>();

        protected MonadHostBase(MonadHostCallback callback, MonadHostUIBase ui)
        {
            m_UI = ui;
        }

        public override Version Version
        {
            get { return new Version(1, 0); }
        }

        public override Guid InstanceId
        {
            get { return m_InstanceId; }
        }

        public override PSHostUserInterface UI
        {
            get { return m_UI; }
        }

        /// <summary>
        /// Read at each call from the calling thread, so the culture is that thread's at that
        /// moment.
        /// </summary>
        public override CultureInfo CurrentCulture
        {
            get { return Thread.CurrentThread.CurrentCulture; }
        }

        public override CultureInfo CurrentUICulture
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
        }

        /// <summary>
        /// The exit code a script asks for is not acted on; the call simply returns.
        /// </summary>
        public override void SetShouldExit(int exitCode)
        {
        }

        /// <summary>
        /// Nested prompts are neither entered nor left, so a request for one returns at once.
        /// </summary>
        public override void EnterNestedPrompt()
        {
        }

        public override void ExitNestedPrompt()
        {
        }

        public override void NotifyBeginApplication()
        {
        }

        public override void NotifyEndApplication()
        {
        }

        public void PushRunspace(Runspace runspace)
        {
            m_Pushed.Push(runspace);
        }

        /// <summary>
        /// Popping an empty stack does nothing, so an extra pop does not throw.
        /// </summary>
        public void PopRunspace()
        {
            if (m_Pushed.Count > 0)
            {
                m_Pushed.Pop();
            }
        }

        /// <summary>
        /// MonadShell.Debugger_Availability reads this and reports the session's debugger
        /// unavailable while any runspace is pushed.
        /// </summary>
        public bool IsRunspacePushed
        {
            get { return m_Pushed.Count > 0; }
        }

        /// <summary>
        /// The pushed runspace, or null.
        /// </summary>
        public Runspace Runspace
        {
            // Peek gives the most recently pushed runspace; with two pushed and one popped, the
            // first pushed is returned again.
            get { return m_Pushed.Count > 0 ? m_Pushed.Peek() : null; }
        }
    }

    /// <summary>
    /// The host's user interface: every write goes to the callback as a HostWriteParameter.
    /// Prompts are answered with nothing (the window has no input dialog).
    /// </summary>
    public abstract class MonadHostUIBase : PSHostUserInterface
    {
        /// <summary>
        /// May be null; Send then discards every write.
        /// </summary>
        private readonly MonadHostCallback m_Callback;
        private readonly MonadHostRowUIBase m_RawUI;

        protected MonadHostUIBase(MonadHostCallback callback, MonadHostRowUIBase rawUI)
        {
            m_Callback = callback;
            m_RawUI = rawUI;
        }

        /// <summary>
        /// While set, nothing written reaches the callback (for the editor's own commands).
        /// </summary>
        public bool IgnoreOutput { get; set; }

        public override PSHostRawUserInterface RawUI
        {
            get { return m_RawUI; }
        }

        /// <summary>
        /// Appends Environment.NewLine and sends with no colours; a null text sends just the
        /// newline, since concatenation treats null as empty.
        /// </summary>
        protected void _InternalWriteLine(HostWriteTypeEnum type, string text)
        {
            Send(type, text + Environment.NewLine, null, null);
        }

        /// <summary>
        /// The one path every write takes to the callback, which is invoked synchronously on the
        /// writing thread; no parameter object is built while output is ignored or there is no
        /// callback.
        /// </summary>
        private void Send(HostWriteTypeEnum type, string text, ConsoleColor? foreground, ConsoleColor? background)
        {
            if (!IgnoreOutput && m_Callback != null)
            {
                m_Callback(new HostWriteParameter(type, text, foreground, background));
            }
        }

        /// <summary>
        /// No input is read; a caller asking for a line gets null.
        /// </summary>
        public override string ReadLine()
        {
            return null;
        }

        public override SecureString ReadLineAsSecureString()
        {
            return null;
        }

        public override void Write(string value)
        {
            Send(HostWriteTypeEnum.Output, value, null, null);
        }

        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            Send(HostWriteTypeEnum.Output, value, foregroundColor, backgroundColor);
        }

        public override void WriteLine(string value)
        {
            _InternalWriteLine(HostWriteTypeEnum.Output, value);
        }

        public override void WriteErrorLine(string value)
        {
            _InternalWriteLine(HostWriteTypeEnum.Error, value);
        }

        public override void WriteDebugLine(string message)
        {
            _InternalWriteLine(HostWriteTypeEnum.Debug, message);
        }

        /// <summary>
        /// Progress records are dropped; nothing reaches the callback.
        /// </summary>
        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
        }

        public override void WriteVerboseLine(string message)
        {
            _InternalWriteLine(HostWriteTypeEnum.Verbose, message);
        }

        public override void WriteWarningLine(string message)
        {
            _InternalWriteLine(HostWriteTypeEnum.Warning, message);
        }

        /// <summary>
        /// Returns null instead of a dictionary of answers, so a caller asking for field values
        /// receives none.
        /// </summary>
        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            return null;
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            return null;
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName,
            PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            return null;
        }

        /// <summary>
        /// Returns the default index unchanged, so a confirmation takes its default; with a
        /// defaultChoice of -1 the caller gets -1.
        /// </summary>
        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            return defaultChoice;
        }
    }

    /// <summary>
    /// The raw user interface: a fixed buffer size, no cursor and no keyboard.
    /// </summary>
    public abstract class MonadHostRowUIBase : PSHostRawUserInterface
    {
        protected MonadHostCallback _callback;
        /// <summary>
        /// One size serves buffer, window, maximum window and maximum physical window; setting
        /// BufferSize or WindowSize changes what all four report.
        /// </summary>
        private Size m_BufferSize;

        protected MonadHostRowUIBase(MonadHostCallback callback, Size bufferSize)
        {
            _callback = callback;
            m_BufferSize = bufferSize;
        }

        /// <summary>
        /// Values set by the session are kept and read back, but nothing is moved or drawn.
        /// </summary>
        public override Coordinates CursorPosition { get; set; }
        public override Coordinates WindowPosition { get; set; }
        public override int CursorSize { get; set; }
        public override string WindowTitle { get; set; }

        public override Size BufferSize
        {
            get { return m_BufferSize; }
            set { m_BufferSize = value; }
        }

        public override Size WindowSize
        {
            get { return m_BufferSize; }
            set { m_BufferSize = value; }
        }

        public override Size MaxWindowSize
        {
            get { return m_BufferSize; }
        }

        public override Size MaxPhysicalWindowSize
        {
            get { return m_BufferSize; }
        }

        /// <summary>
        /// There is no keyboard, so no key is ever available, and ReadKey throws instead of
        /// waiting.
        /// </summary>
        public override bool KeyAvailable
        {
            get { return false; }
        }

        public override KeyInfo ReadKey(ReadKeyOptions options)
        {
            // The PromptingException goes back to the caller, so a command that waits for a key
            // fails rather than blocking.
            throw new PromptingException("The host has no keyboard input.");
        }

        public override void FlushInputBuffer()
        {
        }

        /// <summary>
        /// Buffer writes are dropped, and GetBufferContents returns an empty 0 by 0 array, so
        /// nothing written can be read back.
        /// </summary>
        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
        {
        }

        public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
        {
        }

        public override BufferCell[,] GetBufferContents(Rectangle rectangle)
        {
            return new BufferCell[0, 0];
        }

        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
        {
        }
    }

    /// <summary>
    /// A shell as the debugger and IntelliSense see it: its runspace, its session and its stops.
    /// </summary>
    public interface IMonadHostRunspace
    {
        /// <summary>
        /// The runspace whose session state and debugger the consumers of this interface use.
        /// </summary>
        Runspace Runspace { get; }
        IPSExecutionContext PSExecutionContext { get; }
        /// <summary>
        /// Raised when the runspace's debugger stops; MonadHostRunspace adds and removes handlers
        /// straight on the debugger's DebuggerStop.
        /// </summary>
        event EventHandler<DebuggerStopEventArgs> Runspace_DebuggerStop;
    }

    /// <summary>
    /// What the session holds: variables, functions, aliases, drives, items. Read while the
    /// runspace is free or stopped at a breakpoint.
    /// </summary>
    public interface IPSExecutionContext
    {
        /// <summary>
        /// Keyed by variable name; PSExecutionContext builds it with case-insensitive keys, and a
        /// later entry with a name already seen replaces the earlier one.
        /// </summary>
        IDictionary<string, PSVariable> AllVariables { get; }
        /// <summary>
        /// Each variable wrapped in a PSObject (its Value property holds the value).
        /// </summary>
        IDictionary<string, PSObject> AllVariablesEx { get; }
        /// <summary>
        /// Only the variables of the given scope; PSExecutionContext quotes the scope text and
        /// passes it to Get-Variable -Scope, e.g. "global" or "1".
        /// </summary>
        IDictionary<string, PSVariable> GetPSVariablesAtScope(string scope);
        IDictionary<string, CommandInfo> AllFunctions { get; }
        IDictionary<string, CommandInfo> AllAliases { get; }
        IEnumerable<PSDriveInfo> PSDrives { get; }
        /// <summary>
        /// PSExecutionContext passes path with -LiteralPath, so wildcard characters in it are taken
        /// literally; recurse adds -Recurse.
        /// </summary>
        Collection<PSObject> GetChildItems(string path, bool recurse);
    }
}
