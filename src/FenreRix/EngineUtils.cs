/*
 * Reflection and threading helpers. InternalBinder looks up a member by name on the target's
 * runtime type and then on each base type in turn, and takes the first declaration it finds. It
 * tries the table of alternative field or property paths only when that direct lookup fails.
 * ProducerConsumerQueue hands actions from any thread to one background thread, which runs them in
 * arrival order. PropertyRestorer pairs a property set with its undo in Dispose, TypesCache
 * indexes the public types of loaded assemblies on first use, and ScriptUtils compares file paths
 * after resolving them to full form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace FenreRix
{
    /// <summary>
    /// A method to call through InternalBinder: its name and arguments.
    /// </summary>
    public class InvokeMethodParameter
    {
        public InvokeMethodParameter(string name)
            : this(name, new object[0])
        {
        }

        public InvokeMethodParameter(string name, object[] args)
        {
            Name = name;
            // A null args becomes an empty array, so Fits and Invoke always get an array, and a
            // null means a call with no arguments.
            Args = args ?? new object[0];
        }

        public string Name { get; private set; }
        public object[] Args { get; private set; }
    }

    /// <summary>
    /// Reaches an object's members by name, public or not (fields, properties and methods of
    /// the object's type and its base types). Under Mono, WinForms' internals that callers name
    /// as .NET Framework has them are reached by Mono's names (a path of fields or properties).
    /// </summary>
    public class InternalBinder
    {
        /// <summary>
        /// Instance without Static means static members are never found; NonPublic lets private,
        /// protected and internal members be reached.
        /// </summary>
        private const BindingFlags c_Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Each key is a runtime full type name, a dot and the requested member name. Each value is
        /// a path of member names that is walked in order.
        /// </summary>
        private static readonly Dictionary<string, string[]> s_MonoNames = new Dictionary<string, string[]>
        {
            { "System.Windows.Forms.PropertyGrid.gridView", new[] { "property_grid_view" } },
            { "System.Windows.Forms.PropertyGridInternal.PropertyGridView.Edit", new[] { "grid_textbox", "textbox" } },
            { "System.Windows.Forms.PropertyGridInternal.PropertyGridView.FocusInside", new[] { "ContainsFocus" } },
        };
        private readonly object m_Target;

        /// <summary>
        /// The member reached by Mono's names for the .NET Framework one; false if there is none.
        /// </summary>
        private bool TryMonoPath(string name, out object value)
        {
            string[] path;
            value = m_Target;
            // The key uses the runtime type, so a class derived from PropertyGrid does not match
            // the PropertyGrid entry.
            if (m_Target == null || !s_MonoNames.TryGetValue(m_Target.GetType().FullName + "." + name, out path))
            {
                return false;
            }
            // For the Edit key, the first step reads grid_textbox from the target and the second
            // reads textbox from that result. Each step prefers a field and otherwise reads a
            // property, so a part that is neither throws from GetProperty.
            foreach (string part in path)
            {
                InternalBinder step = new InternalBinder(value);
                value = step.IsFieldExist(part) ? step.GetField(part) : step.GetProperty(part);
            }
            return true;
        }

        public InternalBinder(object target)
        {
            m_Target = target;
        }

        /// <summary>
        /// Binds to a new instance of the assembly's type, made with the constructor that takes
        /// the arguments.
        /// </summary>
        public InternalBinder(Assembly assembly, string typeName, object[] args)
        {
            Type type = assembly.GetType(typeName, true);
            // With c_Flags, a non-public constructor that matches the arguments can be chosen;
            // GetType with true throws when the name is not in the assembly.
            m_Target = Activator.CreateInstance(type, c_Flags, null, args, null);
        }

        private FieldInfo FindField(string name)
        {
            // DeclaredOnly on each type up the chain finds private fields declared by base
            // classes, which a lookup on the derived type alone would not return. The most derived
            // declaration wins, and a null target yields null.
            for (Type t = m_Target == null ? null : m_Target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, c_Flags | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        private PropertyInfo FindProperty(string name)
        {
            for (Type t = m_Target == null ? null : m_Target.GetType(); t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, c_Flags | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    return property;
                }
            }
            return null;
        }

        private MethodInfo FindMethod(InvokeMethodParameter p)
        {
            for (Type t = m_Target == null ? null : m_Target.GetType(); t != null; t = t.BaseType)
            {
                // Within one type, the first declared method with the right name whose parameters
                // fit is taken. Overloads are not ranked, so Foo(object) and Foo(string) both fit
                // a string argument.
                MethodInfo method = t.GetMethods(c_Flags | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == p.Name && Fits(m.GetParameters(), p.Args));
                if (method != null)
                {
                    return method;
                }
            }
            return null;
        }

        private static bool Fits(ParameterInfo[] parameters, object[] args)
        {
            // The counts must be equal, so optional and params parameters are not filled in. A
            // null fits only a parameter whose type is not a value type. Any other argument must
            // be an instance of the parameter type: an int fits object or int but not long.
            return parameters.Length == args.Length && parameters.Zip(args, (p, a) =>
                a == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(a)).All(x => x);
        }

        public bool IsFieldExist(string name)
        {
            return FindField(name) != null;
        }

        public bool IsPropertyExist(string name)
        {
            return FindProperty(name) != null;
        }

        public bool IsMethodExist(InvokeMethodParameter p)
        {
            return FindMethod(p) != null;
        }

        /// <summary>
        /// Throws MissingFieldException when the object has no such field.
        /// </summary>
        public object GetField(string name)
        {
            FieldInfo field = FindField(name);
            object value;
            // Only a missing field tries the alternative path; an existing field is read directly.
            if (field == null && TryMonoPath(name, out value))
            {
                return value;
            }
            if (field == null)
            {
                // A null target ends here, with a null class name in the exception.
                throw new MissingFieldException(m_Target == null ? null : m_Target.GetType().FullName, name);
            }
            return field.GetValue(m_Target);
        }

        public object GetProperty(string name)
        {
            PropertyInfo property = FindProperty(name);
            object value;
            if (property == null && TryMonoPath(name, out value))
            {
                return value;
            }
            if (property == null)
            {
                throw new MissingMemberException(m_Target == null ? null : m_Target.GetType().FullName, name);
            }
            return property.GetValue(m_Target, null);
        }

        public void SetProperty(string name, object value)
        {
            PropertyInfo property = FindProperty(name);
            // Unlike GetProperty, no alternative path is tried before throwing.
            if (property == null)
            {
                throw new MissingMemberException(m_Target == null ? null : m_Target.GetType().FullName, name);
            }
            property.SetValue(m_Target, value, null);
        }

        /// <summary>
        /// Exceptions the method throws come wrapped in a TargetInvocationException.
        /// </summary>
        public object InvokeMethod(InvokeMethodParameter p)
        {
            MethodInfo method = FindMethod(p);
            if (method == null)
            {
                throw new MissingMethodException(m_Target == null ? null : m_Target.GetType().FullName, p.Name);
            }
            return method.Invoke(m_Target, p.Args);
        }
    }
}

namespace FenreRix.Engine
{
    /// <summary>
    /// Runs queued tasks one after another on a worker thread of its own.
    /// </summary>
    public class ProducerConsumerQueue
    {
        /// <summary>
        /// Shared by producers and the worker; every access is made under a lock on this queue,
        /// which also serves as the monitor for Wait and Pulse.
        /// </summary>
        private readonly Queue<Action> m_Tasks = new Queue<Action>();
        protected Thread worker;

        public ProducerConsumerQueue()
        {
            // As a background thread, the worker does not keep the process alive. It is named
            // after the runtime type, so subclasses get their own thread name.
            worker = new Thread(Work) { IsBackground = true, Name = GetType().Name };
            worker.Start();
        }

        public void EnqueueTask(Action task)
        {
            lock (m_Tasks)
            {
                m_Tasks.Enqueue(task);
                // Pulsing while holding the lock wakes the worker if it is waiting; the worker
                // takes the task once the lock is released.
                Monitor.Pulse(m_Tasks);
            }
        }

        private void Work()
        {
            while (true)
            {
                Action task;
                lock (m_Tasks)
                {
                    while (m_Tasks.Count == 0)
                    {
                        // Wait releases the lock until a pulse arrives, and the loop checks the
                        // count again after waking.
                        Monitor.Wait(m_Tasks);
                    }
                    task = m_Tasks.Dequeue();
                }
                try
                {
                    // The task runs outside the lock, so producers can enqueue while it runs.
                    // Exceptions are logged so the loop keeps serving the tasks after it.
                    task();
                }
                catch (Exception ex)
                {
                    Logger.StaticLogError(ex);
                }
            }
        }
    }

    /// <summary>
    /// Sets an object's property by name and puts the old value back when disposed.
    /// </summary>
    public class PropertyRestorer : IDisposable
    {
        private readonly object m_Target;
        private readonly PropertyInfo m_Property;
        private readonly object m_OldValue;

        public PropertyRestorer(object target, string propertyName, object value)
        {
            m_Target = target;
            // With a null target nothing is set, and Dispose does nothing because m_Property stays
            // null.
            if (target != null)
            {
                // Type.GetProperty with only a name finds public properties only.
                m_Property = target.GetType().GetProperty(propertyName);
                m_OldValue = m_Property.GetValue(target, null);
                m_Property.SetValue(target, value, null);
            }
        }

        public void Dispose()
        {
            if (m_Property != null)
            {
                // Puts back the value captured at construction, whatever the property held in
                // between.
                m_Property.SetValue(m_Target, m_OldValue, null);
            }
        }
    }

    /// <summary>
    /// A value that counts only while Enabled.
    /// </summary>
    public class DisablableValue<T>
    {
        public DisablableValue()
        {
        }

        public DisablableValue(bool enable, T value)
        {
            Enable = enable;
            Value = value;
        }

        public bool Enable { get; set; }
        public T Value { get; set; }
    }
}

namespace FenreRix.Engine.Shared
{
    public static class ScriptUtils
    {
        /// <summary>
        /// True when both name the same file (full paths compared without regard to case).
        /// </summary>
        public static bool IsEqualsPath(string first, string second)
        {
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second))
            {
                // Two null-or-empty values count as equal; if only one is, the result is false.
                return string.IsNullOrEmpty(first) && string.IsNullOrEmpty(second);
            }
            try
            {
                // Relative paths are resolved against the current directory, so "dir\..\A.TXT" and
                // "a.txt" compare equal.
                return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                // When a string is not a valid path, the raw strings are compared, still ignoring
                // case.
                return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// The .NET types of the loaded assemblies by full name, any case; null for an unknown name.
    /// </summary>
    public class TypesCache
    {
        private readonly Dictionary<string, Type> m_Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private int m_AssemblyCount;

        public Type this[string name]
        {
            get
            {
                lock (m_Types)
                {
                    Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    // The index is rebuilt only when the number of loaded assemblies changes.
                    // Entries are overwritten, never cleared, so for a full name held by two types
                    // the one enumerated last wins.
                    if (assemblies.Length != m_AssemblyCount)
                    {
                        m_AssemblyCount = assemblies.Length;
                        // IsPublic is false for nested types, so public nested types are left out
                        // as well as non-public ones.
                        foreach (Type type in assemblies.SelectMany(GetTypes).Where(x => x.IsPublic && x.FullName != null))
                        {
                            m_Types[type.FullName] = type;
                        }
                    }
                    Type result;
                    // A null name returns null instead of reaching the dictionary.
                    return name != null && m_Types.TryGetValue(name, out result) ? result : null;
                }
            }
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, ex.Types has nulls in their places, and the types
                // that did load are kept.
                return ex.Types.Where(x => x != null);
            }
        }
    }

    public class WMIClass
    {
        public WMIClass(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// The WMI namespaces and their classes. There is no WMI under Mono: the collection is empty.
    /// </summary>
    public class WMIClassesCollection
    {
        private readonly Dictionary<string, List<WMIClass>> m_Classes = new Dictionary<string, List<WMIClass>>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<string> Namespaces
        {
            get { return m_Classes.Keys; }
        }

        public IEnumerable<WMIClass> GetClasses(string wmiNamespace)
        {
            List<WMIClass> classes;
            // An unknown namespace gives an empty sequence; a null namespace throws
            // ArgumentNullException from the dictionary.
            return m_Classes.TryGetValue(wmiNamespace, out classes) ? classes : Enumerable.Empty<WMIClass>();
        }
    }
}
