using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Threading;

namespace FenreRix.Engine
{
    /// <summary>
    /// One instance of T for the process, created on first use.
    /// </summary>
    public static class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> s_Instance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get { return s_Instance.Value; }
        }
    }
}

namespace FenreRix.Engine.Shell
{
    /// <summary>
    /// How a shell runs a piece of work: on a thread of its own (the call returns at once), and
    /// whether a run in progress is stopped first.
    /// </summary>
    public class ScriptParameters
    {
        public bool NewThread { get; set; }
        public bool AbortWorker { get; set; }
    }

    /// <summary>
    /// A shell whose modules can be set as a whole.
    /// </summary>
    public interface ISnapinModuleManager
    {
        /// <summary>
        /// Makes snapins the shell's modules: imports those it lacks, removes those left out.
        /// </summary>
        void ConfigureSnapinModule(ICollection<SnapinInfo> snapins, ScriptParameters parameters);
    }

    public partial class SnapinInfo
    {
        public SnapinInfo(string name, SnapinType type, Version version, string description, string modulePath)
        {
            Name = name;
            Type = type;
            Version = version;
            Description = description;
            ModulePath = modulePath;
        }

        public Version Version { get; set; }
        public string Description { get; set; }
    }

    public partial class MonadShell : ISnapinModuleManager
    {
        private ICollection<SnapinInfo> m_Snapins = new List<SnapinInfo>();

        /// <summary>
        /// The session's engine is PowerShell 3.0 or later (its debugger keeps call stack frames
        /// with a function context).
        /// </summary>
        public static bool IsPowerShell30
        {
            get { return true; }
        }

        /// <summary>
        /// The apartment of threads that run script work for the editor.
        /// </summary>
        public static ApartmentState DefaultApartmentState
        {
            get { return ApartmentState.STA; }
        }

        /// <summary>
        /// The modules set with ConfigureSnapinModule.
        /// </summary>
        public ICollection<SnapinInfo> Snapins
        {
            get { return m_Snapins; }
        }

        public void ConfigureSnapinModule(ICollection<SnapinInfo> snapins, ScriptParameters parameters)
        {
            List<string> commands = m_Snapins.Where(x => !snapins.Any(y => SameModule(x, y)))
                .Select(x => "Remove-Module -Name " + Utils.GetQuotedValue(x.Name) + " -ErrorAction SilentlyContinue")
                .Concat(snapins.Where(x => !m_Snapins.Any(y => SameModule(x, y)))
                    .Select(x => "Import-Module " + Utils.GetQuotedValue(x.ModulePath ?? x.Name)))
                .ToList();
            m_Snapins = snapins;
            if (commands.Count == 0)
                return;
            string script = string.Join(Environment.NewLine, commands);
            if (parameters.NewThread)
                new Thread(() => RunWhenAvailable(script)) { IsBackground = true, Name = "ConfigureSnapinModule" }.Start();
            else
                RunWhenAvailable(script);
        }

        private static bool SameModule(SnapinInfo a, SnapinInfo b)
        {
            return string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Waits while the runspace runs a pipeline (a command that asked for the change may still
        /// be running), then runs the script in it.
        /// </summary>
        private void RunWhenAvailable(string script)
        {
            try
            {
                while (m_Runspace.RunspaceAvailability == RunspaceAvailability.Busy)
                    Thread.Sleep(50);
                m_Runspace.ExecuteCommand(script);
            }
            catch (Exception ex)
            {
                Logger.StaticLogError(ex);
            }
        }
    }
}

namespace FenreRix.ViewModel
{
    /// <summary>
    /// A configuration value the SDK reads and sets by name.
    /// </summary>
    public interface IConfigurationPropertyDescriptor
    {
        string Name { get; }
        Func<object> GetterFn { get; }
        void SetValue(object value);
    }

    /// <summary>
    /// A part of the program that gives configuration values; the SDK finds and creates every
    /// implementation in the loaded assemblies (it needs a constructor without parameters).
    /// </summary>
    public interface IConfigurationPropertiesDescriber
    {
        IConfigurationPropertyDescriptor[] ConfigurationPropertiesInfo { get; }
    }

    public static class AssemblyTypesHelper
    {
        /// <summary>
        /// An instance of each concrete class in the assemblies that implements T and has a
        /// constructor without parameters.
        /// </summary>
        public static IEnumerable<T> FindInAssembliesAndCreate<T>(IEnumerable<Assembly> assemblies)
        {
            return assemblies.SelectMany(GetTypes)
                .Where(t => IsCreatable<T>(t))
                .Select(t => (T)Activator.CreateInstance(t));
        }

        /// <summary>
        /// Under Mono the types that need WPF do not load: they are none.
        /// </summary>
        private static bool IsCreatable<T>(Type t)
        {
            try
            {
                return typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null;
            }
            catch (TypeLoadException)
            {
                return false;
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
                return ex.Types.Where(t => t != null);
            }
        }
    }
}
