// Stand-in for Windows PowerShell's System.Management.Automation.Runspaces: a runspace is a helper
// program (stubs/PowerShellHost) holding a real PowerShell runspace; a pipeline's commands run there,
// and its states, output and errors come back as events raised on a thread of the pipeline's own.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Host;
using System.Threading;

namespace System.Management.Automation.Runspaces
{
    public enum RunspaceState { BeforeOpen, Opening, Opened, Closed, Closing, Broken, Disconnecting, Disconnected, Connecting }
    public enum RunspaceAvailability { None, Available, AvailableForNestedCommand, Busy, RemoteDebug }
    public enum PSThreadOptions { Default, UseNewThread, ReuseThread, UseCurrentThread }
    public enum PipelineState { NotStarted, Running, Stopping, Stopped, Completed, Failed, Disconnected }

    [Flags]
    public enum PipelineResultTypes { None = 0, Output = 1, Error = 2, Warning = 3, Verbose = 4, Debug = 5, Information = 6, All = 7, Null = 8 }

    public sealed class RunspaceStateInfo
    {
        internal RunspaceStateInfo(RunspaceState state, Exception reason) { State = state; Reason = reason; }
        public RunspaceState State { get; }
        public Exception Reason { get; }
        public override string ToString() => State.ToString();
    }

    public sealed class RunspaceStateEventArgs : EventArgs
    {
        internal RunspaceStateEventArgs(RunspaceStateInfo info) { RunspaceStateInfo = info; }
        public RunspaceStateInfo RunspaceStateInfo { get; }
    }

    public sealed class RunspaceAvailabilityEventArgs : EventArgs
    {
        internal RunspaceAvailabilityEventArgs(RunspaceAvailability a) { RunspaceAvailability = a; }
        public RunspaceAvailability RunspaceAvailability { get; }
    }

    public sealed class PipelineStateInfo
    {
        internal PipelineStateInfo(PipelineState state, Exception reason) { State = state; Reason = reason; }
        public PipelineState State { get; }
        public Exception Reason { get; }
    }

    public sealed class PipelineStateEventArgs : EventArgs
    {
        internal PipelineStateEventArgs(PipelineStateInfo info) { PipelineStateInfo = info; }
        public PipelineStateInfo PipelineStateInfo { get; }
    }

    public abstract class RunspaceConnectionInfo
    {
        public abstract string ComputerName { get; set; }
    }

    public class RunspaceConfiguration
    {
        protected RunspaceConfiguration() { }
        public static RunspaceConfiguration Create() => new RunspaceConfiguration();
    }

    public class InitialSessionState
    {
        protected InitialSessionState() { }
        /// <summary>
        /// All three factories return the same empty object in this stub. In PowerShell, Create
        /// gives an empty session state, while CreateDefault and CreateDefault2 load built-in
        /// commands.
        /// </summary>
        public static InitialSessionState Create() => new InitialSessionState();
        public static InitialSessionState CreateDefault() => new InitialSessionState();
        public static InitialSessionState CreateDefault2() => new InitialSessionState();
        public ApartmentState ApartmentState { get; set; } = ApartmentState.Unknown;
        public PSThreadOptions ThreadOptions { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() => new Runspace(null, null, null);
        public static Runspace CreateRunspace(PSHost host) => new Runspace(host, null, null);
        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration) => new Runspace(null, runspaceConfiguration, null);
        public static Runspace CreateRunspace(PSHost host, RunspaceConfiguration runspaceConfiguration) => new Runspace(host, runspaceConfiguration, null);
        public static Runspace CreateRunspace(InitialSessionState initialSessionState) => new Runspace(null, null, initialSessionState);
        public static Runspace CreateRunspace(PSHost host, InitialSessionState initialSessionState) => new Runspace(host, null, initialSessionState);
    }

    public class Runspace : IDisposable
    {
        static readonly Version EngineVersion = new Version(7, 6, 10);
        readonly object _lock = new object();
        HelperConnection _helper;
        Pipeline _running;
        RunspaceAvailability _availability = RunspaceAvailability.None;

        internal Runspace(PSHost host, RunspaceConfiguration rc, InitialSessionState iss)
        {
            Host = host;
            RunspaceConfiguration = rc ?? RunspaceConfiguration.Create();
            InitialSessionState = iss ?? InitialSessionState.CreateDefault();
            RunspaceStateInfo = new RunspaceStateInfo(RunspaceState.BeforeOpen, null);
            SessionStateProxy = new SessionStateProxy(this);
        }

        /// <summary>
        /// This is one static value shared by every thread in this stub. PowerShell keeps the
        /// default runspace per thread, so here a runspace set on one thread is seen on all others.
        /// </summary>
        public static Runspace DefaultRunspace { get; set; }

        internal PSHost Host { get; }
        internal HelperConnection Helper => _helper;
        public Guid InstanceId { get; } = Guid.NewGuid();
        public Version Version => EngineVersion;
        public RunspaceConfiguration RunspaceConfiguration { get; }
        public InitialSessionState InitialSessionState { get; }
        /// <summary>
        /// Setting ApartmentState or ThreadOptions has no effect in this stub, and the runspace
        /// does not copy either value from its InitialSessionState. In PowerShell they choose the
        /// thread, and its COM apartment, that pipelines run on.
        /// </summary>
        public ApartmentState ApartmentState { get; set; } = ApartmentState.Unknown;
        public PSThreadOptions ThreadOptions { get; set; }
        public RunspaceStateInfo RunspaceStateInfo { get; private set; }
        public RunspaceAvailability RunspaceAvailability => _availability;
        public Debugger Debugger { get; } = new Debugger();
        public SessionStateProxy SessionStateProxy { get; }
        public RunspaceConnectionInfo ConnectionInfo => null;

        public event EventHandler<RunspaceStateEventArgs> StateChanged;
        public event EventHandler<RunspaceAvailabilityEventArgs> AvailabilityChanged;

        public void Open()
        {
            if (RunspaceStateInfo.State != RunspaceState.BeforeOpen)
                throw new InvalidRunspaceStateException("The runspace cannot be opened because it is not in the BeforeOpen state.");
            SetState(RunspaceState.Opening, null);
            try
            {
                _helper = new HelperConnection(this);
                _helper.Ask(new Dictionary<string, object>
                {
                    ["op"] = "open", ["name"] = Host?.Name ?? "Default Host", ["version"] = (Host?.Version ?? new Version(1, 0)).ToString()
                });
            }
            catch (Exception ex)
            {
                SetState(RunspaceState.Broken, ex);
                throw;
            }
            SetState(RunspaceState.Opened, null);
            UpdateAvailability();
        }

        /// <summary>
        /// Any failure is swallowed on a pool thread in this stub, including a call made in a state
        /// other than BeforeOpen. PowerShell throws InvalidRunspaceStateException from OpenAsync
        /// itself when the state is wrong.
        /// </summary>
        public void OpenAsync() => ThreadPool.QueueUserWorkItem(_ => { try { Open(); } catch { } });

        public void Close()
        {
            if (RunspaceStateInfo.State == RunspaceState.Closed) return;
            SetState(RunspaceState.Closing, null);
            _helper?.Close();
            SetState(RunspaceState.Closed, null);
            UpdateAvailability();
            if (DefaultRunspace == this) DefaultRunspace = null;
        }

        public void CloseAsync() => ThreadPool.QueueUserWorkItem(_ => Close());

        public void Dispose() => Close();

        public Pipeline CreatePipeline() => new Pipeline(this, false);
        public Pipeline CreatePipeline(string command) => CreatePipeline(command, false);
        public Pipeline CreatePipeline(string command, bool addToHistory)
        {
            var p = new Pipeline(this, false) { AddToHistory = addToHistory };
            p.Commands.AddScript(command);
            return p;
        }

        public Pipeline CreateNestedPipeline() => new Pipeline(this, true);
        public Pipeline CreateNestedPipeline(string command, bool addToHistory)
        {
            var p = new Pipeline(this, true) { AddToHistory = addToHistory };
            p.Commands.AddScript(command);
            return p;
        }

        /// <summary>Calls from the session to this side's objects being served now (ObjectBridge).</summary>
        internal int BridgeDepth;

        /// <summary>A nested pipeline while stopped at a breakpoint or serving the session's call, otherwise a top-level one.</summary>
        internal Pipeline CreateNestedOrTopPipeline() => Debugger.InBreakpoint || BridgeDepth > 0 ? CreateNestedPipeline() : CreatePipeline();

        /// <summary>The top-level pipeline that is running, or null (non-public in Windows PowerShell too).</summary>
        internal Pipeline GetCurrentlyRunningPipeline()
        {
            lock (_lock) return _running;
        }

        internal void PipelineStarted(Pipeline p)
        {
            if (p.IsNested) return;
            lock (_lock)
            {
                if (_running != null)
                    throw new InvalidPipelineStateException("The pipeline was not run because a pipeline is already running. Pipelines cannot be run concurrently.");
                _running = p;
            }
            UpdateAvailability();
        }

        internal void PipelineFinished(Pipeline p)
        {
            lock (_lock) if (_running == p) _running = null;
            UpdateAvailability();
        }

        internal void UpdateAvailability()
        {
            RunspaceAvailability a;
            lock (_lock)
                a = RunspaceStateInfo.State != RunspaceState.Opened ? RunspaceAvailability.None
                    : Debugger.InBreakpoint ? RunspaceAvailability.AvailableForNestedCommand
                    : _running != null ? RunspaceAvailability.Busy : RunspaceAvailability.Available;
            if (a == _availability) return;
            _availability = a;
            AvailabilityChanged?.Invoke(this, new RunspaceAvailabilityEventArgs(a));
        }

        void SetState(RunspaceState state, Exception reason)
        {
            RunspaceStateInfo = new RunspaceStateInfo(state, reason);
            StateChanged?.Invoke(this, new RunspaceStateEventArgs(RunspaceStateInfo));
        }

        internal void HelperExited()
        {
            if (RunspaceStateInfo.State == RunspaceState.Opened) SetState(RunspaceState.Broken, new InvalidRunspaceStateException("The PowerShell helper program has exited."));
        }
    }

    /// <summary>Reads and sets the session's variables by running Get-Variable and Set-Variable.</summary>
    public class SessionStateProxy
    {
        readonly Runspace _rs;
        internal SessionStateProxy(Runspace rs) { _rs = rs; }

        public object GetVariable(string name)
        {
            var p = _rs.CreateNestedOrTopPipeline();
            p.Commands.Add(new Command("Get-Variable") { Parameters = { { "Name", name }, { "ValueOnly", true }, { "ErrorAction", "SilentlyContinue" } } });
            var r = p.Invoke();
            if (r.Count == 0) return null;
            return r.Count == 1 ? (r[0].BaseObject is PSCustomObject ? r[0] : r[0].BaseObject) : r.ToArray();
        }

        public void SetVariable(string name, object value)
        {
            var p = _rs.CreateNestedOrTopPipeline();
            p.Commands.Add(new Command("Set-Variable") { Parameters = { { "Name", name }, { "Value", value } } });
            if (_rs.BridgeDepth > 0) p.Commands[0].Parameters.Add("Scope", "Global");   // not the scope of the session's call
            p.Invoke();
        }
    }

    public sealed class Command
    {
        public Command(string command) : this(command, false, false) { }
        public Command(string command, bool isScript) : this(command, isScript, false) { }
        public Command(string command, bool isScript, bool useLocalScope)
        {
            CommandText = command ?? throw new ArgumentNullException(nameof(command));
            IsScript = isScript;
            UseLocalScope = useLocalScope;
        }
        public string CommandText { get; }
        public bool IsScript { get; }
        public bool UseLocalScope { get; }
        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
        public PipelineResultTypes MergeUnclaimedPreviousCommandResults { get; set; }
        internal PipelineResultTypes MergeFrom, MergeTo;

        /// <summary>
        /// Any pair is stored here without checking the arguments. PowerShell throws
        /// ArgumentException for pairs it does not support, such as merging Output into another
        /// stream.
        /// </summary>
        public void MergeMyResults(PipelineResultTypes myResult, PipelineResultTypes toResult)
        {
            MergeFrom = myResult;
            MergeTo = toResult;
        }

        public override string ToString() => CommandText;
    }

    public sealed class CommandCollection : Collection<Command>
    {
        public void Add(string command) => Add(new Command(command));
        public void AddScript(string scriptContents) => Add(new Command(scriptContents, true));
        public void AddScript(string scriptContents, bool useLocalScope) => Add(new Command(scriptContents, true, useLocalScope));
    }

    public sealed class CommandParameter
    {
        public CommandParameter(string name) : this(name, null) { }
        public CommandParameter(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public sealed class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name) => Add(new CommandParameter(name, true));
        public void Add(string name, object value) => Add(new CommandParameter(name, value));
    }

    /// <summary>A pipeline's output or error stream, filled from the helper program's events.</summary>
    public abstract class PipelineReader<T>
    {
        public abstract event EventHandler DataReady;
        public abstract int Count { get; }
        public abstract bool EndOfPipeline { get; }
        public abstract bool IsOpen { get; }
        public abstract WaitHandle WaitHandle { get; }
        public abstract void Close();
        public abstract Collection<T> NonBlockingRead();
        public abstract Collection<T> NonBlockingRead(int maxRequested);
        public abstract T Peek();
        public abstract T Read();
        public abstract Collection<T> Read(int count);
        public abstract Collection<T> ReadToEnd();
    }

    internal sealed class QueueReader<T> : PipelineReader<T>
    {
        readonly object _gate = new object();
        readonly Queue<T> _items = new Queue<T>();
        readonly ManualResetEvent _ready = new ManualResetEvent(false);
        bool _open = true;

        public override event EventHandler DataReady;

        internal void Add(T item)
        {
            lock (_gate) { _items.Enqueue(item); _ready.Set(); }
            DataReady?.Invoke(this, EventArgs.Empty);
        }

        public override void Close()
        {
            lock (_gate) { if (!_open) return; _open = false; _ready.Set(); }
            DataReady?.Invoke(this, EventArgs.Empty);
        }

        public override int Count { get { lock (_gate) return _items.Count; } }
        public override bool EndOfPipeline { get { lock (_gate) return !_open && _items.Count == 0; } }
        public override bool IsOpen { get { lock (_gate) return _open; } }
        public override WaitHandle WaitHandle => _ready;
        public override Collection<T> NonBlockingRead() => NonBlockingRead(int.MaxValue);

        public override Collection<T> NonBlockingRead(int maxRequested)
        {
            var r = new Collection<T>();
            lock (_gate)
            {
                while (_items.Count > 0 && r.Count < maxRequested) r.Add(_items.Dequeue());
                if (_items.Count == 0 && _open) _ready.Reset();
            }
            return r;
        }

        public override T Peek() { lock (_gate) return _items.Count > 0 ? _items.Peek() : default(T); }

        public override T Read()
        {
            while (true)
            {
                lock (_gate)
                {
                    if (_items.Count > 0) { var v = _items.Dequeue(); if (_items.Count == 0 && _open) _ready.Reset(); return v; }
                    if (!_open) return default(T);
                }
                _ready.WaitOne();
            }
        }

        public override Collection<T> Read(int count)
        {
            var r = new Collection<T>();
            while (r.Count < count && !EndOfPipeline) { var v = Read(); if (EndOfPipeline && v == null) break; r.Add(v); }
            return r;
        }

        public override Collection<T> ReadToEnd() => Read(int.MaxValue);
    }

    public abstract class PipelineWriter
    {
        public abstract int Count { get; }
        public abstract bool IsOpen { get; }
        public abstract int MaxCapacity { get; }
        public abstract WaitHandle WaitHandle { get; }
        public abstract void Close();
        public abstract void Flush();
        public abstract int Write(object obj);
        public abstract int Write(object obj, bool enumerateCollection);
    }

    internal sealed class ListWriter : PipelineWriter
    {
        internal readonly List<object> Items = new List<object>();
        bool _open = true;
        readonly ManualResetEvent _handle = new ManualResetEvent(true);
        public override int Count => Items.Count;
        public override bool IsOpen => _open;
        public override int MaxCapacity => int.MaxValue;
        public override WaitHandle WaitHandle => _handle;
        public override void Close() => _open = false;
        public override void Flush() => Items.Clear();
        public override int Write(object obj) => Write(obj, false);

        public override int Write(object obj, bool enumerateCollection)
        {
            if (!_open) throw new PipelineClosedException("The pipeline input is closed.");
            // A dictionary passes this test, so it is written as its separate entries. PowerShell
            // treats a dictionary as a single object and does not enumerate it.
            if (enumerateCollection && obj is IEnumerable e && !(obj is string))
            {
                int n = 0;
                foreach (var o in e) { Items.Add(o); n++; }
                return n;
            }
            Items.Add(obj);
            return 1;
        }
    }

    public class Pipeline : IDisposable
    {
        static int _lastId;
        readonly int _id = Interlocked.Increment(ref _lastId);
        readonly QueueReader<PSObject> _output = new QueueReader<PSObject>();
        readonly QueueReader<object> _error = new QueueReader<object>();
        readonly ListWriter _input = new ListWriter();
        readonly ManualResetEvent _done = new ManualResetEvent(false);
        BlockingCollection<Dictionary<string, object>> _events;

        internal Pipeline(Runspace runspace, bool nested)
        {
            Runspace = runspace;
            IsNested = nested;
            PipelineStateInfo = new PipelineStateInfo(PipelineState.NotStarted, null);
        }

        public Runspace Runspace { get; }
        public bool IsNested { get; }
        public long InstanceId => _id;
        public CommandCollection Commands { get; } = new CommandCollection();
        public PipelineWriter Input => _input;
        public PipelineReader<PSObject> Output => _output;
        public PipelineReader<object> Error => _error;
        public PipelineStateInfo PipelineStateInfo { get; private set; }
        public bool HadErrors { get; private set; }
        public bool SetPipelineSessionState { get; set; } = true;
        internal bool AddToHistory;

        public event EventHandler<PipelineStateEventArgs> StateChanged;

        public Collection<PSObject> Invoke() => Invoke(null);

        public Collection<PSObject> Invoke(IEnumerable input)
        {
            if (input != null) foreach (var o in input) _input.Write(o);
            InvokeAsync();
            _done.WaitOne();
            var info = PipelineStateInfo;
            if (info.State == PipelineState.Stopped) throw info.Reason ?? new PipelineStoppedException();
            if (info.State == PipelineState.Failed && info.Reason != null) throw info.Reason;
            return _output.NonBlockingRead();
        }

        public void InvokeAsync()
        {
            if (PipelineStateInfo.State != PipelineState.NotStarted)
                throw new InvalidPipelineStateException("The pipeline cannot be invoked because it has already been invoked.");
            if (Runspace.RunspaceStateInfo.State != RunspaceState.Opened)
                throw new InvalidRunspaceStateException("The pipeline cannot be invoked because the runspace is not open.");
            if (Commands.Count == 0) throw new PSInvalidOperationException("A pipeline needs at least one command.");
            Runspace.PipelineStarted(this);
            _events = new BlockingCollection<Dictionary<string, object>>();
            var t = new Thread(DispatchEvents) { IsBackground = true, Name = "Pipeline " + _id };
            t.Start();
            Runspace.Helper.Register(_id, this);
            var cmds = Commands.Select(c => (object)new Dictionary<string, object>
            {
                ["text"] = c.CommandText, ["script"] = c.IsScript, ["local"] = c.UseLocalScope,
                ["params"] = c.Parameters.Select(p => (object)new List<object> { p.Name, Wire.FromValue(p.Value) }).ToList(),
                ["merge"] = c.MergeFrom == PipelineResultTypes.None ? null : new List<object> { (int)c.MergeFrom, (int)c.MergeTo },
                ["unclaimed"] = (int)c.MergeUnclaimedPreviousCommandResults
            }).ToList();
            Runspace.Helper.Send(new Dictionary<string, object>
            {
                ["op"] = "invoke", ["pipe"] = _id, ["nested"] = IsNested, ["cmds"] = cmds, ["history"] = AddToHistory,
                ["input"] = _input.Items.Count == 0 ? null : _input.Items.Select(x => Wire.FromValue(x)).ToList()
            });
            _input.Close();
        }

        public void StopAsync()
        {
            var s = PipelineStateInfo.State;
            if (s == PipelineState.NotStarted) { SetState(PipelineState.Stopped, new PipelineStoppedException()); _done.Set(); return; }
            if (s != PipelineState.Running) return;
            Runspace.Helper.Send(new Dictionary<string, object> { ["op"] = "stop", ["pipe"] = _id });
        }

        public void Stop()
        {
            StopAsync();
            _done.WaitOne();
        }

        public Pipeline Copy()
        {
            var p = new Pipeline(Runspace, IsNested) { AddToHistory = AddToHistory };
            // The copy holds the same Command objects as the original, so a later change to one
            // command's parameters shows in both pipelines. PowerShell gives the copy clones of
            // the commands.
            foreach (var c in Commands) p.Commands.Add(c);
            return p;
        }

        public void Dispose()
        {
            if (PipelineStateInfo.State == PipelineState.Running) StopAsync();
        }

        internal void Post(Dictionary<string, object> m)
        {
            try { _events?.Add(m); } catch (InvalidOperationException) { }
        }

        void DispatchEvents()
        {
            foreach (var m in _events.GetConsumingEnumerable())
            {
                try { Dispatch(m); }
                catch (Exception) { }   // a handler's exception must not end the pipeline's event thread
            }
        }

        void Dispatch(Dictionary<string, object> m)
        {
            {
                switch ((string)m["ev"])
                {
                    case "out":
                        _output.Add(Wire.ToPSObject(m["obj"]));
                        break;
                    case "err":
                        HadErrors = true;
                        _error.Add(Wire.ToPSObject(m["obj"]));
                        break;
                    case "state":
                        var state = (PipelineState)Enum.Parse(typeof(PipelineState), (string)m["state"]);
                        object reason;
                        m.TryGetValue("reason", out reason);
                        var ex = reason == null ? null : (Exception)Wire.ToValue(reason);
                        if (state == PipelineState.Failed && ex == null) ex = new InvalidRunspaceStateException("The PowerShell helper program has exited.");
                        if (state == PipelineState.Stopped && ex == null) ex = new PipelineStoppedException();
                        if (state <= PipelineState.Stopping) { SetState(state, ex); break; }
                        if (state == PipelineState.Failed) HadErrors = true;
                        _output.Close();
                        _error.Close();
                        Runspace.Helper.Unregister(_id);
                        Runspace.PipelineFinished(this);
                        SetState(state, ex);
                        _done.Set();
                        _events.CompleteAdding();
                        break;
                }
            }
        }

        void SetState(PipelineState state, Exception reason)
        {
            PipelineStateInfo = new PipelineStateInfo(state, reason);
            try { StateChanged?.Invoke(this, new PipelineStateEventArgs(PipelineStateInfo)); }
            catch (Exception) { }   // as in PowerShell, a handler's exception does not change the pipeline
        }
    }
}
