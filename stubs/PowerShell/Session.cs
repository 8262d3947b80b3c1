// Stand-in for Windows PowerShell's System.Management.Automation: the session's items (variables,
// commands, aliases, modules, drives, parameters), invocation and error records, script blocks and the
// engine's exceptions, as the helper program reports them from the real PowerShell session.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Management.Automation
{
    public interface IContainsErrorRecord { ErrorRecord ErrorRecord { get; } }

    public class RuntimeException : SystemException, IContainsErrorRecord
    {
        ErrorRecord _record;
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
        public RuntimeException(string message, Exception innerException) : base(message, innerException) { }
        internal string ErrorId = "RuntimeException";
        internal InvocationInfo Invocation;
        public virtual ErrorRecord ErrorRecord
        {
            get { return _record ?? (_record = new ErrorRecord(this, ErrorId, ErrorCategory.NotSpecified, null) { InvocationInfo = Invocation }); }
        }
    }

    public class ParseException : RuntimeException
    {
        public ParseException() { }
        public ParseException(string message) : base(message) { }
        public ParseException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class IncompleteParseException : ParseException
    {
        public IncompleteParseException() { }
        public IncompleteParseException(string message) : base(message) { }
        public IncompleteParseException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class PipelineStoppedException : RuntimeException
    {
        public PipelineStoppedException() : base("The pipeline has been stopped.") { }
        public PipelineStoppedException(string message) : base(message) { }
        public PipelineStoppedException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class PipelineClosedException : RuntimeException
    {
        public PipelineClosedException() { }
        public PipelineClosedException(string message) : base(message) { }
        public PipelineClosedException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ActionPreferenceStopException : RuntimeException
    {
        public ActionPreferenceStopException() { }
        public ActionPreferenceStopException(string message) : base(message) { }
        public ActionPreferenceStopException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ExtendedTypeSystemException : RuntimeException
    {
        public ExtendedTypeSystemException() { }
        public ExtendedTypeSystemException(string message) : base(message) { }
        public ExtendedTypeSystemException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class GetValueInvocationException : ExtendedTypeSystemException
    {
        public GetValueInvocationException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class MethodException : ExtendedTypeSystemException
    {
        public MethodException(string message) : base(message) { }
        public MethodException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class MethodInvocationException : MethodException
    {
        public MethodInvocationException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class InvalidRunspaceStateException : SystemException
    {
        public InvalidRunspaceStateException(string message) : base(message) { }
    }

    public class InvalidPipelineStateException : SystemException
    {
        public InvalidPipelineStateException(string message) : base(message) { }
    }

    public enum ErrorCategory
    {
        NotSpecified, OpenError, CloseError, DeviceError, DeadlockDetected, InvalidArgument, InvalidData, InvalidOperation,
        InvalidResult, InvalidType, MetadataError, NotImplemented, NotInstalled, ObjectNotFound, OperationStopped,
        OperationTimeout, SyntaxError, ParserError, PermissionDenied, ResourceBusy, ResourceExists, ResourceUnavailable,
        ReadError, WriteError, FromStdErr, SecurityError, ProtocolError, ConnectionError, AuthenticationError,
        LimitsExceeded, QuotaExceeded, NotEnabled
    }

    public class ErrorCategoryInfo
    {
        internal ErrorCategoryInfo(ErrorCategory category) { Category = category; }
        public ErrorCategory Category { get; }
        public override string ToString() => Category.ToString();
    }

    public class ErrorDetails
    {
        public ErrorDetails(string message) { Message = message; }
        public string Message { get; }
        public override string ToString() => Message;
    }

    public class ErrorRecord
    {
        internal string Text;
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception ?? throw new ArgumentNullException(nameof(exception));
            FullyQualifiedErrorId = errorId;
            CategoryInfo = new ErrorCategoryInfo(errorCategory);
            TargetObject = targetObject;
        }
        public Exception Exception { get; }
        public object TargetObject { get; }
        public ErrorCategoryInfo CategoryInfo { get; }
        public string FullyQualifiedErrorId { get; }
        public ErrorDetails ErrorDetails { get; set; }
        public InvocationInfo InvocationInfo { get; internal set; }
        public override string ToString() => Text ?? ErrorDetails?.Message ?? Exception.Message;
    }

    public enum CommandOrigin { Runspace, Internal }

    public class InvocationInfo
    {
        internal InvocationInfo() { }
        public CommandInfo MyCommand { get; internal set; }
        public Dictionary<string, object> BoundParameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public List<object> UnboundArguments { get; } = new List<object>();
        public int ScriptLineNumber { get; internal set; }
        public int OffsetInLine { get; internal set; }
        public long HistoryId { get; internal set; }
        public string ScriptName { get; internal set; } = "";
        public string Line { get; internal set; } = "";
        public string PositionMessage { get; internal set; } = "";
        public string InvocationName { get; internal set; } = "";
        public int PipelineLength { get; internal set; }
        public int PipelinePosition { get; internal set; }
        /// <summary>
        /// These are fixed values here, whatever the call. In PowerShell, ExpectingInput tells
        /// whether the command receives pipeline input, and CommandOrigin tells whether the command
        /// came from the runspace or from inside the engine.
        /// </summary>
        public bool ExpectingInput => false;
        public CommandOrigin CommandOrigin => CommandOrigin.Runspace;
    }

    /// <summary>
    /// Script text that PowerShell parses (in the helper program) when it is created; or a script block
    /// of a session (Helper, Handle), which runs in that session (nested while it waits for this side).
    /// </summary>
    public class ScriptBlock
    {
        readonly string _text;
        internal HelperConnection Helper;
        internal int Handle;
        internal ScriptBlock(string text) { _text = text; }

        /// <summary>Throws ParseException (IncompleteParseException for input that needs more lines) with PowerShell's message.</summary>
        public static ScriptBlock Create(string script)
        {
            HelperConnection.CheckSyntax(script ?? "");
            return new ScriptBlock(script);
        }

        /// <summary>Runs the script in the default runspace (a nested pipeline while stopped at a breakpoint).</summary>
        public Collection<PSObject> Invoke(params object[] args)
        {
            if (Helper != null)
            {
                var r = Helper.Ask(new Dictionary<string, object>
                {
                    ["op"] = "sb", ["h"] = Handle, ["a"] = (args ?? new object[0]).Select(a => Wire.FromValue(a, true)).ToList()
                });
                return new Collection<PSObject>(((List<object>)r["value"]).Select(Wire.ToPSObject).ToList());
            }
            var rs = Runspaces.Runspace.DefaultRunspace ?? throw new PSInvalidOperationException("There is no runspace to run the script in.");
            var p = rs.CreateNestedOrTopPipeline();
            var cmd = new Runspaces.Command(_text, true);
            foreach (var a in args ?? new object[0]) cmd.Parameters.Add(null, a);
            p.Commands.Add(cmd);
            return p.Invoke();
        }

        public override string ToString() => _text;
    }

    public class PSInvalidOperationException : InvalidOperationException
    {
        public PSInvalidOperationException(string message) : base(message) { }
    }

    [Flags]
    public enum ScopedItemOptions { None = 0, ReadOnly = 1, Constant = 2, Private = 4, AllScope = 8, Unspecified = 16 }

    public class PSVariable
    {
        public PSVariable(string name) : this(name, null) { }
        public PSVariable(string name, object value) : this(name, value, ScopedItemOptions.None) { }
        public PSVariable(string name, object value, ScopedItemOptions options)
        {
            Name = name;
            Value = value;
            Options = options;
        }
        public string Name { get; }
        public virtual object Value { get; set; }
        public virtual string Description { get; set; } = "";
        public virtual ScopedItemOptions Options { get; set; }
        public Collection<Attribute> Attributes { get; } = new Collection<Attribute>();
        public override string ToString() => Name;
    }

    [Flags]
    public enum CommandTypes
    {
        Alias = 1, Function = 2, Filter = 4, Cmdlet = 8, ExternalScript = 16, Application = 32, Script = 64,
        Workflow = 128, Configuration = 256, All = 511
    }

    public class CommandInfo
    {
        internal CommandInfo(string name, CommandTypes type) { Name = name; CommandType = type; }
        public string Name { get; }
        public CommandTypes CommandType { get; }
        public virtual string Definition { get; internal set; } = "";
        public PSModuleInfo Module { get; internal set; }
        public string ModuleName => Module?.Name ?? "";
        public Dictionary<string, ParameterMetadata> Parameters { get; } = new Dictionary<string, ParameterMetadata>(StringComparer.OrdinalIgnoreCase);
        public override string ToString() => Name;
    }

    public class AliasInfo : CommandInfo
    {
        internal AliasInfo(string name) : base(name, CommandTypes.Alias) { }
    }

    public class FunctionInfo : CommandInfo
    {
        internal FunctionInfo(string name, CommandTypes type) : base(name, type) { }
        /// <summary>
        /// Each read builds a new script block from the definition text, with no Helper or Handle
        /// set. Invoking it therefore parses and runs that text through Runspace.DefaultRunspace.
        /// PowerShell instead returns the function's own script block.
        /// </summary>
        public ScriptBlock ScriptBlock => new ScriptBlock(Definition);
    }

    public class CmdletInfo : CommandInfo
    {
        internal CmdletInfo(string name) : base(name, CommandTypes.Cmdlet) { }
    }

    public enum ModuleType { Binary, Script, Manifest, Cim, Workflow }

    public class PSModuleInfo
    {
        internal PSModuleInfo(string name) { Name = name; }
        public string Name { get; }
        public string Path { get; internal set; }
        public Version Version { get; internal set; }
        public string Description { get; internal set; }
        public ModuleType ModuleType { get; internal set; }
        public override string ToString() => Name;
    }

    public class ProviderInfo
    {
        internal ProviderInfo(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    public class PSDriveInfo : IComparable
    {
        /// <summary>
        /// The credential argument is dropped, and this stub has no Credential property.
        /// PowerShell's PSDriveInfo keeps the credential.
        /// </summary>
        public PSDriveInfo(string name, ProviderInfo provider, string root, string description, PSCredential credential)
        {
            Name = name;
            Provider = provider;
            Root = root;
            Description = description;
        }
        public string Name { get; }
        public ProviderInfo Provider { get; }
        public string Root { get; }
        public string Description { get; set; }
        public string CurrentLocation { get; set; } = "";
        public int CompareTo(object obj) => string.Compare(Name, (obj as PSDriveInfo)?.Name, StringComparison.OrdinalIgnoreCase);
        public override string ToString() => Name;
    }

    public sealed class PSCredential
    {
        public PSCredential(string userName, Security.SecureString password) { UserName = userName; Password = password; }
        public string UserName { get; }
        public Security.SecureString Password { get; }
    }

    [Flags] public enum PSCredentialTypes { Generic = 1, Domain = 2, Default = 3 }
    [Flags] public enum PSCredentialUIOptions { None = 0, ValidateUserNameSyntax = 1, AlwaysPrompt = 2, ReadOnlyUserName = 3, Default = 1 }

    public enum ProgressRecordType { Processing, Completed }

    public class ProgressRecord
    {
        public ProgressRecord(int activityId, string activity, string statusDescription)
        {
            ActivityId = activityId;
            Activity = activity;
            StatusDescription = statusDescription;
        }
        public int ActivityId { get; }
        public int ParentActivityId { get; set; } = -1;
        public string Activity { get; set; }
        public string StatusDescription { get; set; }
        public string CurrentOperation { get; set; }
        public int PercentComplete { get; set; } = -1;
        public int SecondsRemaining { get; set; } = -1;
        public ProgressRecordType RecordType { get; set; }
        public override string ToString() => Activity + " " + StatusDescription;
    }

    public struct SwitchParameter
    {
        readonly bool _present;
        public SwitchParameter(bool isPresent) { _present = isPresent; }
        public bool IsPresent => _present;
        public bool ToBool() => _present;
        public static implicit operator bool(SwitchParameter s) => s._present;
        public static implicit operator SwitchParameter(bool b) => new SwitchParameter(b);
        public override string ToString() => _present.ToString();
    }

    public sealed class ParameterMetadata
    {
        public ParameterMetadata(string name, Type parameterType) { Name = name; ParameterType = parameterType; }
        public string Name { get; set; }
        public Type ParameterType { get; set; }
        public Collection<string> Aliases { get; } = new Collection<string>();
        public Collection<Attribute> Attributes { get; } = new Collection<Attribute>();
        public bool SwitchParameter => ParameterType == typeof(SwitchParameter);
    }

    public class RuntimeDefinedParameter
    {
        public RuntimeDefinedParameter() { }
        public RuntimeDefinedParameter(string name, Type parameterType, Collection<Attribute> attributes)
        {
            Name = name;
            ParameterType = parameterType;
            if (attributes != null) Attributes = attributes;
        }
        public string Name { get; set; }
        public Type ParameterType { get; set; }
        public Collection<Attribute> Attributes { get; } = new Collection<Attribute>();
        public object Value { get; set; }
        public bool IsSet { get; set; }
    }

    public class RuntimeDefinedParameterDictionary : Dictionary<string, RuntimeDefinedParameter>
    {
        public RuntimeDefinedParameterDictionary() : base(StringComparer.OrdinalIgnoreCase) { }
        public string HelpFile { get; set; } = "";
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ParameterAttribute : Attribute
    {
        public const string AllParameterSets = "__AllParameterSets";
        public int Position { get; set; } = int.MinValue;
        public string ParameterSetName { get; set; } = AllParameterSets;
        public bool Mandatory { get; set; }
        public bool ValueFromPipeline { get; set; }
        public bool ValueFromPipelineByPropertyName { get; set; }
        public bool ValueFromRemainingArguments { get; set; }
        public string HelpMessage { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class)]
    public sealed class AliasAttribute : Attribute
    {
        public AliasAttribute(params string[] aliasNames) { AliasNames = aliasNames ?? new string[0]; }
        public IList<string> AliasNames { get; }
    }

    /// <summary>
    /// The engine's parser, reached by reflection (as Windows PowerShell's internal class is):
    /// constructed with (host, RunspaceConfiguration, InitialSessionState), ParseScriptBlock throws
    /// PowerShell's ParseException for a syntax error.
    /// </summary>
    internal class AutomationEngine
    {
        internal AutomationEngine(Host.PSHost hostInterface, Runspaces.RunspaceConfiguration runspaceConfiguration, Runspaces.InitialSessionState iss) { }

        internal ScriptBlock ParseScriptBlock(string script) => ScriptBlock.Create(script);
    }
}
