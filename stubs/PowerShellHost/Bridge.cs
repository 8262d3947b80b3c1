// Stand-in helper for Windows PowerShell's System.Management.Automation: live objects of the caller's
// (net48) side in this session. The caller keeps each object in a handle table and sends
// {"k":"r","h":handle,"tn":[type names],"s":text,"p":[[property,settable]...],"m":[methods],"e":enumerable};
// here it becomes a proxy: a PSObject over RemoteObject whose script properties and methods ask the
// caller ("get", "set", "call"), with an indexer ("index") and, for enumerables, "enum".
// New-Object asks the caller ("new") for type names it knows before falling back to the cmdlet.
// A command's text naming a type by its full name ([Namespace.Type]) asks the caller once per name
// ("type"); for a type of the caller's program, a type of that name is made here whose static
// properties read the caller's ("sget").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace PowerShellHost
{
    /// <summary>
    /// A RemoteObject carries only the caller's handle and text, and its indexer and enumeration go
    /// through Bridge. Bridge keeps one PSObject proxy per handle: a repeated handle gets the same
    /// proxy with its text updated, and its members stay as first built. Script blocks are cached
    /// by their text. BlockId gives each block a number from 1 up, since slot 0 holds null. Every
    /// remote access goes through Ask, which turns a reply carrying "throw" into an exception.
    /// DefineTypes asks about each type name once per process, even when the caller knew no such
    /// type.
    /// </summary>
    public class RemoteObject
    {
        internal int H;
        internal string Text;
        public override string ToString() => Text;
        public object this[object key]
        {
            get => Bridge.Index(this, key, null, false);
            set => Bridge.Index(this, key, value, true);
        }
    }

    public class RemoteCollection : RemoteObject, IEnumerable
    {
        public IEnumerator GetEnumerator() => Bridge.Items(this).GetEnumerator();
    }

    public static class Bridge
    {
        static readonly Dictionary<int, PSObject> _proxies = new();
        static readonly List<ScriptBlock> _blocks = new() { null };
        static readonly Dictionary<ScriptBlock, int> _blockIds = new(ReferenceEqualityComparer.Instance);
        static readonly Dictionary<string, ScriptBlock> _scripts = new();

        // New-Object: type names the caller's program knows make its objects; the cmdlet makes the rest.
        internal const string NewObject = @"function global:New-Object {
            [CmdletBinding(DefaultParameterSetName = 'Net')]
            param([Parameter(ParameterSetName = 'Net', Mandatory = $true, Position = 0)][string]$TypeName,
                [Parameter(ParameterSetName = 'Net', Position = 1)][Alias('Args')][object[]]$ArgumentList,
                [Parameter(ParameterSetName = 'Com', Mandatory = $true, Position = 0)][string]$ComObject,
                [Parameter(ParameterSetName = 'Com')][switch]$Strict,
                [System.Collections.IDictionary]$Property)
            if ($TypeName -and -not ($TypeName -as [type])) {
                $r = [PowerShellHost.Bridge]::Make($TypeName, $ArgumentList)
                if ($null -ne $r) {
                    if ($Property) { foreach ($k in $Property.Keys) { $r.$k = $Property[$k] } }
                    return ,$r
                }
            }
            Microsoft.PowerShell.Utility\New-Object @PSBoundParameters
        }";

        static readonly HashSet<string> _typesAsked = new();
        static readonly Regex TypeLiteral = new(@"\[([A-Za-z_]\w*(?:\.\w+)+)\]");
        static ModuleBuilder _types;

        internal static void DefineTypes(string text)
        {
            foreach (Match match in TypeLiteral.Matches(text))
            {
                string name = match.Groups[1].Value;
                lock (_typesAsked) if (!_typesAsked.Add(name)) continue;
                if (Program.Call("type", new JsonObject { ["n"] = name }) is not JsonArray props) continue;
                _types ??= AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("CallerTypes"), AssemblyBuilderAccess.Run).DefineDynamicModule("CallerTypes");
                var tb = _types.DefineType(name, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
                foreach (var p in props)
                {
                    var get = tb.DefineMethod("get_" + (string)p, MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.SpecialName, typeof(object), Type.EmptyTypes);
                    var il = get.GetILGenerator();
                    il.Emit(OpCodes.Ldstr, name);
                    il.Emit(OpCodes.Ldstr, (string)p);
                    il.Emit(OpCodes.Call, typeof(Bridge).GetMethod(nameof(GetStatic)));
                    il.Emit(OpCodes.Ret);
                    tb.DefineProperty((string)p, PropertyAttributes.None, typeof(object), null).SetGetMethod(get);
                }
                tb.CreateType();
            }
        }

        public static object GetStatic(string type, string name) => Ask("sget", new JsonObject { ["t"] = type, ["n"] = name });

        static ScriptBlock Script(string text)
        {
            lock (_scripts)
            {
                if (!_scripts.TryGetValue(text, out var sb)) _scripts[text] = sb = ScriptBlock.Create(text);
                return sb;
            }
        }

        // The caller's exception, without PowerShell's wrapping of the bridge's own method
        static string Unwrapped(string call) => "try { " + call + " } catch { throw $_.Exception.InnerException }";

        internal static PSObject Proxy(JsonObject o)
        {
            int h = (int)o["h"];
            lock (_proxies)
            {
                if (_proxies.TryGetValue(h, out var known))
                {
                    ((RemoteObject)known.BaseObject).Text = (string)o["s"];
                    return known;
                }
                var r = (bool?)o["e"] == true ? new RemoteCollection() : new RemoteObject();
                r.H = h;
                r.Text = (string)o["s"];
                var pso = PSObject.AsPSObject(r);
                var names = o["tn"].AsArray().Select(n => (string)n).ToList();
                for (int i = 0; i < names.Count; i++) pso.TypeNames.Insert(i, names[i]);
                foreach (var p in o["p"].AsArray())
                {
                    string n = (string)p[0];
                    pso.Members.Add(new PSScriptProperty(n, Script(Unwrapped($",[PowerShellHost.Bridge]::Get($this, '{n}')")),
                        (bool)p[1] ? Script(Unwrapped($"[PowerShellHost.Bridge]::Set($this, '{n}', $args[0])")) : null));
                }
                foreach (var m in o["m"].AsArray())
                    pso.Members.Add(new PSScriptMethod((string)m, Script(Unwrapped($",[PowerShellHost.Bridge]::Call($this, '{(string)m}', $args)"))));
                _proxies[h] = pso;
                return pso;
            }
        }

        internal static int BlockId(ScriptBlock sb)
        {
            lock (_blocks)
            {
                if (!_blockIds.TryGetValue(sb, out int id)) { id = _blocks.Count; _blocks.Add(sb); _blockIds[sb] = id; }
                return id;
            }
        }

        internal static ScriptBlock Block(int id) { lock (_blocks) return id > 0 && id < _blocks.Count ? _blocks[id] : null; }

        static int H(object self) => (self is PSObject p ? p.BaseObject : self) is RemoteObject r ? r.H
            : throw new ArgumentException("Not an object of the editor's side.");

        static JsonArray Args(object[] args) => new JsonArray((args ?? Array.Empty<object>()).Select(a => Wire.Object(a, 0)).ToArray());

        static object Ask(string call, JsonObject m)
        {
            var r = Program.Ask(call, m);
            if (r["throw"] is JsonObject t) throw Wire.MakeException(t);
            return Wire.Value(r["value"]);
        }

        public static object Get(object self, string name) => Ask("get", new JsonObject { ["h"] = H(self), ["n"] = name });
        public static void Set(object self, string name, object value)
            => Ask("set", new JsonObject { ["h"] = H(self), ["n"] = name, ["a"] = Args(new[] { value }) });
        public static object Call(object self, string name, object[] args)
            => Ask("call", new JsonObject { ["h"] = H(self), ["n"] = name, ["a"] = Args(args) });
        /// <summary>A new object of the caller's side, or null when the caller knows no such type.</summary>
        public static object Make(string type, object[] args) => Ask("new", new JsonObject { ["n"] = type, ["a"] = Args(args) });

        internal static object Index(RemoteObject r, object key, object value, bool set)
        {
            var m = new JsonObject { ["h"] = r.H, ["a"] = Args(new[] { key }) };
            if (set) m["v"] = Wire.Object(value, 0);
            return Ask("index", m);
        }

        internal static IEnumerable Items(RemoteObject r) => (object[])Ask("enum", new JsonObject { ["h"] = r.H }) ?? Array.Empty<object>();
    }
}
