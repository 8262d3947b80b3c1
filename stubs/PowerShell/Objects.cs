// Stand-in for Windows PowerShell's System.Management.Automation: PSObject and its members. A local
// object's members are read by reflection; an object that came back from the helper program carries
// the type names, text, properties and method overloads that PowerShell gave it.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace System.Management.Automation
{
    [Flags]
    public enum PSMemberTypes
    {
        AliasProperty = 1, CodeProperty = 2, Property = 4, NoteProperty = 8, ScriptProperty = 16, PropertySet = 32,
        Method = 64, CodeMethod = 128, ScriptMethod = 256, ParameterizedProperty = 512, MemberSet = 1024, Event = 2048,
        Dynamic = 4096, Properties = 31, Methods = 448, All = 8191
    }

    /// <summary>The base object of a PSObject that has none of its own (rebuilt objects, new PSObject()).</summary>
    public class PSCustomObject
    {
        internal static readonly PSCustomObject SelfInstance = new PSCustomObject();
        private PSCustomObject() { }
        public override string ToString() => "";
    }

    public class PSObject
    {
        readonly object _base;
        readonly string _text;
        readonly bool _remote;
        Collection<string> _typeNames;
        List<PSMemberInfo> _members;

        public PSObject() : this(PSCustomObject.SelfInstance) { }

        public PSObject(object obj)
        {
            _base = obj ?? throw new ArgumentNullException(nameof(obj));
        }

        internal PSObject(object baseObject, IEnumerable<string> typeNames, string text, List<PSMemberInfo> members)
        {
            _base = baseObject;
            _typeNames = new Collection<string>(typeNames.ToList());
            _text = text;
            _remote = true;
            _members = members;
            foreach (var m in members) m.Owner = this;
        }

        public static PSObject AsPSObject(object obj) => obj as PSObject ?? new PSObject(obj);

        public object ImmediateBaseObject => _base;
        public object BaseObject => _base is PSObject p ? p.BaseObject : _base;

        public Collection<string> TypeNames
        {
            get
            {
                if (_typeNames == null)
                {
                    _typeNames = new Collection<string>();
                    for (var t = BaseObject.GetType(); t != null; t = t.BaseType) _typeNames.Add(t.FullName);
                }
                return _typeNames;
            }
        }

        List<PSMemberInfo> AllMembers
        {
            get
            {
                if (_members == null)
                {
                    var list = new List<PSMemberInfo>();
                    if (!(BaseObject is PSCustomObject)) list.AddRange(Reflect(BaseObject));
                    foreach (var m in list) m.Owner = this;
                    _members = list;
                }
                return _members;
            }
        }

        /// <summary>
        /// Windows PowerShell also adapts a .NET object's events and indexers, as Event and
        /// ParameterizedProperty members. This stub reflects only public instance properties
        /// without index parameters and public instance methods that are not special names.
        /// </summary>
        static IEnumerable<PSMemberInfo> Reflect(object o)
        {
            var t = o.GetType();
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.GetIndexParameters().Length == 0) yield return new PSProperty(p.Name, o, p);
            foreach (var g in t.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => !m.IsSpecialName).GroupBy(m => m.Name))
                yield return new PSMethod(g.Key, o, g.ToArray());
        }

        public PSMemberInfoCollection<PSMemberInfo> Members => new PSMemberInfoCollection<PSMemberInfo>(this);
        public PSMemberInfoCollection<PSPropertyInfo> Properties => new PSMemberInfoCollection<PSPropertyInfo>(this);
        public PSMemberInfoCollection<PSMethodInfo> Methods => new PSMemberInfoCollection<PSMethodInfo>(this);

        internal List<PSMemberInfo> MemberList => AllMembers;

        /// <summary>
        /// PowerShell clones an ICloneable base object, but this copy shares the same base. The
        /// internal constructor also marks the copy as rebuilt, so Equals compares it by type names
        /// and text, even when this object is local.
        /// </summary>
        public PSObject Copy() => new PSObject(_base, TypeNames, _text, AllMembers.Select(m => m.Copy()).ToList());

        /// <summary>
        /// This gives the base object's own ToString. Windows PowerShell instead joins the items of
        /// an enumerable base with spaces.
        /// </summary>
        public override string ToString() => _text ?? _base.ToString();

        /// <summary>Compares base objects; objects rebuilt from the helper compare by type names and text.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as PSObject;
            if (_remote && other != null && other._remote)
                return ToString() == other.ToString() && TypeNames.SequenceEqual(other.TypeNames);
            return !_remote && BaseObject.Equals(other != null ? other.BaseObject : obj);
        }

        public override int GetHashCode() => _remote ? (ToString() ?? "").GetHashCode() : BaseObject.GetHashCode();
    }

    /// <summary>The members of one PSObject of one kind, found by name without regard to case.</summary>
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        readonly PSObject _owner;
        internal PSMemberInfoCollection(PSObject owner) { _owner = owner; }

        public T this[string name] => this.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Add(T member)
        {
            if (this[member.Name] != null) throw new ExtendedTypeSystemException("The member " + member.Name + " is already present.");
            member.Owner = _owner;
            _owner.MemberList.Add(member);
        }

        public void Remove(string name) => _owner.MemberList.RemoveAll(m => m is T && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<T> GetEnumerator() => _owner.MemberList.OfType<T>().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class PSMemberInfo
    {
        internal PSObject Owner;
        protected PSMemberInfo(string name) { Name = name; }
        public string Name { get; }
        public abstract PSMemberTypes MemberType { get; }
        public abstract object Value { get; set; }
        public abstract string TypeNameOfValue { get; }
        public bool IsInstance => true;
        public virtual PSMemberInfo Copy() => (PSMemberInfo)MemberwiseClone();
        public override string ToString() => TypeNameOfValue + " " + Name;
    }

    public abstract class PSPropertyInfo : PSMemberInfo
    {
        protected PSPropertyInfo(string name) : base(name) { }
        public abstract bool IsGettable { get; }
        public abstract bool IsSettable { get; }
    }

    /// <summary>A .NET property of a local object.</summary>
    public class PSProperty : PSPropertyInfo
    {
        readonly object _target;
        readonly PropertyInfo _info;
        internal PSProperty(string name, object target, PropertyInfo info) : base(name) { _target = target; _info = info; }
        public override PSMemberTypes MemberType => PSMemberTypes.Property;
        public override bool IsGettable => _info.CanRead;
        public override bool IsSettable => _info.CanWrite;
        public override string TypeNameOfValue => _info.PropertyType.FullName;
        public override object Value
        {
            get
            {
                try { return _info.GetValue(_target, null); }
                catch (TargetInvocationException ex) { throw new GetValueInvocationException(ex.InnerException?.Message ?? ex.Message, ex.InnerException); }
            }
            // The value is stored without conversion, whereas PowerShell first converts it to the
            // property's type.
            set { _info.SetValue(_target, value, null); }
        }
    }

    /// <summary>A property that holds its value; also a property of an object rebuilt from the helper.</summary>
    public class PSNoteProperty : PSPropertyInfo
    {
        object _value;
        readonly string _typeName;
        public PSNoteProperty(string name, object value) : base(name) { _value = value; }
        internal PSNoteProperty(string name, object value, string typeName) : this(name, value) { _typeName = typeName; }
        public override PSMemberTypes MemberType => PSMemberTypes.NoteProperty;
        public override bool IsGettable => true;
        public override bool IsSettable => true;
        public override string TypeNameOfValue => _typeName ?? (_value is PSObject p ? p.TypeNames.FirstOrDefault() : _value?.GetType().FullName) ?? "System.Object";
        public override object Value { get => _value; set => _value = value; }
    }

    public class PSAliasProperty : PSPropertyInfo
    {
        public PSAliasProperty(string name, string referencedMemberName) : this(name, referencedMemberName, null) { }
        public PSAliasProperty(string name, string referencedMemberName, Type conversionType) : base(name)
        {
            ReferencedMemberName = referencedMemberName;
            ConversionType = conversionType;
        }
        public string ReferencedMemberName { get; }
        public Type ConversionType { get; }
        PSPropertyInfo Target => Owner?.Properties[ReferencedMemberName];
        public override PSMemberTypes MemberType => PSMemberTypes.AliasProperty;
        public override bool IsGettable => Target?.IsGettable ?? false;
        public override bool IsSettable => Target?.IsSettable ?? false;
        public override string TypeNameOfValue => ConversionType?.FullName ?? Target?.TypeNameOfValue ?? "System.Object";
        public override object Value
        {
            get
            {
                var v = Target?.Value;
                // Convert.ChangeType covers fewer conversions than the PowerShell conversion rules
                // that the real alias property applies.
                return ConversionType == null || v == null ? v : Convert.ChangeType(v, ConversionType);
            }
            set { if (Target != null) Target.Value = value; }
        }
    }

    public abstract class PSMethodInfo : PSMemberInfo
    {
        protected PSMethodInfo(string name) : base(name) { }
        public abstract Collection<string> OverloadDefinitions { get; }
        public abstract object Invoke(params object[] arguments);
        public override object Value { get => this; set => throw new ExtendedTypeSystemException("A method cannot be set."); }
        public override string TypeNameOfValue => GetType().FullName;
        public override string ToString() => string.Join(", ", OverloadDefinitions);
    }

    /// <summary>A .NET method of a local object, or the overloads PowerShell reported for a remote one.</summary>
    public class PSMethod : PSMethodInfo
    {
        readonly object _target;
        readonly MethodInfo[] _methods;
        readonly Collection<string> _definitions;
        readonly PSMemberTypes _type;

        internal PSMethod(string name, object target, MethodInfo[] methods) : base(name)
        {
            _target = target;
            _methods = methods;
            _type = PSMemberTypes.Method;
            _definitions = new Collection<string>(methods.Select(m => m.ReturnType.FullName + " " + m.Name + "("
                + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.FullName + " " + p.Name)) + ")").ToList());
        }

        internal PSMethod(string name, IEnumerable<string> definitions, PSMemberTypes type) : base(name)
        {
            _definitions = new Collection<string>(definitions.ToList());
            _type = type;
        }

        public override PSMemberTypes MemberType => _type;
        public override Collection<string> OverloadDefinitions => _definitions;

        public override object Invoke(params object[] arguments)
        {
            arguments = arguments ?? new object[0];
            // This takes the first overload with as many parameters as there are arguments and
            // passes the arguments unconverted. PowerShell's overload resolution instead weighs
            // parameter types and converts arguments. A PSMethod built from reported definitions
            // has no methods, so its Invoke always throws MethodException.
            var m = _methods?.FirstOrDefault(x => x.GetParameters().Length == arguments.Length);
            if (m == null) throw new MethodException("Cannot find an overload for \"" + Name + "\" and the argument count: \"" + arguments.Length + "\".");
            try { return m.Invoke(_target, arguments); }
            catch (TargetInvocationException ex) { throw new MethodInvocationException(ex.InnerException?.Message ?? ex.Message, ex.InnerException); }
        }
    }

    public class PSParameterizedProperty : PSMethodInfo
    {
        readonly Collection<string> _definitions;
        internal PSParameterizedProperty(string name, IEnumerable<string> definitions) : base(name) { _definitions = new Collection<string>(definitions.ToList()); }
        public override PSMemberTypes MemberType => PSMemberTypes.ParameterizedProperty;
        public override Collection<string> OverloadDefinitions => _definitions;
        /// <summary>
        /// This always throws, whereas PowerShell's parameterized property calls the indexer.
        /// </summary>
        public override object Invoke(params object[] arguments) => throw new ExtendedTypeSystemException("The property " + Name + " cannot be read here.");
    }
}
