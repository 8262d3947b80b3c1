using System;
using System.Collections.Generic;
using System.Linq;

namespace FenreRix.Engine.Shared
{
    /// <summary>
    /// What is known of a command: its parameters and parameter sets.
    /// </summary>
    public class MonadCommandInfo
    {
        public MonadCommandInfo(bool builtIn, string name, string snapInName, string synopsis, MonadCommandParameterInfo[] parameters)
            : this(builtIn, name, snapInName, synopsis, null, parameters)
        {
        }

        public MonadCommandInfo(bool builtIn, string name, string snapInName, string synopsis,
            IEnumerable<MonadCommandParameterSetInfo> parameterSets, IEnumerable<MonadCommandParameterInfo> parameters)
        {
            BuiltIn = builtIn;
            Name = name;
            SnapInName = snapInName;
            Synopsis = synopsis;
            ParameterSets = parameterSets == null ? null : parameterSets.ToArray();
            Parameters = parameters.ToEnsureArray();
        }

        public bool BuiltIn { get; private set; }
        public string Name { get; private set; }
        public string SnapInName { get; private set; }
        public string Synopsis { get; private set; }
        /// <summary>
        /// Null when the command has no parameter sets.
        /// </summary>
        public MonadCommandParameterSetInfo[] ParameterSets { get; private set; }
        public MonadCommandParameterInfo[] Parameters { get; private set; }
    }

    public class MonadCommandParameterInfo
    {
        public MonadCommandParameterInfo(string defaultValue, string description, bool multipleValues, string name,
            bool pipelineInputByValue, bool pipelineInputByName, string position, bool required, string type,
            bool wildcardChars, bool prompted, IEnumerable<string> aliases)
        {
            DefaultValue = defaultValue;
            Description = description;
            MultipleValues = multipleValues;
            Name = name;
            PipelineInputByValue = pipelineInputByValue;
            PipelineInputByName = pipelineInputByName;
            Position = position;
            Required = required;
            Type = type;
            WildcardChars = wildcardChars;
            Prompted = prompted;
            Aliases = aliases == null ? null : aliases.ToArray();
        }

        public string DefaultValue { get; private set; }
        public string Description { get; private set; }
        public bool MultipleValues { get; private set; }
        public string Name { get; private set; }
        public bool PipelineInputByValue { get; private set; }
        public bool PipelineInputByName { get; private set; }
        /// <summary>
        /// One-based position as text, or "named".
        /// </summary>
        public string Position { get; private set; }
        public bool Required { get; private set; }
        public string Type { get; private set; }
        public bool WildcardChars { get; private set; }
        public bool Prompted { get; private set; }
        public string[] Aliases { get; private set; }

        /// <summary>
        /// The type's name without its namespace, as a tooltip shows it.
        /// </summary>
        public string LastPartType { get { return Type == null ? null : Type.Substring(Type.LastIndexOf('.') + 1); } }
    }

    public class MonadCommandParameterSetInfo
    {
        /// <summary>
        /// The flags are given as text ("True"/"False"), as they are stored.
        /// </summary>
        public MonadCommandParameterSetInfo(string name, string isDefault, string allCommon, string[] parameters)
        {
            Name = name;
            IsDefault = isDefault.ToBoolean();
            AllCommon = allCommon.ToBoolean();
            Parameters = parameters;
        }

        public string Name { get; private set; }
        public bool IsDefault { get; private set; }
        /// <summary>
        /// True when the set also takes the common parameters.
        /// </summary>
        public bool AllCommon { get; private set; }
        public string[] Parameters { get; private set; }
    }

    /// <summary>
    /// A command to run with the parameter values chosen for it.
    /// </summary>
    public class MonadCommand
    {
        public MonadCommand(string name)
        {
            Name = name;
            Parameters = new List<MonadCommandParameter>();
        }

        public string Name { get; private set; }
        /// <summary>
        /// Set when the user is never to be prompted for this command's parameters.
        /// </summary>
        public bool NotPrompted { get; set; }
        public List<MonadCommandParameter> Parameters { get; private set; }
    }

    public class MonadCommandParameter
    {
        private readonly string[] m_Values;

        public MonadCommandParameter(string name, string[] values, string type)
        {
            Name = name;
            m_Values = values;
            Type = type;
        }

        public string Name { get; private set; }
        public string Type { get; private set; }
        /// <summary>
        /// The .NET type named by Type; null when no loaded assembly has it.
        /// </summary>
        public Type SysType
        {
            get { return FindType(Type); }
        }
        /// <summary>
        /// Set when the user is prompted for the value before the command runs.
        /// </summary>
        public bool Prompted { get; set; }

        public string[] GetValuesAsStringArray()
        {
            return m_Values;
        }

        public static Type FindType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            return System.Type.GetType(typeName, false, true)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType(typeName, false, true)).FirstOrDefault(x => x != null);
        }

        /// <summary>
        /// A parameter set to the described parameter's default value, if it has one.
        /// </summary>
        public static MonadCommandParameter CreateFromMonadCommandParameterInfo(MonadCommandParameterInfo info)
        {
            string[] values = string.IsNullOrEmpty(info.DefaultValue) ? null : new[] { info.DefaultValue };
            return new MonadCommandParameter(info.Name, values, info.Type);
        }

        /// <summary>
        /// The stored values: the value list when there is one, else the single value (files of
        /// older versions keep one value in an attribute), else null.
        /// </summary>
        public static string[] GetStringArrayFromValuesOrValue(string[] values, string type, string value)
        {
            if (values != null)
            {
                return values;
            }
            return value == null ? null : new[] { value };
        }
    }

    /// <summary>
    /// A condition on one field of the objects a command returns: field, operator and values.
    /// </summary>
    public class MonadFilter
    {
        private string[] m_Values;

        public string FieldName { get; private set; }
        public string Op { get; private set; }
        public string ValueType { get; private set; }

        public string[] GetValuesAsStringArray()
        {
            return m_Values;
        }

        /// <summary>
        /// Files of older versions keep a filter only as a left part (the field) and a right part
        /// (the value); these are used when no field is given.
        /// </summary>
        public static MonadFilter CreateMondaFilter(string field, string op, string valueType, string[] values,
            string leftPart, string rightPart)
        {
            bool old = string.IsNullOrEmpty(field) && !string.IsNullOrEmpty(leftPart);
            return new MonadFilter
            {
                FieldName = old ? leftPart : field,
                Op = op,
                ValueType = valueType,
                m_Values = old && rightPart != null ? new[] { rightPart } : values
            };
        }
    }

    public class MonadScriptBlock
    {
        public MonadScriptBlock(string script)
        {
            Script = script;
        }

        public string Script { get; private set; }

        public override string ToString()
        {
            return Script;
        }

        public static explicit operator string(MonadScriptBlock block)
        {
            return block.Script;
        }
    }
}

namespace FenreRix.Engine.Shell
{
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;
    using FenreRix.Engine.Shared;

    /// <summary>
    /// The commands known to the PowerShell session, by name.
    /// </summary>
    public static class MonadCommandFactory
    {
        private static readonly Dictionary<string, MonadCommandInfo> s_Commands =
            new Dictionary<string, MonadCommandInfo>(StringComparer.OrdinalIgnoreCase);

        private static readonly TypesCache s_Types = new TypesCache();
        private static readonly WMIClassesCollection s_WMIClasses = new WMIClassesCollection();

        /// <summary>
        /// The session's cmdlets with their parameters, read from a runspace on first use.
        /// </summary>
        public static ICollection<MonadCommandInfo> AllCommands
        {
            get
            {
                lock (s_Commands)
                {
                    if (s_Commands.Count == 0)
                    {
                        MonadShell.CreateDefaultRunspace(false);
                        foreach (CommandInfo command in Runspace.DefaultRunspace.ExecuteCommand("Get-Command -CommandType Cmdlet")
                            .Select(x => x.BaseObject as CommandInfo).Where(x => x != null))
                        {
                            s_Commands[command.Name] = new MonadCommandInfo(true, command.Name, command.ModuleName, string.Empty,
                                command.Parameters.Values.Select(ToParameterInfo).ToArray());
                        }
                    }
                    return s_Commands.Values.ToList();
                }
            }
        }

        public static TypesCache LoadedTypes
        {
            get { return s_Types; }
        }

        public static WMIClassesCollection WMIClasses
        {
            get { return s_WMIClasses; }
        }

        private static MonadCommandParameterInfo ToParameterInfo(ParameterMetadata parameter)
        {
            ParameterAttribute attribute = parameter.Attributes.OfType<ParameterAttribute>().FirstOrDefault() ?? new ParameterAttribute();
            Type type = parameter.ParameterType ?? typeof(object);
            return new MonadCommandParameterInfo(string.Empty, attribute.HelpMessage ?? string.Empty, type.IsArray, parameter.Name,
                attribute.ValueFromPipeline, attribute.ValueFromPipelineByPropertyName,
                attribute.Position < 0 ? "named" : (attribute.Position + 1).ToString(), attribute.Mandatory,
                type.FullName, false, false, parameter.Aliases.ToArray());
        }

        /// <summary>
        /// Null for a command the session does not know.
        /// </summary>
        public static MonadCommandInfo GetCommand(string name)
        {
            MonadCommandInfo info;
            return name != null && s_Commands.TryGetValue(name, out info) ? info : null;
        }
    }
}
