// Stand-in helper for Windows PowerShell's System.Management.Automation: the net48 stand-in
// (stubs/PowerShell) starts this program once per runspace and once for parsing. It holds the real
// runspace (Microsoft.PowerShell.SDK) and talks over standard input and output, one JSON object a line.
//   in:  {"op":"open"|"invoke"|"stop"|"parse"|"close"|"reply"|"sb", ...} ("sb" runs a script block sent
//        earlier; "sb" and "invoke" run nested on the thread that waits for the caller, if one does; while
//        the session runs something else, on the next one that does or once the session is free)
//   out: {"re":id,...} answers an op; {"ev":"state"|"out"|"err","pipe":id,...} reports a pipeline;
//        {"req":n,"call":...} calls the caller's host, debugger or objects (Bridge.cs) and waits for
//        {"op":"reply","re":n}.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellHost
{
    static class Program
    {
        static StreamWriter _out;
        static readonly object _writeLock = new object();
        static int _nextReq;
        static readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
        static readonly ConcurrentDictionary<int, Pipeline> _pipes = new();
        internal static Runspace Rs;

        // A thread that waits for the caller (stopped at a breakpoint, or in a call to the caller's objects)
        // serves its queue: pipelines and script blocks, run nested, until the reply comes.
        class Waiter { public int Req; public BlockingCollection<JsonObject> Queue = new(); }
        static readonly List<Waiter> _waiters = new();   // innermost last
        static volatile Waiter _stop;

        static Waiter Innermost() { lock (_waiters) return _waiters.Count > 0 ? _waiters[^1] : null; }

        // Script blocks and pipelines sent while the session runs something else and no thread waits: the next
        // thread that waits runs them, or the session once it is free, one at a time.
        static readonly List<JsonObject> _later = new();
        static bool _busy;   // the session runs a caller's pipeline or a script block of its own

        static void Wait(Waiter w)
        {
            lock (_waiters)
            {
                _waiters.Add(w);
                _later.ForEach(w.Queue.Add);
                _later.Clear();
            }
        }

        /// <summary>A waiter that has its reply takes nothing more: what comes after it goes to the next one.</summary>
        static void Answer(Waiter w, JsonObject reply)
        {
            lock (_waiters) _waiters.Remove(w);
            w.Queue.Add(reply);
        }

        static void Main()
        {
            var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            _out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(Console.Error);   // scripts writing to the console must not reach the protocol
            Console.SetIn(TextReader.Null);
            string line;
            while ((line = stdin.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                try { Dispatch(JsonNode.Parse(line).AsObject()); }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
            }
            Environment.Exit(0);
        }

        internal static void Send(JsonObject m)
        {
            string s = m.ToJsonString();
            lock (_writeLock) _out.WriteLine(s);
        }

        /// <summary>Calls the caller's side and waits for its reply; a thrown exception comes back as "throw".</summary>
        internal static JsonNode Call(string call, JsonObject m = null)
        {
            m ??= new JsonObject();
            int n = Interlocked.Increment(ref _nextReq);
            var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[n] = tcs;
            m["req"] = n; m["call"] = call;
            Send(m);
            JsonObject r = tcs.Task.Result;
            if (r["throw"] is JsonObject t) throw Wire.MakeException(t);
            return r["value"];
        }

        /// <summary>Calls the caller's objects and waits, running what the caller sends back in the meantime.</summary>
        internal static JsonObject Ask(string call, JsonObject m)
        {
            var w = new Waiter { Req = Interlocked.Increment(ref _nextReq) };
            m["req"] = w.Req; m["call"] = call;
            Wait(w);
            try { Send(m); return Serve(w); }
            finally { lock (_waiters) _waiters.Remove(w); }
        }

        static JsonObject Serve(Waiter w)
        {
            while (true)
            {
                JsonObject m = w.Queue.Take();
                switch ((string)m["op"])
                {
                    case "reply": return m;
                    case "sb": RunScriptBlock(m, true); break;
                    default: RunPipeline(m, true); break;
                }
            }
        }

        static void RunScriptBlock(JsonObject m, bool nested)
        {
            var reply = new JsonObject { ["re"] = (int)m["id"] };
            try
            {
                var sb = Bridge.Block((int)m["h"]) ?? throw new InvalidOperationException("The script block is unknown.");
                var args = m["a"].AsArray().Select(Wire.Value).ToArray();
                Collection<PSObject> r;
                if (nested) r = sb.Invoke(args);
                else
                    using (var ps = PowerShell.Create(Rs))
                        r = ps.AddScript("param($__sb, $__a) & $__sb @__a", true).AddArgument(sb).AddArgument(args).Invoke();
                reply["value"] = new JsonArray(r.Select(o => Wire.Object(o, 0)).ToArray());
            }
            catch (Exception ex) { reply["throw"] = Wire.Exception(ex is MethodInvocationException && ex.InnerException != null ? ex.InnerException : ex); }
            Send(reply);
        }

        static void Dispatch(JsonObject m)
        {
            switch ((string)m["op"])
            {
                case "reply":
                    int re = (int)m["re"];
                    Waiter w;
                    lock (_waiters) w = _waiters.FirstOrDefault(x => x.Req == re);
                    if (w != null) Answer(w, m);
                    else if (_pending.TryRemove(re, out var tcs)) tcs.SetResult(m);
                    break;
                case "open":
                    Task.Run(() => Open(m));
                    break;
                case "parse":
                    Send(Parse((int)m["id"], (string)m["text"]));
                    break;
                case "invoke":
                case "sb":
                    lock (_waiters)
                    {
                        var i = Innermost();
                        if (i != null) i.Queue.Add(m);
                        else if (_busy) _later.Add(m);
                        else { _busy = true; Task.Run(() => Start(m)); }
                    }
                    break;
                case "stop":
                    if (_pipes.TryGetValue((int)m["pipe"], out var p)) p.StopAsync();
                    // stopped at a breakpoint: let the run go on, so that it sees the stop
                    if (_stop is Waiter stop) Answer(stop, new JsonObject { ["op"] = "reply", ["value"] = "Continue" });
                    break;
                case "close":
                    try { Rs?.Close(); } catch { }
                    Environment.Exit(0);
                    break;
            }
        }

        static void Open(JsonObject m)
        {
            var reply = new JsonObject { ["re"] = (int)m["id"] };
            try
            {
                var host = new ProxyHost((string)m["name"], Version.Parse((string)m["version"] ?? "1.0"));
                var iss = InitialSessionState.CreateDefault();
                if (OperatingSystem.IsWindows()) iss.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;
                Rs = RunspaceFactory.CreateRunspace(host, iss);
                Rs.Open();
                using (var ps = PowerShell.Create(Rs))   // clears through the host's raw UI, as Windows PowerShell does
                    ps.AddScript(@"function global:Clear-Host { $raw = $Host.UI.RawUI; $raw.CursorPosition = @{ X = 0; Y = 0 }
                        $raw.SetBufferContents(@{ Top = -1; Bottom = -1; Right = -1; Left = -1 },
                            @{ Character = ' '; ForegroundColor = $raw.ForegroundColor; BackgroundColor = $raw.BackgroundColor }) }")
                        .AddScript(Bridge.NewObject).Invoke();
                Rs.Debugger.SetDebugMode(DebugModes.LocalScript);
                Rs.Debugger.DebuggerStop += OnDebuggerStop;
                Rs.Debugger.BreakpointUpdated += (s, e) => Call("bp", new JsonObject
                {
                    ["type"] = e.UpdateType.ToString(), ["bp"] = Wire.Breakpoint(e.Breakpoint), ["count"] = e.BreakpointCount
                });
            }
            catch (Exception ex) { reply["throw"] = Wire.Exception(ex); }
            Send(reply);
        }

        /// <summary>Runs a script block or a caller's pipeline in the session, which is its own until it ends.</summary>
        static void Start(JsonObject m)
        {
            if ((string)m["op"] == "sb") { RunScriptBlock(m, false); Free(); }
            else RunPipeline(m, false);
        }

        /// <summary>The session is free: what was sent meanwhile runs next.</summary>
        static void Free()
        {
            JsonObject next;
            lock (_waiters)
            {
                _busy = _later.Count > 0;
                if (!_busy) return;
                next = _later[0];
                _later.RemoveAt(0);
            }
            Task.Run(() => Start(next));
        }

        static JsonObject Parse(int id, string text)
        {
            var reply = new JsonObject { ["re"] = id };
            Parser.ParseInput(text, out _, out ParseError[] errors);
            if (errors.Length > 0)
            {
                reply["error"] = errors[0].Message;
                reply["incomplete"] = errors.Any(e => e.IncompleteInput);
                reply["line"] = errors[0].Extent.StartLineNumber;
                reply["col"] = errors[0].Extent.StartColumnNumber;
                reply["text"] = errors[0].Extent.StartScriptPosition.Line;
            }
            return reply;
        }

        static void OnDebuggerStop(object sender, DebuggerStopEventArgs e)
        {
            var outer = _stop;
            var stop = new Waiter { Req = Interlocked.Increment(ref _nextReq) };
            _stop = stop;
            Wait(stop);
            try
            {
                var frames = new JsonArray();
                foreach (var f in Rs.Debugger.GetCallStack())
                    frames.Add(new JsonObject
                    {
                        ["inv"] = Wire.Invocation(f.InvocationInfo), ["file"] = f.Position?.File,
                        ["line"] = f.Position?.StartLineNumber ?? 0, ["col"] = f.Position?.StartColumnNumber ?? 0,
                        ["text"] = f.Position?.Text, ["fn"] = f.FunctionName
                    });
                var bps = new JsonArray();
                foreach (var b in e.Breakpoints) bps.Add(Wire.Breakpoint(b));
                Send(new JsonObject
                {
                    ["req"] = stop.Req, ["call"] = "stop", ["inv"] = Wire.Invocation(e.InvocationInfo),
                    ["bps"] = bps, ["stack"] = frames
                });
                JsonObject reply = Serve(stop);
                e.ResumeAction = Enum.Parse<DebuggerResumeAction>((string)reply["value"] ?? "Continue");
            }
            finally { _stop = outer; lock (_waiters) _waiters.Remove(stop); }
        }

        static void RunPipeline(JsonObject m, bool nested)
        {
            int id = (int)m["pipe"];
            Pipeline p = null;
            var gate = new object();
            void Drain()
            {
                lock (gate)
                {
                    if (!nested)
                        foreach (var o in p.Output.NonBlockingRead())
                            Send(new JsonObject { ["ev"] = "out", ["pipe"] = id, ["obj"] = Wire.Object(o, 0) });
                    foreach (var o in p.Error.NonBlockingRead())
                        Send(new JsonObject { ["ev"] = "err", ["pipe"] = id, ["obj"] = Wire.Object(o, 0) });
                }
            }
            void SendState(PipelineStateInfo info)
            {
                var ev = new JsonObject { ["ev"] = "state", ["pipe"] = id, ["state"] = info.State.ToString() };
                if (info.Reason != null) ev["reason"] = Wire.Exception(info.Reason);
                Send(ev);
            }
            try
            {
                p = nested ? Rs.CreateNestedPipeline() : Rs.CreatePipeline();
                foreach (JsonObject c in m["cmds"].AsArray())
                {
                    Bridge.DefineTypes((string)c["text"]);
                    var cmd = new Command((string)c["text"], (bool)c["script"], (bool)c["local"]);
                    foreach (JsonArray pa in c["params"].AsArray())
                        cmd.Parameters.Add((string)pa[0], Wire.Value(pa[1]));
                    if (c["merge"] is JsonArray mg)
                        cmd.MergeMyResults((PipelineResultTypes)(int)mg[0], (PipelineResultTypes)(int)mg[1]);
                    if ((int?)c["unclaimed"] is int u && u != 0) cmd.MergeUnclaimedPreviousCommandResults = (PipelineResultTypes)u;
                    p.Commands.Add(cmd);
                }
                _pipes[id] = p;
                var input = m["input"] as JsonArray;
                if (nested)
                {
                    p.StateChanged += (s, e) => { if (e.PipelineStateInfo.State <= PipelineState.Stopping) SendState(e.PipelineStateInfo); };
                    try
                    {
                        var results = input == null ? p.Invoke() : p.Invoke(input.Select(Wire.Value).ToArray());
                        foreach (var o in results)
                            Send(new JsonObject { ["ev"] = "out", ["pipe"] = id, ["obj"] = Wire.Object(o, 0) });
                    }
                    catch (Exception) { }
                    Drain();
                    SendState(p.PipelineStateInfo);
                }
                else
                {
                    p.Output.DataReady += (s, e) => Drain();
                    p.Error.DataReady += (s, e) => Drain();
                    p.StateChanged += (s, e) =>
                    {
                        var info = e.PipelineStateInfo;
                        bool done = info.State > PipelineState.Stopping;
                        if (done) Drain();
                        SendState(info);
                        if (done) { _pipes.TryRemove(id, out _); p.Dispose(); Free(); }
                    };
                    if (input != null) foreach (var v in input) p.Input.Write(Wire.Value(v));
                    p.Input.Close();
                    p.InvokeAsync();
                }
            }
            catch (Exception ex)
            {
                Send(new JsonObject { ["ev"] = "state", ["pipe"] = id, ["state"] = "Failed", ["reason"] = Wire.Exception(ex) });
                if (!nested) Free();
            }
            finally { if (nested) { _pipes.TryRemove(id, out _); p?.Dispose(); } }
        }
    }
}
