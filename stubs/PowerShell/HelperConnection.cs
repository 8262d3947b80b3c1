// Stand-in for Windows PowerShell's System.Management.Automation: the connection to the helper
// program (PowerShellHost/PowerShellHost.dll beside this assembly, run with `dotnet`), which holds the
// real PowerShell runspace. One JSON object a line each way (see the helper's Program.cs): ops and
// replies go out; answers ("re"), pipeline events ("ev") and calls ("req") to the host, the debugger
// and this side's objects (ObjectBridge) come back. Calls are served on pool threads, so the reader
// keeps reading while the debugger is stopped and nested pipelines run.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;

namespace System.Management.Automation
{
    internal sealed class HelperConnection
    {
        readonly Process _process;
        readonly StreamWriter _in;
        readonly object _writeLock = new object();
        readonly Runspace _runspace;
        readonly Dictionary<int, Pipeline> _pipes = new Dictionary<int, Pipeline>();
        readonly Dictionary<int, Action<Dictionary<string, object>>> _answers = new Dictionary<int, Action<Dictionary<string, object>>>();
        int _lastId;
        volatile bool _exited;

        static HelperConnection _parser;
        static readonly object _parserLock = new object();

        internal static string HelperPath
        {
            get
            {
                var dir = Path.GetDirectoryName(typeof(HelperConnection).Assembly.Location);
                return Path.Combine(Path.Combine(dir, "PowerShellHost"), "PowerShellHost.dll");
            }
        }

        internal HelperConnection(Runspace runspace)
        {
            _runspace = runspace;
            if (!File.Exists(HelperPath)) throw new FileNotFoundException("The PowerShell helper program is missing.", HelperPath);
            var psi = new ProcessStartInfo("dotnet", "\"" + HelperPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                CreateNoWindow = true
            };
            _process = Process.Start(psi);
            _in = new StreamWriter(_process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            new Thread(ReadLoop) { IsBackground = true, Name = "PowerShell helper reader" }.Start();
        }

        internal void Send(Dictionary<string, object> m)
        {
            string line = Json.Write(m);
            lock (_writeLock)
            {
                if (_exited) throw new InvalidRunspaceStateException("The PowerShell helper program has exited.");
                _in.WriteLine(line);
            }
        }

        /// <summary>Sends an op with a new id and waits for its answer; an answer with "throw" is thrown.</summary>
        internal Dictionary<string, object> Ask(Dictionary<string, object> m)
        {
            Dictionary<string, object> answer = null;
            var done = new ManualResetEvent(false);
            int id = Interlocked.Increment(ref _lastId);
            lock (_answers) _answers[id] = a => { answer = a; done.Set(); };
            m["id"] = id;
            Send(m);
            done.WaitOne();
            if (answer == null) throw new InvalidRunspaceStateException("The PowerShell helper program has exited.");
            object t;
            if (answer.TryGetValue("throw", out t) && t != null) throw (Exception)Wire.ToValue(t);
            return answer;
        }

        internal void Register(int id, Pipeline p) { lock (_pipes) _pipes[id] = p; }
        internal void Unregister(int id) { lock (_pipes) _pipes.Remove(id); }

        internal void Close()
        {
            try { Send(new Dictionary<string, object> { ["op"] = "close" }); } catch (Exception) { }
            if (!_process.WaitForExit(5000)) try { _process.Kill(); } catch (Exception) { }
        }

        /// <summary>Parses script text in PowerShell; throws ParseException or IncompleteParseException with its message.</summary>
        internal static void CheckSyntax(string script)
        {
            HelperConnection c;
            lock (_parserLock)
            {
                if (_parser == null || _parser._exited) _parser = new HelperConnection(null);
                c = _parser;
            }
            var r = c.Ask(new Dictionary<string, object> { ["op"] = "parse", ["text"] = script });
            object error;
            if (!r.TryGetValue("error", out error) || error == null) return;
            var ex = (bool)r["incomplete"] ? new IncompleteParseException((string)error) : new ParseException((string)error);
            ex.ErrorId = "ParseException";
            ex.Invocation = new InvocationInfo
            {
                ScriptLineNumber = (int)(long)r["line"], OffsetInLine = (int)(long)r["col"], Line = (string)r["text"], PositionMessage = (string)error
            };
            throw ex;
        }

        void ReadLoop()
        {
            var reader = _process.StandardOutput;
            string line;
            try
            {
                while ((line = reader.ReadLine()) != null)
                {
                    var m = Json.Parse(line) as Dictionary<string, object>;
                    if (m == null) continue;
                    if (line.Contains("\"sb\"")) Own(m);
                    if (m.ContainsKey("re")) Answer(m);
                    else if (m.ContainsKey("ev")) Event(m);
                    else if (m.ContainsKey("req")) ThreadPool.QueueUserWorkItem(_ => Serve(m));
                }
            }
            catch (Exception) { }
            _exited = true;
            List<Action<Dictionary<string, object>>> answers;
            lock (_answers) { answers = _answers.Values.ToList(); _answers.Clear(); }
            foreach (var a in answers) a(null);
            List<Pipeline> pipes;
            lock (_pipes) pipes = _pipes.Values.ToList();
            foreach (var p in pipes) p.Post(new Dictionary<string, object> { ["ev"] = "state", ["state"] = "Failed" });
            _runspace?.HelperExited();
        }

        /// <summary>Marks the session's script blocks in a message as this helper's, so that they run here.</summary>
        void Own(object node)
        {
            if (node is Dictionary<string, object> d)
            {
                object k;
                if (d.TryGetValue("k", out k) && (k as string) == "sb") d["c"] = this;
                foreach (var v in d.Values.ToList()) Own(v);
            }
            else if (node is List<object> l) foreach (var v in l) Own(v);
        }

        void Answer(Dictionary<string, object> m)
        {
            Action<Dictionary<string, object>> a;
            int id = (int)(long)m["re"];
            lock (_answers) { if (_answers.TryGetValue(id, out a)) _answers.Remove(id); }
            a?.Invoke(m);
        }

        void Event(Dictionary<string, object> m)
        {
            Pipeline p;
            lock (_pipes) _pipes.TryGetValue((int)(long)m["pipe"], out p);
            p?.Post(m);
        }

        void Serve(Dictionary<string, object> m)
        {
            var reply = new Dictionary<string, object> { ["op"] = "reply", ["re"] = m["req"] };
            try
            {
                switch ((string)m["call"])
                {
                    case "stop": reply["value"] = Stop(m).ToString(); break;
                    case "bp":
                        var bp = (Breakpoint)Wire.ToValue(m["bp"]);
                        var type = (BreakpointUpdateType)Enum.Parse(typeof(BreakpointUpdateType), (string)m["type"]);
                        _runspace.Debugger.RaiseBreakpointUpdated(new BreakpointUpdatedEventArgs(bp, type, (int)(long)m["count"]));
                        break;
                    case "get": case "set": case "call": case "index": case "enum": case "new": case "type": case "sget":
                        Interlocked.Increment(ref _runspace.BridgeDepth);
                        try { reply["value"] = ObjectBridge.Serve(m); }
                        finally { Interlocked.Decrement(ref _runspace.BridgeDepth); }
                        break;
                    default: reply["value"] = HostBridge.Serve(_runspace.Host, m); break;
                }
            }
            catch (Exception ex)
            {
                reply["throw"] = Wire.FromException(ex);
            }
            try { Send(reply); } catch (Exception) { }
        }

        DebuggerResumeAction Stop(Dictionary<string, object> m)
        {
            var info = (InvocationInfo)Wire.ToValue(m["inv"]);
            var bps = new Collection<Breakpoint>(((List<object>)m["bps"]).Select(b => (Breakpoint)Wire.ToValue(b)).ToList());
            var stack = new List<CallStackFrameInfo>();
            foreach (Dictionary<string, object> f in (List<object>)m["stack"])
                stack.Insert(0, new CallStackFrameInfo
                {
                    InvocationInfo = (InvocationInfo)Wire.ToValue(f["inv"]),
                    FunctionName = (string)f["fn"],
                    FunctionContext = new FunctionContextInfo
                    {
                        CurrentPosition = new ScriptPositionInfo
                        {
                            File = (string)f["file"], StartLineNumber = (int)(long)f["line"], StartColumnNumber = (int)(long)f["col"], Text = (string)f["text"]
                        }
                    }
                });
            var debugger = _runspace.Debugger;
            Interlocked.Increment(ref debugger.StopDepth);
            _runspace.UpdateAvailability();
            try { return debugger.RaiseStop(info, bps, stack); }
            finally
            {
                Interlocked.Decrement(ref debugger.StopDepth);
                _runspace.UpdateAvailability();
            }
        }
    }
}
