using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using FenreRix.Engine.Shell.Host;
using FenreRix.ScriptEditor.Shared;

namespace FenreRix.Engine.Shell
{
    /// <summary>
    /// A shell as the editor holds it: one runspace, its debugger events and its session.
    /// </summary>
    public interface IShellPart : IMonadHostRunspace, IDisposable
    {
        Runspace GetRunspace();
        bool IsDisposed { get; }
        bool Debugger_Availability { get; }
        event EventHandler<BreakpointUpdatedEventArgs> Runspace_BreakpointUpdated;
        event EventHandler<TypedEventArgs<bool>> Debugger_AvailabilityChanged;
    }

    /// <summary>
    /// The PowerShell session of a run: a runspace on the shell's host, opened by
    /// SetApartmentStateAndOpen, with its debugger events passed on.
    /// </summary>
    public partial class MonadShell : IShellPart, IHostPart
    {
        /// <summary>
        /// The key, in the extended properties of a result table's first column, of the list of
        /// the objects the run returned (IList&lt;MonadObject&gt;).
        /// </summary>
        public const string MonadObjectsKey = "MonadObjects";

        private readonly MonadHostBase m_Host;
        private bool m_LastAvailability;
        private Runspace m_Runspace;
        private bool m_IgnoreExecutionPolicy;
        private bool m_Disposed;
        protected SettingsManager m_Settings;

        public event EventHandler<DebuggerStopEventArgs> Runspace_DebuggerStop;
        public event EventHandler<BreakpointUpdatedEventArgs> Runspace_BreakpointUpdated;
        public event EventHandler<TypedEventArgs<bool>> Debugger_AvailabilityChanged;

        /// <summary>
        /// A shell whose runspace has no host of its own.
        /// </summary>
        public MonadShell(MonadHostCallback callback)
            : this(null, true)
        {
        }

        public MonadShell(MonadHostBase host, bool formatCommand)
        {
            m_Host = host;
        }

        public Guid ID
        {
            get { return SettingsManager.ID_SHELLPART; }
            set { }
        }

        void IHostPart.Initialize(SettingsManager settings)
        {
            InitializeShell(settings);
        }

        protected virtual void InitializeShell(SettingsManager settings)
        {
            m_Settings = settings;
        }

        /// <summary>
        /// Called while the shell waits for the runspace, so a window can keep painting.
        /// </summary>
        protected virtual void ProcessLongTaskEvents()
        {
        }

        public Runspace Runspace
        {
            get { return m_Runspace; }
        }

        public Runspace GetRunspace()
        {
            return m_Runspace;
        }

        public bool IsDisposed
        {
            get { return m_Disposed; }
        }

        public IPSExecutionContext PSExecutionContext
        {
            get { return m_Runspace == null ? null : new PSExecutionContext(m_Runspace); }
        }

        /// <summary>
        /// True while the session's own debugger can be used: the runspace is open and the host
        /// has no remote runspace pushed. A run that keeps the runspace busy leaves it true.
        /// </summary>
        public bool Debugger_Availability
        {
            get { return m_Runspace != null && m_Runspace.RunspaceStateInfo.State == RunspaceState.Opened && (m_Host == null || !m_Host.IsRunspacePushed); }
        }

        /// <summary>
        /// Set true to run scripts whatever the execution policy (for this session only).
        /// </summary>
        public bool IsIgnoreExecutionPolicy
        {
            get { return m_IgnoreExecutionPolicy; }
            set
            {
                m_IgnoreExecutionPolicy = value;
                if (value && m_Runspace != null)
                {
                    m_Runspace.ExecuteCommand("Set-ExecutionPolicy -ExecutionPolicy Bypass -Scope Process -Force");
                }
            }
        }

        public void SetApartmentStateAndOpen(bool enableSTAMode)
        {
            m_Runspace = m_Host == null ? RunspaceFactory.CreateRunspace() : RunspaceFactory.CreateRunspace(m_Host);
            m_Runspace.ApartmentState = enableSTAMode ? ApartmentState.STA : ApartmentState.MTA;
            m_Runspace.Debugger.DebuggerStop += OnDebuggerStop;
            m_Runspace.Debugger.BreakpointUpdated += OnBreakpointUpdated;
            m_Runspace.AvailabilityChanged += OnAvailabilityChanged;

            Exception error = null;
            Thread opener = new Thread(() =>
            {
                try
                {
                    m_Runspace.Open();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            opener.Start();
            while (!opener.Join(20))
            {
                ProcessLongTaskEvents();
            }
            if (error != null)
            {
                throw error;
            }
        }

        private void OnDebuggerStop(object sender, DebuggerStopEventArgs e)
        {
            EventHandler<DebuggerStopEventArgs> handler = Runspace_DebuggerStop;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void OnBreakpointUpdated(object sender, BreakpointUpdatedEventArgs e)
        {
            EventHandler<BreakpointUpdatedEventArgs> handler = Runspace_BreakpointUpdated;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void OnAvailabilityChanged(object sender, RunspaceAvailabilityEventArgs e)
        {
            bool available = Debugger_Availability;
            EventHandler<TypedEventArgs<bool>> handler = Debugger_AvailabilityChanged;
            if (handler != null && available != m_LastAvailability)
            {
                m_LastAvailability = available;
                handler(this, new TypedEventArgs<bool>(available));
            }
        }

        /// <summary>
        /// The path of a profile script: of all hosts when shellId is null, else of that host;
        /// the user's own when forCurrentUser, else the machine's.
        /// </summary>
        public static string GetProfilePath(string shellId, bool forCurrentUser)
        {
            string folder = forCurrentUser
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WindowsPowerShell")
                : Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0");
            string file = shellId == null ? "profile.ps1" : shellId + "_profile.ps1";
            return Path.Combine(folder, file);
        }

        /// <summary>
        /// Gives the process a default runspace (for script properties read outside a run), once.
        /// </summary>
        public static void CreateDefaultRunspace(bool enableSTAMode)
        {
            if (Runspace.DefaultRunspace == null)
            {
                Runspace runspace = RunspaceFactory.CreateRunspace();
                runspace.ApartmentState = enableSTAMode ? ApartmentState.STA : ApartmentState.MTA;
                runspace.Open();
                Runspace.DefaultRunspace = runspace;
            }
        }

        public void Dispose()
        {
            if (!m_Disposed)
            {
                m_Disposed = true;
                if (m_Runspace != null)
                {
                    m_Runspace.Debugger.DebuggerStop -= OnDebuggerStop;
                    m_Runspace.Debugger.BreakpointUpdated -= OnBreakpointUpdated;
                    m_Runspace.AvailabilityChanged -= OnAvailabilityChanged;
                    m_Runspace.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// A runspace opened elsewhere, seen as a shell: its session and its debugger's stops.
    /// </summary>
    public class MonadHostRunspace : IMonadHostRunspace
    {
        public MonadHostRunspace(Runspace runspace)
        {
            Runspace = runspace;
        }

        public Runspace Runspace { get; private set; }

        public IPSExecutionContext PSExecutionContext
        {
            get { return new PSExecutionContext(Runspace); }
        }

        public event EventHandler<DebuggerStopEventArgs> Runspace_DebuggerStop
        {
            add { Runspace.Debugger.DebuggerStop += value; }
            remove { Runspace.Debugger.DebuggerStop -= value; }
        }
    }

    /// <summary>
    /// Reads the session by running its own commands (Get-Variable, Get-Command, Get-Alias,
    /// Get-PSDrive, Get-ChildItem) in the runspace.
    /// </summary>
    internal class PSExecutionContext : IPSExecutionContext
    {
        private readonly Runspace m_Runspace;

        public PSExecutionContext(Runspace runspace)
        {
            m_Runspace = runspace;
        }

        private IEnumerable<T> Get<T>(string command) where T : class
        {
            return m_Runspace.ExecuteCommand(command).Where(x => x != null).Select(x => x.BaseObject as T).Where(x => x != null);
        }

        private static IDictionary<string, T> ByName<T>(IEnumerable<T> items, Func<T, string> name)
        {
            Dictionary<string, T> result = new Dictionary<string, T>(StringComparer.InvariantCultureIgnoreCase);
            foreach (T item in items)
            {
                result[name(item)] = item;
            }
            return result;
        }

        public IDictionary<string, PSVariable> AllVariables
        {
            get { return ByName(Get<PSVariable>("Get-Variable"), x => x.Name); }
        }

        public IDictionary<string, PSObject> AllVariablesEx
        {
            get { return AllVariables.ToDictionary(x => x.Key, x => PSObject.AsPSObject(x.Value), StringComparer.InvariantCultureIgnoreCase); }
        }

        public IDictionary<string, PSVariable> GetPSVariablesAtScope(string scope)
        {
            return ByName(Get<PSVariable>("Get-Variable -Scope " + Utils.GetQuotedValue(scope)), x => x.Name);
        }

        public IDictionary<string, CommandInfo> AllFunctions
        {
            get { return ByName(Get<CommandInfo>("Get-Command -CommandType Function,Filter"), x => x.Name); }
        }

        public IDictionary<string, CommandInfo> AllAliases
        {
            get { return ByName(Get<CommandInfo>("Get-Alias"), x => x.Name); }
        }

        public IEnumerable<PSDriveInfo> PSDrives
        {
            get { return Get<PSDriveInfo>("Get-PSDrive").ToList(); }
        }

        public Collection<PSObject> GetChildItems(string path, bool recurse)
        {
            return m_Runspace.ExecuteCommand("Get-ChildItem -LiteralPath " + Utils.GetQuotedValue(path) + (recurse ? " -Recurse" : string.Empty));
        }
    }

    /// <summary>
    /// Runs commands in a runspace: a nested pipeline while a run is stopped at a breakpoint,
    /// else a pipeline of its own.
    /// </summary>
    public static class RunspaceExtension
    {
        /// <summary>
        /// True while a run's pipeline is running (set by the pipeline's executor).
        /// </summary>
        public static bool Nested { get; set; }

        public static Collection<PSObject> ExecuteCommand(this Runspace runspace, string command)
        {
            return runspace.ExecuteCommand(command, false, false);
        }

        /// <summary>
        /// With enableConsoleOutput the results and errors go to the host (as typed in the
        /// console) and nothing is returned.
        /// </summary>
        public static Collection<PSObject> ExecuteCommand(this Runspace runspace, string command, bool addToHistory, bool enableConsoleOutput)
        {
            Pipeline pipeline = runspace.RunspaceAvailability == RunspaceAvailability.AvailableForNestedCommand
                ? runspace.CreateNestedPipeline(command, addToHistory)
                : runspace.CreatePipeline(command, addToHistory);
            using (pipeline)
            {
                if (enableConsoleOutput)
                {
                    pipeline.Commands[0].MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                    pipeline.Commands.Add("Out-Default");
                }
                return pipeline.Invoke();
            }
        }
    }

    /// <summary>
    /// A script to run: its text, the file it came from and the arguments for its parameters.
    /// </summary>
    public class ScriptProvider
    {
        public string Script { get; set; }
        public string ScriptName { get; set; }
        /// <summary>
        /// The argument text given to the script's parameters; empty for none.
        /// </summary>
        public string Parameters { get; set; }

        /// <summary>
        /// The script with its arguments: the file invoked with them when the script has a file,
        /// else the text.
        /// </summary>
        public string GetMainScriptWithParam()
        {
            if (!string.IsNullOrEmpty(ScriptName) && File.Exists(ScriptName))
            {
                return "& " + Utils.GetQuotedValue(ScriptName) + (string.IsNullOrEmpty(Parameters) ? string.Empty : " " + Parameters);
            }
            return Script;
        }
    }

    public enum SnapinType
    {
        Snapin,
        Module,
        Manifest
    }

    /// <summary>
    /// A snap-in or module to load into new runspaces.
    /// </summary>
    public partial class SnapinInfo
    {
        public string Name { get; set; }
        public SnapinType Type { get; set; }
        public string ModulePath { get; set; }
    }

    /// <summary>
    /// An object a run returned, read through its PowerShell properties.
    /// </summary>
    public class MonadObject
    {
        public MonadObject(IEnumerable<string> objectType)
        {
            ObjectType = objectType.ToEnsureList();
        }

        private MonadObject(PSObject obj)
            : this(obj == null ? null : obj.TypeNames)
        {
            InternalObject = obj;
        }

        /// <summary>
        /// The names of the object's type and its base types, most derived first.
        /// </summary>
        public List<string> ObjectType { get; private set; }

        public PSObject InternalObject { get; private set; }

        public IEnumerable<string> PropertyNames
        {
            get { return InternalObject == null ? Enumerable.Empty<string>() : InternalObject.Properties.Select(x => x.Name).ToList(); }
        }

        /// <summary>
        /// The object's Name property, else its text.
        /// </summary>
        public string Name
        {
            get
            {
                PSPropertyInfo name = InternalObject == null ? null : InternalObject.Properties["Name"];
                object value = name == null ? null : name.Value;
                return value != null ? value.ToString() : (InternalObject == null ? null : InternalObject.ToString());
            }
        }

        public static MonadObject AsMonadObject(object obj)
        {
            return obj as MonadObject ?? new MonadObject(obj == null ? null : PSObject.AsPSObject(obj));
        }

        public override string ToString()
        {
            return InternalObject == null ? string.Empty : InternalObject.ToString();
        }
    }

    public static class MonadObjectExtension
    {
        public static MonadObject AsMonadObject(this PSObject obj)
        {
            return MonadObject.AsMonadObject(obj);
        }
    }

    public class Pair<TA, TB>
    {
        public Pair(TA a, TB b)
        {
            A = a;
            B = b;
        }

        public TA A { get; set; }
        public TB B { get; set; }
    }

    /// <summary>
    /// The parameters a function's definition declares, read by parsing it in the session.
    /// </summary>
    public class ScriptBlockUtil
    {
        public ScriptBlockUtil(IPSExecutionContext context, string definition)
        {
            Parameters = new RuntimeDefinedParameterDictionary();
            foreach (ParameterMetadata parameter in ParseParameters(definition))
            {
                RuntimeDefinedParameter p = new RuntimeDefinedParameter(parameter.Name, parameter.ParameterType, new Collection<Attribute>());
                foreach (Attribute attribute in parameter.Attributes)
                {
                    p.Attributes.Add(attribute);
                }
                Parameters[parameter.Name] = p;
            }
        }

        public RuntimeDefinedParameterDictionary Parameters { get; private set; }

        private static IEnumerable<ParameterMetadata> ParseParameters(string definition)
        {
            if (string.IsNullOrEmpty(definition))
            {
                return Enumerable.Empty<ParameterMetadata>();
            }
            try
            {
                // The parser runs in a runspace of its own, so a busy session does not block it.
                MonadShell.CreateDefaultRunspace(false);
                using (Pipeline pipeline = Runspace.DefaultRunspace.CreatePipeline())
                {
                    Command command = new Command("param($d) $null = New-Item -Path function:__ScriptBlockUtil -Value $d -Force; Get-Command __ScriptBlockUtil -CommandType Function; Remove-Item function:__ScriptBlockUtil", true);
                    command.Parameters.Add("d", definition);
                    pipeline.Commands.Add(command);
                    CommandInfo info = pipeline.Invoke().Select(x => x.BaseObject as CommandInfo).FirstOrDefault(x => x != null);
                    return info == null ? Enumerable.Empty<ParameterMetadata>() : info.Parameters.Values.ToList();
                }
            }
            catch (Exception ex)
            {
                Logger.StaticLogError(ex);
                return Enumerable.Empty<ParameterMetadata>();
            }
        }
    }

    /// <summary>
    /// Scripts that tell the session where the snippets are ($SnippetsPath, ';'-separated).
    /// </summary>
    public static class SnippetScriptHelper
    {
        public static string GetDefaultSnippetPathScript()
        {
            return "$global:SnippetsPath = " + Utils.GetQuotedValue(Path.Combine(ProductFolder.ExecuteFolder, "snippets"));
        }

        public static string GetAddModuleToSnippetPathScript(string modulePath)
        {
            string folder = Path.Combine(Path.GetDirectoryName(modulePath) ?? string.Empty, "snippets");
            return "$global:SnippetsPath += ';' + " + Utils.GetQuotedValue(folder);
        }
    }
}
