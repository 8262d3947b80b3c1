// Stand-in for Windows PowerShell's System.Management.Automation: in Windows PowerShell the session
// lives in the caller's process and uses its objects directly. Here an object handed to the session
// is kept in a handle table (for the process's lifetime) and goes as {"k":"r","h":handle,...} with
// its members' names; the helper program's proxy reads and sets properties, calls methods, indexes
// and enumerates it through the calls "get", "set", "call", "index" and "enum", served here by
// reflection on a pool thread; "new" makes an object of a public type of the program's assemblies,
// "type" gives the names of such a type's public static properties and "sget" reads one.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace System.Management.Automation
{
    internal static class ObjectBridge
    {
        sealed class SameObject : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance;
        static readonly List<object> _objects = new List<object> { null };
        static readonly Dictionary<object, int> _handles = new Dictionary<object, int>(new SameObject());
        static readonly Dictionary<Type, object[]> _shapes = new Dictionary<Type, object[]>();
        internal static readonly object Void = new object();   // a void method's result, sent as {"k":"void"}: no output
        static readonly string[] Hidden = { "GetType", "Equals", "GetHashCode", "ToString" };

        internal static object Target(int h) { lock (_objects) return h > 0 && h < _objects.Count ? _objects[h] : null; }

        /// <summary>The object as the helper's proxy needs it: its handle, type names, text and members' names.</summary>
        internal static Dictionary<string, object> Describe(object o)
        {
            int h;
            lock (_objects)
                if (!_handles.TryGetValue(o, out h)) { h = _objects.Count; _objects.Add(o); _handles[o] = h; }
            var t = o.GetType();
            object[] shape;
            lock (_shapes)
                if (!_shapes.TryGetValue(t, out shape))
                {
                    var props = new List<object>();
                    foreach (var p in Hierarchy(t).SelectMany(x => x.GetProperties(Members | BindingFlags.DeclaredOnly)))
                        if (p.GetIndexParameters().Length == 0 && !props.Any(x => string.Equals((string)((List<object>)x)[0], p.Name, StringComparison.OrdinalIgnoreCase)))
                            props.Add(new List<object> { p.Name, p.CanWrite });
                    bool enumerable = o is IEnumerable;
                    if (enumerable && !props.Any(x => (string)((List<object>)x)[0] == "Count")) props.Add(new List<object> { "Count", false });
                    var methods = t.GetMethods(Members).Where(m => (!m.IsSpecialName || m.Name.StartsWith("add_") || m.Name.StartsWith("remove_")) && !Hidden.Contains(m.Name)).Select(m => m.Name)
                        .Distinct().Cast<object>().ToList();
                    var names = Hierarchy(t).Select(x => (object)x.FullName).ToList();
                    _shapes[t] = shape = new object[] { names, props, methods, enumerable };
                }
            string text;
            try { text = o.ToString(); } catch (Exception) { text = t.FullName; }
            return new Dictionary<string, object>
            {
                ["k"] = "r", ["h"] = h, ["tn"] = shape[0], ["s"] = text, ["p"] = shape[1], ["m"] = shape[2], ["e"] = shape[3]
            };
        }

        static IEnumerable<Type> Hierarchy(Type t) { for (; t != null; t = t.BaseType) yield return t; }

        internal static object Serve(Dictionary<string, object> m)
        {
            var call = (string)m["call"];
            var args = m.ContainsKey("a") ? ((List<object>)m["a"]).Select(Wire.ToValue).ToArray() : new object[0];
            if (call == "new") return New((string)m["n"], args);
            if (call == "type") return ProgramType((string)m["n"])?.GetProperties(BindingFlags.Public | BindingFlags.Static).Select(p => (object)p.Name).ToList();
            if (call == "sget") return Wire.FromValue(ProgramType((string)m["t"]).GetProperty((string)m["n"], BindingFlags.Public | BindingFlags.Static).GetValue(null, null), true);
            var target = Target((int)(long)m["h"]) ?? throw new InvalidOperationException("The object is unknown.");
            var t = target.GetType();
            try
            {
                switch (call)
                {
                    case "get":
                        var name = (string)m["n"];
                        var getter = Property(t, name);
                        if (getter == null && name == "Count" && target is IEnumerable e) return Wire.FromValue(e.Cast<object>().Count(), true);
                        if (getter == null) throw new MissingMemberException("The property '" + name + "' cannot be found on " + t.FullName + ".");
                        return Wire.FromValue(getter.GetValue(target, null), true);
                    case "set":
                        var setter = Property(t, (string)m["n"]) ?? throw new MissingMemberException("The property '" + m["n"] + "' cannot be found on " + t.FullName + ".");
                        setter.SetValue(target, Convert(args[0], setter.PropertyType), null);
                        return null;
                    case "call":
                        var methods = Hierarchy(t).SelectMany(x => x.GetMethods(Members | BindingFlags.DeclaredOnly)).Where(x => string.Equals(x.Name, (string)m["n"], StringComparison.OrdinalIgnoreCase)).ToArray();
                        return Wire.FromValue(Invoke(methods, args, (mb, a) => ((MethodInfo)mb).Invoke(target, a), (string)m["n"]), true);
                    case "index":
                        var indexers = Hierarchy(t).SelectMany(x => x.GetProperties(Members | BindingFlags.DeclaredOnly))
                            .Where(p => p.GetIndexParameters().Length == 1).ToArray();
                        if (m.ContainsKey("v"))
                        {
                            var value = Wire.ToValue(m["v"]);
                            var set = indexers.Where(p => p.CanWrite).Select(p => p.GetSetMethod()).ToArray();
                            Invoke(set, new[] { args[0], value }, (mb, a) => ((MethodInfo)mb).Invoke(target, a), "Item");
                            return null;
                        }
                        // as PowerShell indexes lists: from the end for a negative index, nothing past the end
                        if (args[0] is int i && target is ICollection c && !(target is IDictionary))
                        {
                            if (i < 0) i += c.Count;
                            if (i < 0 || i >= c.Count) return null;
                            args[0] = i;
                        }
                        if (indexers.Length == 0 && target is IEnumerable list && args[0] is int n) return Wire.FromValue(list.Cast<object>().ElementAt(n), true);
                        var get = indexers.Where(p => p.CanRead).Select(p => p.GetGetMethod()).ToArray();
                        return Wire.FromValue(Invoke(get, args, (mb, a) => ((MethodInfo)mb).Invoke(target, a), "Item"), true);
                    case "enum":
                        var items = ((IEnumerable)target).Cast<object>().Select(x => Wire.FromValue(x, true)).ToList();
                        return new Dictionary<string, object> { ["k"] = "a", ["items"] = items };
                }
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { throw ex.InnerException; }
            return null;
        }

        static PropertyInfo Property(Type t, string name) => Hierarchy(t)
            .Select(x => x.GetProperty(name, Members | BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase))
            .FirstOrDefault(p => p != null && p.GetIndexParameters().Length == 0);

        /// <summary>A public type of the program's own assemblies (not the framework's) made with the arguments; null for other names.</summary>
        static object New(string name, object[] args)
        {
            var type = ProgramType(name);
            if (type == null || type.IsAbstract) return null;
            try { return Wire.FromValue(Invoke(type.GetConstructors(), args, (mb, a) => ((ConstructorInfo)mb).Invoke(a), name), true); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { throw ex.InnerException; }
        }

        static Type ProgramType(string name) => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !IsFramework(a.GetName().Name))
            .Select(a => a.GetType(name, false, true)).FirstOrDefault(x => x != null && x.IsPublic);

        static bool IsFramework(string name) => name == "mscorlib" || name == "netstandard" || name.StartsWith("System") || name.StartsWith("Microsoft")
            || name.StartsWith("Mono") || name.StartsWith("xunit");

        /// <summary>Calls the overload whose parameters take the arguments, preferring those that need no conversion.</summary>
        static object Invoke(MethodBase[] overloads, object[] args, Func<MethodBase, object[], object> call, string name)
        {
            MethodBase best = null;
            object[] bestArgs = null;
            int bestScore = -1;
            foreach (var mb in overloads)
            {
                var ps = mb.GetParameters();
                // Parameters past the arguments must be optional: they take their default values.
                if (ps.Length < args.Length || ps.Skip(args.Length).Any(p => !p.IsOptional)) continue;
                var converted = ps.Select(p => p.DefaultValue).ToArray();
                int score = 0;
                bool ok = true;
                for (int i = 0; i < args.Length && ok; i++)
                {
                    var a = args[i] is PSObject p && !(p.BaseObject is PSCustomObject) ? p.BaseObject : args[i];
                    if (a == null || ps[i].ParameterType.IsInstanceOfType(a)) score++;
                    try { converted[i] = Convert(a, ps[i].ParameterType); } catch (Exception) { ok = false; }
                }
                if (ok && score > bestScore) { best = mb; bestArgs = converted; bestScore = score; }
            }
            if (best == null) throw new MethodException("Cannot find an overload for \"" + name + "\" and the argument count: \"" + args.Length + "\".");
            var r = call(best, bestArgs);
            return (best as MethodInfo)?.ReturnType == typeof(void) ? Void : r;
        }

        /// <summary>A delegate (an event handler: add_Event) that runs the script block with its arguments.</summary>
        static Delegate Handler(Type t, ScriptBlock sb)
        {
            var invoke = t.GetMethod("Invoke");
            if (invoke.ReturnType != typeof(void)) throw new InvalidCastException("A script block cannot be a \"" + t.FullName + "\".");
            var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var args = Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object))));
            return Expression.Lambda(t, Expression.Call(Expression.Constant(sb), typeof(ScriptBlock).GetMethod("Invoke"), args), ps).Compile();
        }

        static object Convert(object v, Type t)
        {
            if (v is PSObject p && !(p.BaseObject is PSCustomObject)) v = p.BaseObject;
            if (v == null) return t.IsValueType && Nullable.GetUnderlyingType(t) == null ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t.IsEnum) return v is string s ? Enum.Parse(t, s, true) : Enum.ToObject(t, v);
            if (t == typeof(string)) return v.ToString();
            if (v is ScriptBlock sb && typeof(Delegate).IsAssignableFrom(t)) return Handler(t, sb);
            if (t.IsArray)
            {
                var items = (v is IEnumerable e && !(v is string) ? e.Cast<object>() : new[] { v }).Select(x => Convert(x, t.GetElementType())).ToArray();
                var arr = Array.CreateInstance(t.GetElementType(), items.Length);
                Array.Copy(items, arr, items.Length);
                return arr;
            }
            var converter = ComponentModel.TypeDescriptor.GetConverter(t);
            if (!(v is IConvertible && t.IsPrimitive) && converter.CanConvertFrom(v.GetType()))
                return converter.ConvertFrom(null, Globalization.CultureInfo.InvariantCulture, v);
            if (v is IConvertible && (t.IsPrimitive || t == typeof(decimal) || t == typeof(DateTime)))
                return System.Convert.ChangeType(v, t, Globalization.CultureInfo.InvariantCulture);
            throw new InvalidCastException("Cannot convert \"" + v + "\" to \"" + t.FullName + "\".");
        }
    }
}
