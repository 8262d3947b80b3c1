// Stand-in helper for Windows PowerShell's System.Management.Automation: turns PowerShell's objects
// into the JSON the net48 stand-in rebuilds (and plain values back). A value is null or an object
// with "k": "p" plain value (t, v), "o" object, "a" list, "d" dictionary (tn, s, props, meth, items),
// "sb" script block (with "h", its id here), "x" a type the stand-in rebuilds by its "x" name, "r" an
// object of the caller's side (Bridge.cs).
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Text.Json.Nodes;

namespace PowerShellHost
{
    static class Wire
    {
        /// <summary>
        /// Depth starts at 0 for the top value, and an ordinary object at depth 2 keeps only its
        /// type names and text. So a list's items (depth 1) carry their properties, but those
        /// properties' values (depth 2) do not. Each list or dictionary is cut at 100 entries.
        /// </summary>
        const int MaxDepth = 2, MaxItems = 100;

        static bool IsPlain(object b) => b is string || b is bool || b is char || b is byte || b is sbyte || b is short
            || b is ushort || b is int || b is uint || b is long || b is ulong || b is float || b is double || b is decimal
            || b is DateTime || b is TimeSpan || b is Guid || b is System.Drawing.Color;

        static string Plain(object b) => b switch
        {
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            TimeSpan t => t.ToString("c", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            System.Drawing.Color c => c.IsNamedColor ? c.Name : "#" + c.ToArgb().ToString("X8"),
            _ => Convert.ToString(b, CultureInfo.InvariantCulture)
        };

        static string Str(object o) { try { return o?.ToString(); } catch { return o?.GetType().FullName; } }

        public static JsonNode Object(object o, int depth)
        {
            var pso = o as PSObject;
            object b = pso != null ? pso.BaseObject : o;
            if (b == null) return null;
            if (b is RemoteObject ro) return new JsonObject { ["k"] = "r", ["h"] = ro.H };
            if (IsPlain(b)) return new JsonObject { ["k"] = "p", ["t"] = b.GetType().FullName, ["v"] = Plain(b) };
            if (b is Enum) return new JsonObject { ["k"] = "p", ["t"] = b.GetType().FullName, ["v"] = b.ToString(), ["e"] = Convert.ToInt64(b) };
            if (b is ScriptBlock sb) return new JsonObject { ["k"] = "sb", ["v"] = sb.ToString(), ["h"] = Bridge.BlockId(sb) };
            var x = Special(b, depth);
            if (x != null) return x;
            pso ??= PSObject.AsPSObject(b);
            var r = new JsonObject { ["k"] = "o", ["tn"] = new JsonArray(pso.TypeNames.Select(t => (JsonNode)t).ToArray()), ["s"] = Str(pso) };
            if (depth >= MaxDepth) return r;
            if (b is IDictionary dict)
            {
                r["k"] = "d";
                var items = new JsonArray();
                foreach (DictionaryEntry e in dict) { if (items.Count == MaxItems) break; items.Add(new JsonArray(Object(e.Key, depth + 1), Object(e.Value, depth + 1))); }
                r["items"] = items;
            }
            else if (b is IEnumerable list)
            {
                r["k"] = "a";
                var items = new JsonArray();
                foreach (var e in list) { if (items.Count == MaxItems) break; items.Add(Object(e, depth + 1)); }
                r["items"] = items;
            }
            var props = new JsonArray();
            foreach (var p in pso.Properties)
            {
                object v;
                try { v = p.Value; } catch { v = null; }
                props.Add(new JsonObject { ["n"] = p.Name, ["t"] = p.TypeNameOfValue, ["v"] = Object(v, depth + 1) });
            }
            r["props"] = props;
            if (depth == 0)
            {
                var meth = new JsonArray();
                foreach (var m in pso.Methods)
                    meth.Add(new JsonObject { ["n"] = m.Name, ["ov"] = new JsonArray(m.OverloadDefinitions.Select(d => (JsonNode)d).ToArray()) });
                r["meth"] = meth;
            }
            return r;
        }

        static JsonObject Special(object b, int depth)
        {
            switch (b)
            {
                case ErrorRecord e:
                    return new JsonObject
                    {
                        ["k"] = "x", ["x"] = "ErrorRecord", ["ex"] = Exception(e.Exception), ["inv"] = Invocation(e.InvocationInfo),
                        ["id"] = e.FullyQualifiedErrorId, ["cat"] = (int)e.CategoryInfo.Category, ["s"] = Str(e),
                        ["target"] = depth < MaxDepth ? Object(e.TargetObject, depth + 1) : null, ["details"] = e.ErrorDetails?.Message
                    };
                case Exception ex: return Exception(ex);
                case InvocationInfo ii: return Invocation(ii);
                case PSVariable v:
                    object value;
                    try { value = v.Value; } catch { value = null; }
                    return new JsonObject
                    {
                        ["k"] = "x", ["x"] = "Variable", ["n"] = v.Name, ["d"] = v.Description, ["opt"] = (int)v.Options,
                        ["v"] = Object(value, depth + 1)
                    };
                case CommandInfo c: return Command(c, depth);
                case PSDriveInfo d:
                    return new JsonObject
                    {
                        ["k"] = "x", ["x"] = "Drive", ["n"] = d.Name, ["root"] = d.Root, ["prov"] = d.Provider?.Name,
                        ["desc"] = d.Description, ["cur"] = d.CurrentLocation
                    };
                case PSModuleInfo m: return Module(m);
                case Breakpoint bp: return Breakpoint(bp);
            }
            return null;
        }

        static JsonObject Module(PSModuleInfo m) => m == null ? null : new JsonObject
        {
            ["k"] = "x", ["x"] = "Module", ["n"] = m.Name, ["path"] = m.Path, ["ver"] = m.Version?.ToString(),
            ["desc"] = m.Description, ["mt"] = m.ModuleType.ToString()
        };

        static JsonObject Command(CommandInfo c, int depth)
        {
            var r = new JsonObject
            {
                ["k"] = "x", ["x"] = "Command", ["ct"] = c.CommandType.ToString(), ["n"] = c.Name, ["def"] = Str(c.Definition),
                ["mod"] = Module(c.Module)
            };
            // Parameters are listed only at depth 0 and never for aliases; an exception while
            // reading them keeps the entries gathered so far.
            if (depth > 0 || c is AliasInfo) return r;
            var pars = new JsonArray();
            try
            {
                foreach (var p in c.Parameters.Values)
                {
                    var attrs = new JsonArray();
                    foreach (var at in p.Attributes.OfType<ParameterAttribute>())
                        attrs.Add(new JsonObject
                        {
                            ["set"] = at.ParameterSetName, ["pos"] = at.Position, ["mand"] = at.Mandatory, ["vfp"] = at.ValueFromPipeline,
                            ["vfpn"] = at.ValueFromPipelineByPropertyName, ["rest"] = at.ValueFromRemainingArguments, ["help"] = at.HelpMessage
                        });
                    pars.Add(new JsonObject
                    {
                        ["n"] = p.Name, ["t"] = p.ParameterType?.FullName, ["alias"] = new JsonArray(p.Aliases.Select(s => (JsonNode)s).ToArray()),
                        ["attrs"] = attrs
                    });
                }
            }
            catch { }
            r["pars"] = pars;
            return r;
        }

        public static JsonObject Exception(Exception ex)
        {
            if (ex == null) return null;
            var r = new JsonObject { ["k"] = "x", ["x"] = "Exception", ["type"] = ex.GetType().FullName, ["msg"] = ex.Message };
            if (ex.InnerException != null) r["inner"] = Exception(ex.InnerException);
            if (ex is IContainsErrorRecord cer)
            {
                try
                {
                    r["inv"] = Invocation(cer.ErrorRecord.InvocationInfo);
                    r["id"] = cer.ErrorRecord.FullyQualifiedErrorId;
                }
                catch { }
            }
            return r;
        }

        public static JsonObject Invocation(InvocationInfo ii)
        {
            if (ii == null) return null;
            var bound = new JsonArray();
            // Bound values are sent at MaxDepth, so one that is not plain, an enum, a script block
            // or a special type carries only its type names and text.
            foreach (var kv in ii.BoundParameters) bound.Add(new JsonArray(kv.Key, Object(kv.Value, MaxDepth)));
            return new JsonObject
            {
                ["k"] = "x", ["x"] = "Invocation", ["script"] = ii.ScriptName, ["line"] = ii.ScriptLineNumber,
                ["offset"] = ii.OffsetInLine, ["text"] = ii.Line, ["pos"] = ii.PositionMessage, ["name"] = ii.InvocationName,
                ["cmd"] = ii.MyCommand?.Name, ["plen"] = ii.PipelineLength, ["ppos"] = ii.PipelinePosition,
                ["hist"] = ii.HistoryId, ["bound"] = bound
            };
        }

        public static JsonObject Breakpoint(Breakpoint bp)
        {
            var r = new JsonObject
            {
                ["k"] = "x", ["x"] = "Breakpoint", ["id"] = bp.Id, ["on"] = bp.Enabled, ["hits"] = bp.HitCount,
                ["script"] = bp.Script, ["action"] = bp.Action?.ToString()
            };
            switch (bp)
            {
                case LineBreakpoint l: r["kind"] = "Line"; r["line"] = l.Line; r["col"] = l.Column; break;
                case CommandBreakpoint c: r["kind"] = "Command"; r["cmd"] = c.Command; break;
                case VariableBreakpoint v: r["kind"] = "Variable"; r["var"] = v.Variable; r["mode"] = (int)v.AccessMode; break;
            }
            return r;
        }

        /// <summary>A value from the caller: plain values, lists, dictionaries and script blocks; anything else by its text.</summary>
        public static object Value(JsonNode n)
        {
            if (n is not JsonObject o) return null;
            switch ((string)o["k"])
            {
                case "p": return PlainValue((string)o["t"], (string)o["v"]);
                // The block is looked up by its id through Bridge.Block, and it is rebuilt from
                // its text when that gives null.
                case "sb": return Bridge.Block((int?)o["h"] ?? 0) ?? ScriptBlock.Create((string)o["v"]);
                case "r": return Bridge.Proxy(o);
                case "void": return System.Management.Automation.Internal.AutomationNull.Value;   // a void method's result: no output
                case "a": return o["items"].AsArray().Select(Value).ToArray();
                case "d":
                    var h = new Hashtable(StringComparer.OrdinalIgnoreCase);
                    // Keys compare without regard to case, and a null key becomes the empty string
                    // because a Hashtable refuses null keys.
                    foreach (var kv in o["items"].AsArray()) h[Value(kv[0]) ?? ""] = Value(kv[1]);
                    return h;
                default: return (string)o["s"];
            }
        }

        static object PlainValue(string t, string v)
        {
            var c = CultureInfo.InvariantCulture;
            switch (t)
            {
                case "System.String": return v;
                case "System.Boolean": return bool.Parse(v);
                case "System.Char": return v[0];
                case "System.DateTime": return DateTime.Parse(v, c, DateTimeStyles.RoundtripKind);
                case "System.TimeSpan": return TimeSpan.Parse(v, c);
                case "System.Guid": return Guid.Parse(v);
                case "System.Drawing.Color":
                    return v.StartsWith("#") ? System.Drawing.Color.FromArgb(int.Parse(v.Substring(1), NumberStyles.HexNumber)) : System.Drawing.Color.FromName(v);
            }
            var type = Type.GetType(t);
            return type != null && type.IsPrimitive || t == "System.Decimal" ? Convert.ChangeType(v, type, c) : v;
        }

        public static Exception MakeException(JsonObject t)
        {
            string type = (string)t["type"], msg = (string)t["msg"];
            var inner = t["inner"] is JsonObject i ? MakeException(i) : null;
            // Only three types are rebuilt by name, and any other comes back as RuntimeException
            // with the message. PipelineStoppedException drops the message and inner exception,
            // although the library type has a constructor that takes both.
            return type switch
            {
                "System.Management.Automation.Host.PromptingException" => new System.Management.Automation.Host.PromptingException(msg, inner),
                "System.Management.Automation.PipelineStoppedException" => new PipelineStoppedException(),
                "System.Management.Automation.Host.HostException" => new System.Management.Automation.Host.HostException(msg, inner),
                _ => new RuntimeException(msg, inner)
            };
        }
    }
}
