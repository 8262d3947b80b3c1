// Stand-in for Windows PowerShell's System.Management.Automation: rebuilds the values the helper
// program sends (see its Wire.cs for the shapes) as PSObjects, error records, invocation infos,
// exceptions, session items and breakpoints; and turns plain values into that form to send them, and
// other objects into live objects of this side (ObjectBridge).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation.Host;

namespace System.Management.Automation
{
    internal static class Wire
    {
        static string S(Dictionary<string, object> o, string key) { object v; return o.TryGetValue(key, out v) ? v as string : null; }
        static int I(Dictionary<string, object> o, string key) { object v; return o.TryGetValue(key, out v) && v is long ? (int)(long)v : 0; }
        static bool B(Dictionary<string, object> o, string key) { object v; return o.TryGetValue(key, out v) && v is bool && (bool)v; }
        static object Get(Dictionary<string, object> o, string key) { object v; return o.TryGetValue(key, out v) ? v : null; }

        internal static PSObject ToPSObject(object node)
        {
            var v = ToValue(node);
            return v == null ? null : PSObject.AsPSObject(v);
        }

        internal static object ToValue(object node)
        {
            var o = node as Dictionary<string, object>;
            if (o == null) return null;
            switch (S(o, "k"))
            {
                case "p": return Plain(S(o, "t"), S(o, "v"), Get(o, "e"));
                case "sb": return new ScriptBlock(S(o, "v")) { Helper = Get(o, "c") as HelperConnection, Handle = I(o, "h") };
                case "r": return ObjectBridge.Target(I(o, "h"));
                case "x": return Special(o);
            }
            var members = new List<PSMemberInfo>();
            foreach (Dictionary<string, object> p in (Get(o, "props") as List<object>) ?? new List<object>())
                members.Add(new PSNoteProperty(S(p, "n"), ToValue(Get(p, "v")), S(p, "t")));
            foreach (Dictionary<string, object> m in (Get(o, "meth") as List<object>) ?? new List<object>())
                members.Add(new PSMethod(S(m, "n"), ((List<object>)m["ov"]).Cast<string>(), PSMemberTypes.Method));
            object baseObject = PSCustomObject.SelfInstance;
            var items = Get(o, "items") as List<object>;
            if (S(o, "k") == "a" && items != null) baseObject = items.Select(ToValue).ToArray();
            if (S(o, "k") == "d" && items != null)
            {
                var h = new Hashtable();
                foreach (List<object> kv in items) h[ToValue(kv[0]) ?? ""] = ToValue(kv[1]);
                baseObject = h;
            }
            var typeNames = ((Get(o, "tn") as List<object>) ?? new List<object>()).Cast<string>();
            return new PSObject(baseObject, typeNames, S(o, "s"), members);
        }

        static object Plain(string t, string v, object e)
        {
            var c = CultureInfo.InvariantCulture;
            switch (t)
            {
                case "System.String": return v;
                case "System.Boolean": return bool.Parse(v);
                case "System.Char": return v[0];
                case "System.DateTime": return DateTime.Parse(v, c, DateTimeStyles.RoundtripKind);
                case "System.TimeSpan": return TimeSpan.Parse(v, c);
                case "System.Guid": return new Guid(v);
                case "System.Drawing.Color": return v.StartsWith("#") ? Drawing.Color.FromArgb(int.Parse(v.Substring(1), NumberStyles.HexNumber)) : Drawing.Color.FromName(v);
            }
            var type = Type.GetType(t);
            if (e != null) return type != null && type.IsEnum ? Enum.ToObject(type, (long)e) : (object)v;
            return type != null && (type.IsPrimitive || type == typeof(decimal)) ? Convert.ChangeType(v, type, c) : v;
        }

        static Type TypeOf(string name)
        {
            if (name == null) return typeof(object);
            return Type.GetType(name) ?? typeof(PSObject).Assembly.GetType(name) ?? typeof(object);
        }

        static object Special(Dictionary<string, object> o)
        {
            switch (S(o, "x"))
            {
                case "Exception": return Exception(o);
                case "Invocation": return Invocation(o);
                case "ErrorRecord":
                    var ex = Exception((Dictionary<string, object>)Get(o, "ex")) ?? new RuntimeException(S(o, "s"));
                    var er = new ErrorRecord(ex, S(o, "id"), (ErrorCategory)I(o, "cat"), ToValue(Get(o, "target")))
                    {
                        InvocationInfo = Invocation(Get(o, "inv") as Dictionary<string, object>),
                        Text = S(o, "s")
                    };
                    if (S(o, "details") != null) er.ErrorDetails = new ErrorDetails(S(o, "details"));
                    return er;
                case "Variable":
                    return new PSVariable(S(o, "n"), ToValue(Get(o, "v")), (ScopedItemOptions)I(o, "opt")) { Description = S(o, "d") ?? "" };
                case "Drive":
                    return new PSDriveInfo(S(o, "n"), new ProviderInfo(S(o, "prov")), S(o, "root"), S(o, "desc"), null) { CurrentLocation = S(o, "cur") ?? "" };
                case "Module": return Module(o);
                case "Command": return Command(o);
                case "Breakpoint": return Breakpoint(o);
            }
            return null;
        }

        static PSModuleInfo Module(Dictionary<string, object> o)
        {
            if (o == null) return null;
            ModuleType mt;
            Enum.TryParse(S(o, "mt"), out mt);
            return new PSModuleInfo(S(o, "n"))
            {
                Path = S(o, "path"), Description = S(o, "desc"), ModuleType = mt,
                Version = S(o, "ver") == null ? null : new Version(S(o, "ver"))
            };
        }

        static CommandInfo Command(Dictionary<string, object> o)
        {
            CommandTypes type;
            Enum.TryParse(S(o, "ct"), out type);
            string name = S(o, "n");
            CommandInfo c = type == CommandTypes.Alias ? new AliasInfo(name)
                : type == CommandTypes.Function || type == CommandTypes.Filter ? new FunctionInfo(name, type)
                : type == CommandTypes.Cmdlet ? new CmdletInfo(name)
                : new CommandInfo(name, type);
            c.Definition = S(o, "def") ?? "";
            c.Module = Module(Get(o, "mod") as Dictionary<string, object>);
            foreach (Dictionary<string, object> p in (Get(o, "pars") as List<object>) ?? new List<object>())
            {
                var md = new ParameterMetadata(S(p, "n"), TypeOf(S(p, "t")));
                foreach (string a in (List<object>)p["alias"]) md.Aliases.Add(a);
                if (md.Aliases.Count > 0) md.Attributes.Add(new AliasAttribute(md.Aliases.ToArray()));
                foreach (Dictionary<string, object> a in (List<object>)p["attrs"])
                    md.Attributes.Add(new ParameterAttribute
                    {
                        ParameterSetName = S(a, "set"), Position = I(a, "pos"), Mandatory = B(a, "mand"), ValueFromPipeline = B(a, "vfp"),
                        ValueFromPipelineByPropertyName = B(a, "vfpn"), ValueFromRemainingArguments = B(a, "rest"), HelpMessage = S(a, "help")
                    });
                c.Parameters[md.Name] = md;
            }
            return c;
        }

        static Breakpoint Breakpoint(Dictionary<string, object> o)
        {
            int id = I(o, "id");
            string script = S(o, "script");
            Breakpoint b;
            switch (S(o, "kind"))
            {
                case "Line": b = new LineBreakpoint(id, script, I(o, "line"), I(o, "col")); break;
                case "Variable": b = new VariableBreakpoint(id, script, S(o, "var"), (VariableAccessMode)I(o, "mode")); break;
                default: b = new CommandBreakpoint(id, script, S(o, "cmd")); break;
            }
            b.Enabled = B(o, "on");
            b.HitCount = I(o, "hits");
            if (S(o, "action") != null) b.Action = new ScriptBlock(S(o, "action"));
            return b;
        }

        static InvocationInfo Invocation(Dictionary<string, object> o)
        {
            if (o == null) return null;
            var ii = new InvocationInfo
            {
                ScriptName = S(o, "script") ?? "", ScriptLineNumber = I(o, "line"), OffsetInLine = I(o, "offset"), Line = S(o, "text") ?? "",
                PositionMessage = S(o, "pos") ?? "", InvocationName = S(o, "name") ?? "", PipelineLength = I(o, "plen"),
                PipelinePosition = I(o, "ppos"), HistoryId = I(o, "hist"),
                MyCommand = S(o, "cmd") == null ? null : new CommandInfo(S(o, "cmd"), 0)
            };
            foreach (List<object> kv in (Get(o, "bound") as List<object>) ?? new List<object>())
                ii.BoundParameters[(string)kv[0]] = ToValue(kv[1]);
            return ii;
        }

        static Exception Exception(Dictionary<string, object> o)
        {
            if (o == null) return null;
            string msg = S(o, "msg");
            var inner = Exception(Get(o, "inner") as Dictionary<string, object>);
            RuntimeException ex;
            switch (S(o, "type"))
            {
                case "System.Management.Automation.PipelineStoppedException": ex = new PipelineStoppedException(msg, inner); break;
                case "System.Management.Automation.ActionPreferenceStopException": ex = new ActionPreferenceStopException(msg, inner); break;
                case "System.Management.Automation.ParseException": ex = new ParseException(msg, inner); break;
                case "System.Management.Automation.IncompleteParseException": ex = new IncompleteParseException(msg, inner); break;
                case "System.Management.Automation.Host.HostException": ex = new HostException(msg, inner); break;
                case "System.Management.Automation.Host.PromptingException": ex = new PromptingException(msg, inner); break;
                case "System.Management.Automation.PipelineClosedException": ex = new PipelineClosedException(msg, inner); break;
                default: ex = new RuntimeException(msg, inner); break;
            }
            ex.Invocation = Invocation(Get(o, "inv") as Dictionary<string, object>);
            if (S(o, "id") != null) ex.ErrorId = S(o, "id");
            return ex;
        }

        internal static Dictionary<string, object> FromException(Exception ex)
        {
            if (ex == null) return null;
            return new Dictionary<string, object>
            {
                ["k"] = "x", ["x"] = "Exception", ["type"] = ex.GetType().FullName, ["msg"] = ex.Message, ["inner"] = FromException(ex.InnerException)
            };
        }

        /// <summary>
        /// A value to send: plain values (enums and colours too), arrays, lists, dictionaries and script blocks;
        /// any other object (live: also lists and dictionaries but arrays) as a live object of this side.
        /// </summary>
        internal static object FromValue(object v, bool live = false)
        {
            if (v is PSObject p) v = p.BaseObject is PSCustomObject ? p.ToString() : p.BaseObject;
            if (v == null) return null;
            if (v == ObjectBridge.Void) return new Dictionary<string, object> { ["k"] = "void" };
            if (v is SwitchParameter sw) v = sw.IsPresent;
            if (v is Enum)
                return new Dictionary<string, object> { ["k"] = "p", ["t"] = v.GetType().FullName, ["v"] = v.ToString(), ["e"] = System.Convert.ToInt64(v) };
            if (v is Drawing.Color c)
                return new Dictionary<string, object> { ["k"] = "p", ["t"] = "System.Drawing.Color", ["v"] = c.IsNamedColor ? c.Name : "#" + c.ToArgb().ToString("X8") };
            if (v is string || v is bool || v is char || v is DateTime || v is TimeSpan || v is Guid || v.GetType().IsPrimitive || v is decimal)
            {
                string text = v is DateTime d ? d.ToString("o", CultureInfo.InvariantCulture)
                    : v is TimeSpan ts ? ts.ToString("c", CultureInfo.InvariantCulture)
                    : v is double db ? db.ToString("R", CultureInfo.InvariantCulture)
                    : Convert.ToString(v, CultureInfo.InvariantCulture);
                return new Dictionary<string, object> { ["k"] = "p", ["t"] = v.GetType().FullName, ["v"] = text };
            }
            if (v is ScriptBlock sb) return new Dictionary<string, object> { ["k"] = "sb", ["v"] = sb.ToString(), ["h"] = sb.Handle };
            if (live && !(v is Array) || !(v is IEnumerable) || !IsFramework(v)) return ObjectBridge.Describe(v);
            if (v is IDictionary dict)
            {
                var items = new List<object>();
                foreach (DictionaryEntry e in dict) items.Add(new List<object> { FromValue(e.Key), FromValue(e.Value) });
                return new Dictionary<string, object> { ["k"] = "d", ["items"] = items };
            }
            return new Dictionary<string, object> { ["k"] = "a", ["items"] = ((IEnumerable)v).Cast<object>().Select(x => FromValue(x)).ToList() };
        }

        static bool IsFramework(object v) => v is Array || v.GetType().Assembly == typeof(object).Assembly;
    }
}
