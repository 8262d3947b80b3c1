/*
 * Holds the static tables that PowerShell completion and tooltips draw on: commands with their
 * parameters, functions, aliases, variables, drives, operators, common parameters, short type
 * names and WMI classes. Initialize loads the fixed command set and the resource strings.
 * InitializeProviderISense then reads the live runspace through PSEditorProviderItems, rebuilds
 * the alias-aware command table from the cmdlet table plus runspace functions and aliases, and
 * raises PSProviderItemsChanged. Variable lookups prefer a debugger scope set by
 * InitializeWithDebuggerManager and fall back to the runspace. Aliases and AutoVariables raise
 * PropertyChanged only when their contents differ from the previous value.
 */
namespace FenreRix.PSLanguage
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Management.Automation;
    using ActiproSoftware.SyntaxEditor;
    using Properties;
    using FenreRix.Engine.Shared;
    using FenreRix.Engine.Shell;
    using FenreRix.Engine.Shell.Host;
    using System.Linq;

    /// <summary>
    /// All state is static, so every editor in the process shares one set of tables;
    /// provider-backed properties copy their data under _syncObject, while command lookups read the
    /// current dictionary without locking.
    /// </summary>
    public static class PSCommandISense
    {
        #region Private Declarations
        //This object is used to lock any access to the list of Commands and any thread that 
        //want to read from the list should lock the object first.
        private static Object _syncObject = new Object();

        /// <summary>
        /// Holds only the commands passed to Initialize, keyed case-insensitively, so a lookup of
        /// "get-childitem" finds "Get-ChildItem"; runspace functions and aliases never enter it.
        /// </summary>
        private static Dictionary<string, MonadCommandInfo> _monadCommandInfoCollectionCmdletsOnly = new Dictionary<string, MonadCommandInfo>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// The table every command lookup reads; it shares its instance with the cmdlet table after
        /// Initialize and becomes a separate copy once InitializeProviderISense adds functions and
        /// aliases.
        /// </summary>
        private static Dictionary<string, MonadCommandInfo> _monadCommandInfoCollectionWithAliases = new Dictionary<string, MonadCommandInfo>(StringComparer.InvariantCultureIgnoreCase);
        private static TypesCache _loadedTypes;

        private static NameValueCollection _psCommonParamsDescriptions;
        /// <summary>
        /// Starts empty rather than null because the AutoVariables setter reads the current list to
        /// compare it with the new one.
        /// </summary>
        private static NameValueCollection _psAutoVariablesList = new NameValueCollection();
        private static NameValueCollection _psOperatorsList;
        private static List<string> _shortTypesAliasesList; //sample "datetime"
        private static List<string> _aliases = new List<string>();

        // Cache for the WMI classes and items to support intelliprompt
        private static FenreRix.Engine.Shared.WMIClassesCollection mWMINameSpaces;
        
        /// <summary>
        /// Exposed through StaticMembersCache and keyed by type name; nothing here adds entries, so
        /// code that uses it fills it.
        /// </summary>
        private static Dictionary<string, List<IntelliPromptMemberListItem> > staticMembersIntelliPromptCache = new Dictionary<string, List<IntelliPromptMemberListItem>>();
        private static Dictionary<string, List<IntelliPromptMemberListItem>> instanceMembersIntelliPromptCache = new Dictionary<string, List<IntelliPromptMemberListItem>>();
        /// <summary>
        /// Maps a WMI namespace string to its class list; it is created by Initialize, so
        /// GetWMIClassesItems needs Initialize to have run first.
        /// </summary>
        private static Dictionary<string, IntelliPromptMemberListItem[]> mWMINameISenseItems;
        private static PSEditorProviderItems _providerItems;
        /// <summary>
        /// Set only as the last step of Initialize, after the command tables and resource strings
        /// are in place.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// While this or its PSVariables is null, every variable lookup falls back to
        /// RunspaceVariables.
        /// </summary>
        private static IVariablesProvider _variablesProvider;
        #endregion

        //The list of the WMI classes
        public static IList<WMIClass> _wmiClassesCache ;

        /// <summary>
        /// Raised with a null sender, since the class is static, after InitializeProviderISense has
        /// rebuilt the provider-backed tables.
        /// </summary>
        public static event EventHandler PSProviderItemsChanged;

        /// <summary>
        /// allCommandsCollection must not hold two names that differ only in case, because
        /// Dictionary.Add throws ArgumentException on a duplicate key under the case-insensitive
        /// comparer.
        /// </summary>
        public static void Initialize(ICollection<MonadCommandInfo> allCommandsCollection, TypesCache loadedTypes, WMIClassesCollection WMINameSpaces)
        {
            // A fresh dictionary drops commands left over from an earlier call instead of merging
            // with them.
            _monadCommandInfoCollectionCmdletsOnly = new Dictionary<string, MonadCommandInfo>(StringComparer.InvariantCultureIgnoreCase);

            foreach (MonadCommandInfo monadCommandInfo in allCommandsCollection)
            {
                _monadCommandInfoCollectionCmdletsOnly.Add(monadCommandInfo.Name, monadCommandInfo);
            }
            // Both fields now point to the same dictionary, so until InitializeProviderISense
            // builds a separate copy, lookups see only the cmdlets passed in here.
            _monadCommandInfoCollectionWithAliases = _monadCommandInfoCollectionCmdletsOnly;
            _loadedTypes = loadedTypes;
            _shortTypesAliasesList = FillTypeShortAliases();

            // Loads the automatic variables, common parameter and operator descriptions; the
            // AutoVariables setter inside it may raise PropertyChanged during initialization.
            SetISenseStringsFromResource();

            mWMINameSpaces = WMINameSpaces;
            // Starts an empty per-namespace cache, so any WMI lists cached before a repeated
            // Initialize are discarded.
            mWMINameISenseItems = new Dictionary<string, IntelliPromptMemberListItem[]>();
            _initialized = true;
        }

        /// <summary>
        /// Takes the debugger's variable source; passing null brings all variable lookups back to
        /// the runspace variables.
        /// </summary>
        public static void InitializeWithDebuggerManager(IVariablesProvider variablesProvider)
        {
            _variablesProvider = variablesProvider;
        }

        /// <summary>
        /// Returns a collection of the PSVariables defined in the current scope, with:
        ///     Dictionary.Key  - PSVariable.Name
        ///     Dictionary.Value - PSVariable.PSObject.Base
        /// </summary>
        public static IDictionary<string, PSObject> PSVariables
        {
            // Variables whose value is null are left out, and each value is wrapped with
            // PSObject.AsPSObject so callers always get a PSObject.
            get
            {
                // ToDictionary<> removes entries having the same keys [PG-776]

                return GetCurrentPsVariableDictionary()
                   .Values
                   .Where(v => v.Value != null)
                   .ToDictionary(v => v.Name, v => PSObject.AsPSObject(v.Value), StringComparer.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Gets the names of all available PowerShell variables at the current debugger scope.
        /// </summary>
        /// <value>A collection of variable names.</value>
        public static IEnumerable<string> PSVariableKeys
        {
            // Keys are taken from each PSVariable's Name rather than from the dictionary key, and
            // variables with null values are included, unlike in PSVariables.
            get { return GetCurrentPsVariableDictionary().Select(x => x.Value.Name); }
        }

        /// <summary>
        /// Gets the variables in the current debugger scope; or the runspace variables if there is none.
        /// </summary>
        /// <returns></returns>
        static IDictionary<string, PSVariable> GetCurrentPsVariableDictionary()
        {
            // The debugger scope is used only when the provider exists and currently exposes a
            // variable table.
            if (_variablesProvider == null || _variablesProvider.PSVariables == null)
            {
                // Return main Powershell runspace variables

                return RunspaceVariables;
            }
            return _variablesProvider.PSVariables;  // Return debugging variables
        }

        /// <summary>
        /// Gets a PowerShell variable in the current debugger scope, if possible; otherwise null.
        /// </summary>
        /// <param name="name">The variable name.</param>
        /// <returns>A PSVariable object.</returns>
        public static PSVariable GetPSVariable(string name)
        {
            // Scoped lookups are possible only through the debugger provider; without it this
            // method returns null even if the runspace has the variable.
            if (_variablesProvider != null && _variablesProvider.PSVariables != null)
            {
                string scope = string.Empty;
                // A qualified name is split at the colon: "global:foo" gives scope "global" and
                // name "foo"; only the first two parts are used, and with no colon the scope stays
                // empty.
                var found = name.Contains(":");
                if (found)
                {
                    var nameParts = name.Split(':');
                    scope = nameParts[0];
                    name = nameParts[1];
                }
                // Errors from the provider's scope lookup are logged and turned into a null result
                // instead of reaching the caller.
                try
                {
                    var variables = _variablesProvider.GetPSVariablesAtScope(scope);
                    if (variables.ContainsKey(name))
                    {
                        return variables[name];
                    }
                }
                catch (Exception ex)
                {
                   Logger.StaticLogError(ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a collection of the PS variables currently in scope, with:
        ///     Dictionary.Key  - PSVariable.Name
        ///     Dictionary.Value - PSVariable.Type
        /// </summary>
        public static IDictionary<string, Type> PSVariablesTypes
        {
            // Chooses its source with the same rule as GetCurrentPsVariableDictionary, preferring
            // the debugger scope over the runspace.
            get
            {
                var runspaceVariables = _variablesProvider != null && _variablesProvider.PSVariables != null
                    ? _variablesProvider.PSVariables
                    : RunspaceVariables;

                var variablesTypes = new Dictionary<string, Type>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var variable in runspaceVariables.Values)
                {
                    // Variables with null values have no type to report and are skipped.
                    if (variable.Value != null)
                    {
                        // A PSObject is unwrapped to its base object, so a PSObject wrapping an
                        // int reports System.Int32 rather than PSObject.
                        variablesTypes.Add(variable.Name, variable.Value is PSObject ? ((PSObject)variable.Value).BaseObject.GetType() : variable.Value.GetType());
                    }
                }

                return variablesTypes;
            }
        }

        /// <summary>
        /// Returns a collection with static members (properties and methods) intended for the IntelliPrompt
        /// of each type that is cached. The collection will be filled on demand when a type has been
        /// detected that hasn't been cached before so the first time a static type is used in a session
        /// performance might be influenced. This data is used by the variable information map in
        /// PGScriptTokenScanner.
        /// </summary>
        public static Dictionary<string, List<IntelliPromptMemberListItem>> StaticMembersCache
        {
            get { return staticMembersIntelliPromptCache; }
        }

        /// <summary>
        /// Like StaticMembersCache, but containing instance members (bot properties and methods).
        /// </summary>
        public static Dictionary<string, List<IntelliPromptMemberListItem>> InstanceMembersCache
        {
            get { return instanceMembersIntelliPromptCache; }
        }

        /// <summary>
        /// The whole rebuild runs under _syncObject, so PSDrives, Functions and RunspaceVariables
        /// never copy a half-built provider table.
        /// </summary>
        public static void InitializeProviderISense(IMonadHostRunspace shell)
        {
            lock (_syncObject)
            {
                _shell = shell;

                if (_shell != null)
                {
                    // PSEditorProviderItems is built from the shell, and every drive, function,
                    // alias and variable table below comes from it.
                    _providerItems = new PSEditorProviderItems(_shell);
                    if (_providerItems != null)
                    {
                        // Add automatics variables
                        NameValueCollection autoVariablesLists = new NameValueCollection();

                        // Each provider variable name gets a "$" prefix to match the keys of the
                        // resource list, so "Error" finds the "$Error" description; names with no
                        // description get an empty string.
                        foreach (string var in _providerItems.Variables.Keys)
                        {
                            // Descriptions are read from the list current when this runs, so a
                            // repeated call looks them up in the list the previous call built.
                            string autoVarDescr = AutoVariables.Get("$" + var);
                            autoVariablesLists.Add("$" + var, autoVarDescr ?? String.Empty);
                        }

                        // Assigning the field directly bypasses the AutoVariables setter, so no
                        // "Variables" PropertyChanged is raised here.
                        _psAutoVariablesList = autoVariablesLists;

                        // Alias names are lowercased before the comparison in the Aliases setter,
                        // which raises PropertyChanged only when the list differs.
                        Aliases = new List<string>(_providerItems.Aliases.Keys.Cast<String>().Select(x => x.ToLower()));
                        //_monadCommandInfoCollectionCmdletsOnly contains only valid public cmdlets
                        //_monadCommandInfoCollectionWithAliases contains cmdlets, functions, and functions defined as alias
                        _monadCommandInfoCollectionWithAliases = new Dictionary<string, MonadCommandInfo>(StringComparer.InvariantCultureIgnoreCase);
                        // Copying the cmdlet table into a new dictionary keeps runspace functions
                        // and aliases out of _monadCommandInfoCollectionCmdletsOnly, which
                        // Initialize had left sharing the same instance.
                        foreach (var pair in _monadCommandInfoCollectionCmdletsOnly)
                            _monadCommandInfoCollectionWithAliases.Add(pair.Key, pair.Value);

                        // Functions are added before aliases because alias resolution looks
                        // targets up with GetCommand, so an alias to a runspace function resolves
                        // to the entry just added.
                        AddRunspaceFunctionsAsMonadCommandletInfo();
                        AddRunspaceAliasesAsMonadCommandInfo();

                        // Raised inside the lock, so handlers run while _syncObject is still held.
                        InvokePSProviderItemsChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Turns each runspace function that has no Module into a MonadCommandInfo with one
        /// parameter entry per runtime-defined parameter, replacing any cmdlet entry of the same
        /// name.
        /// </summary>
        private static void AddRunspaceFunctionsAsMonadCommandletInfo()
        {
            foreach (var function in _providerItems.Functions.Where(x=>x.Value.Module == null)) {//not include functions from modules
         
                //parameters
                var parameters = new MonadCommandParameterInfo[function.Value.RuntimeDefinedParameterDictionary.Count];
                var paramIdx = 0;
                foreach (var param in function.Value.RuntimeDefinedParameterDictionary) {
                    //#1 parameter attributes
                    var paramAttribute = new ParameterAttribute();
                    // The first ParameterAttribute wins; when none is present a default
                    // ParameterAttribute supplies the flags, position and help message.
                    foreach (var attr in param.Value.Attributes) {
                        if (attr is ParameterAttribute) {
                            paramAttribute = (ParameterAttribute) attr;
                            break;
                        }
                    }

                    //#2 aliases
                    var paramAliasAttribute = new AliasAttribute();
                    // Likewise only the first AliasAttribute is used, and a fresh one stands in
                    // when the parameter declares none.
                    foreach (var attr in param.Value.Attributes) {
                        if (attr is AliasAttribute) {
                            paramAliasAttribute = (AliasAttribute) attr;
                            break;
                        }
                    }

                    // The default value is the parameter's current value as text, or empty when
                    // null; the help text is the resource prefix, a period and the attribute's
                    // HelpMessage, and the position is shifted by one, so position 0 is shown as
                    // "1".
                    parameters[paramIdx] = new MonadCommandParameterInfo(param.Value.Value != null ? param.Value.Value.ToString() : String.Empty,
                                                                         String.Format("{0}. {1}", Resources.TLTIP_FUNC_PARAM, paramAttribute.HelpMessage),
                                                                         false, param.Value.Name, paramAttribute.ValueFromPipeline, paramAttribute.ValueFromPipelineByPropertyName,
                                                                         (paramAttribute.Position + 1).ToString(), paramAttribute.Mandatory, param.Value.ParameterType.ToString(),
                                                                         false, false, paramAliasAttribute.AliasNames);

                    paramIdx++;
                }

                //new monad command info
                var monadCommandInfo = new MonadCommandInfo(false, function.Key, string.Empty, String.Format(Resources.TLTIP_FUNC_SYNOPSIS, function.Key), parameters);

                //if MonadCommandInfo exists in internal structures, then override info, otherwise add new
                    _monadCommandInfoCollectionWithAliases[function.Key] = monadCommandInfo;
            }
        }

        /// <summary>
        /// Registers each runspace alias under its own name, copying the built-in flag, snap-in and
        /// parameters of the command it points to.
        /// </summary>
        private static void AddRunspaceAliasesAsMonadCommandInfo()
        {
            //This method updates _monadCommandInfoCollectionWithAliases coolection (add or override item)
            foreach (string aliasKey in _providerItems.Aliases.Keys) {
                var aliasValue = _providerItems.Aliases[aliasKey];

                // The target is looked up in the alias-aware table, which at this point holds
                // cmdlets and module-less runspace functions.
                var realCommand = GetCommand(aliasValue);

                if (realCommand != null) {//command aliasName refers to a valid mongs command
                    // The synopsis combines the target's name and synopsis through a resource
                    // format, so the tooltip for an alias names the real command.
                    var monadCommandInfo = new MonadCommandInfo(realCommand.BuiltIn, aliasKey, realCommand.SnapInName, string.Format(Resources.ALIAS_SYNOPSIS_DESC, realCommand.Name, realCommand.Synopsis), realCommand.Parameters);
                    _monadCommandInfoCollectionWithAliases[aliasKey] = monadCommandInfo;
                }
                else {
                    //is alias to powershell function? But only if alias isn't already defined!
                    if (_providerItems.Functions.ContainsKey(aliasValue) && !_providerItems.Functions.ContainsKey(aliasKey)) {
                        _providerItems.Functions.Add(aliasKey, _providerItems.Functions[aliasValue]);
                    }
                        
                }
            }
        }

        /// <summary>
        /// Public so that other code can announce provider changes as well; nothing is raised when
        /// there are no subscribers.
        /// </summary>
        public static void InvokePSProviderItemsChanged()
        {
            if (PSProviderItemsChanged != null) PSProviderItemsChanged(null, EventArgs.Empty);
        }


        /// <summary>
        /// Returns a new case-insensitive copy made under the lock, which is empty before
        /// InitializeProviderISense has run with a shell.
        /// </summary>
        public static Dictionary<string, PSDriveInfo> PSDrives
        {
            get
            {
                var drivesLists = new Dictionary<string, PSDriveInfo>(StringComparer.InvariantCultureIgnoreCase);
                lock (_syncObject)
                {
                    if (_providerItems != null)
                    {
                        foreach (KeyValuePair<string, PSDriveInfo> pair in _providerItems.Drives)
                        {
                            drivesLists.Add(pair.Key, pair.Value);
                        }
                    }
                }
                return drivesLists;
            }
        }

        /// <summary>
        /// Returns the names of child items for the drive specified. 
        /// </summary>
        /// <param name="strDriveName">The drive to get the names for</param>
        /// <returns>An enumerable list of names</returns>
        public static IEnumerable<string> GetPSDriveVariables(string strDriveName)
        {
            // As an iterator, nothing here runs until the caller enumerates, so _shell and the
            // drive table are read at that moment; strDriveName must be a key of PSDrives, because
            // that indexer lookup sits outside the try.
            if (_shell != null)
            {
                var drive = PSDrives[strDriveName];

                Collection<PSObject> ret = null;
                try
                {
                    // The drive name gets a colon, so drive "Env" is listed as "Env:"; any
                    // exception or a null result simply ends the sequence empty.
                    var ctx = _shell.PSExecutionContext;
                    if (ctx != null)
                        ret = ctx.GetChildItems(drive.Name + ":", false);
                }
                catch { yield break; }

                if (ret == null)
                    yield break;

                foreach (PSObject obj in ret)
                {
                    // Each child item is read through MonadObject to get its name.
                    var mObj = MonadObject.AsMonadObject(obj);
                    yield return mObj.Name;
                }
            }
            yield break;
        }
        

        public static Dictionary<string, FunctionData> Functions
        {
            get
            {
                // Returns a copy built under the lock, so callers can enumerate or change it
                // without touching the provider's table while a refresh rebuilds it.
                var functions = new Dictionary<string, FunctionData>(StringComparer.InvariantCultureIgnoreCase);
                lock (_syncObject) {
                    if (_providerItems != null)
                    {
                        foreach (KeyValuePair<string, FunctionData> pair in _providerItems.Functions)
                        {
                            functions.Add(pair.Key, pair.Value);
                        }
                    }
                }
                return functions;
            }
        }

        #region Shell
        // The host object to the current shell
        private static IMonadHostRunspace _shell;
        #endregion

        

        /// <summary>
        /// Returns all the variables available in the shell. These will not include
        /// the debugger scope variables.
        /// </summary>
        public static IDictionary<string, PSVariable> RunspaceVariables
        {
            // Returns a new case-insensitive copy made under the lock, so callers never enumerate
            // the provider table while InitializeProviderISense replaces it.
            get
            {
                var varsLists = new Dictionary<string, PSVariable>(StringComparer.InvariantCultureIgnoreCase);
                lock (_syncObject) {
                    if (_providerItems != null)
                    {
                        foreach (KeyValuePair<string, PSVariable> pair in _providerItems.Variables)
                        {
                            varsLists.Add(pair.Key, pair.Value);
                        }
                    }
                }

                return varsLists;
            }
        }

        public static bool Initialized
        {
            get { return _initialized; }
        }

        public static List<string> ShortTypes
        {
            // A new list is built on each call, so changes made by callers never reach the stored
            // short type names.
            get
            {
                //Return copy of inner collection - protect collection from public access.
                var result = new List<string>();
                foreach (string value in _shortTypesAliasesList)
                {
                    result.Add(value);
                }
                return result;
            }
        }

        public static List<string> Aliases
        {
            // Unlike ShortTypes, this returns the stored list itself, which
            // InitializeProviderISense replaces with a new list rather than changing in place.
            get
            {
                return _aliases;
            }
            private set
            {
                // The list is swapped and PropertyChanged raised, with the new list as sender and
                // the name "Aliases", only when the contents differ under ordinal string
                // comparison.
                if (!_aliases.IsEqualsEnumerables(value, (x, y) => String.Equals(x, y)))
                {
                    _aliases = value;
                    OnPropertyChanged(_aliases, "Aliases");
                }
            }
        }

        /// <summary>
        /// Returns null for a null or empty name or an unknown one; matching ignores case and
        /// covers cmdlets, runspace functions and aliases once the provider has been read.
        /// </summary>
        public static MonadCommandInfo GetCommand(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                if (_monadCommandInfoCollectionWithAliases.ContainsKey(name))
                {
                    return _monadCommandInfoCollectionWithAliases[name];
                }
            }
            return null;
        }

        public static IEnumerable<string> AllCommandKeys
        {
            // This is the live key collection of the current dictionary; a reference taken before
            // InitializeProviderISense keeps pointing at the old dictionary it replaced.
            get { return _monadCommandInfoCollectionWithAliases.Keys; }
        }

        public static Collection<MonadCommandInfo> AllCommands
        {
            get
            {
                var result = new Collection<MonadCommandInfo>();
                foreach (var value in _monadCommandInfoCollectionWithAliases.Values)
                {
                    // Entries whose name begins with "$" are left out of the command list.
                    if (!value.Name.StartsWith("$", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(value);
                    }
                }

                return result;
            }
        }

        public static TypesCache LoadedTypes
        {
            get
            {
                // Created on first use when Initialize has not run or was given null.
                if (_loadedTypes == null)
                {
                    _loadedTypes = new TypesCache();
                }
                return _loadedTypes;
            }
        }

        public static NameValueCollection CommonParamsDescriptions
        {
            get
            {
                // Null until SetISenseStringsFromResource runs, which Initialize does.
                return _psCommonParamsDescriptions;
            }
        }


        public static NameValueCollection AutoVariables
        {
            get
            {
                return _psAutoVariablesList;
            }
            // Compares the key sequences and then the value arrays for each key; a change in
            // either raises PropertyChanged with the name "Variables" and the new collection as
            // sender, and the value is stored in both branches.
            private set
            {
                //everything grouped for avoiding two pieces of code-copy-paste
                if (!AutoVariables.Keys.Cast<string>().IsEqualsEnumerables(value.Keys.Cast<string>(), (x, y) => String.Equals(x, y))
                    || !AutoVariables.Keys.Cast<string>().Select(x => AutoVariables.GetValues(x)).IsEqualsEnumerables(value.Keys.Cast<string>().Select(x => value.GetValues(x)), (x, y) => x.IsEqualsEnumerables(y, (a, b) => String.Equals(a, b))))
                {
                    _psAutoVariablesList = value;
                    OnPropertyChanged(_psAutoVariablesList, "Variables");
                }
                else
                {
                    _psAutoVariablesList = value;
                }
            }
        }

        public static NameValueCollection Operators
        {
            get
            {
                // Null until SetISenseStringsFromResource runs, which Initialize does.
                return _psOperatorsList;
            }
        }

        /// <summary>
        /// Returns the list items for the WMI Classes in that namespace for ISense.
        /// </summary>
        public static IntelliPromptMemberListItem[] GetWMIClassesItems(string forNamespace)
        {
            // A null or empty namespace means "ROOT\\CIMV2".
            if (String.IsNullOrEmpty(forNamespace))
            {
                forNamespace = "ROOT\\CIMV2";
            }

            // The cache uses the dictionary's default comparer, so namespace strings that differ
            // only in case get separate entries.
            if (mWMINameISenseItems.ContainsKey(forNamespace))
            {
                return mWMINameISenseItems[forNamespace];
            }

            var results = mWMINameSpaces.GetClasses (forNamespace)
                .Where(wmi => !wmi.Name.StartsWith("__"))//skip system classes
                .Select(wmi => new IntelliPromptMemberListItem(wmi.Name, 54)).ToArray();

            // Only non-empty lists are cached, so a namespace that returned no classes is queried
            // again on the next call.
            if (results.Length > 0)
            {
                // Cache for the future!
                mWMINameISenseItems.Add(forNamespace, results);
                return results;
            }

            return new IntelliPromptMemberListItem[]{};
        }

        public static IntelliPromptMemberListItem[] GetWMINameSpaceItems()
        {
            // Not cached: the namespace items are rebuilt from mWMINameSpaces on every call.
            return mWMINameSpaces.Namespaces.Select(ns => new IntelliPromptMemberListItem(ns, 22)).ToArray();
        }

        /// <summary>
        /// Calling this after InitializeProviderISense replaces the provider-derived automatic
        /// variable list with the fixed resource list, raising PropertyChanged if they differ.
        /// </summary>
        public static void SetISenseStringsFromResource()
        {
            AutoVariables = FillAutomaticVariablesList();
            _psCommonParamsDescriptions = FillCommonParamsDescriptionsList();
            _psOperatorsList = FillOperatorsList();
        }

        /// <summary>
        /// NameValueCollection compares keys case-insensitively by default, so a lookup of
        /// "verbose" finds "Verbose".
        /// </summary>
        private static NameValueCollection FillCommonParamsDescriptionsList()
        {
            NameValueCollection result = new NameValueCollection();
            result.Add("Verbose", Resources.PS_COMMON_PARAMS_Verbose);
            result.Add("Debug", Resources.PS_COMMON_PARAMS_Debug);
            result.Add("WarningAction", Resources.PS_COMMON_PARAMS_WarningAction);
            result.Add("WarningVariable", Resources.PS_COMMON_PARAMS_WarningVariable);
            result.Add("ErrorAction", Resources.PS_COMMON_PARAMS_ErrorAction);
            result.Add("ErrorVariable", Resources.PS_COMMON_PARAMS_ErrorVariable);
            result.Add("OutVariable", Resources.PS_COMMON_PARAMS_OutVariable);
            result.Add("OutBuffer", Resources.PS_COMMON_PARAMS_OutBuffer);
            result.Add("WhatIf", Resources.PS_COMMON_PARAMS_WhatIf);
            result.Add("Confirm", Resources.PS_COMMON_PARAMS_Confirm);
            return result;
        }

        /// <summary>
        /// Keys keep their "$" prefix because InitializeProviderISense looks descriptions up as "$"
        /// plus the variable name.
        /// </summary>
        private static NameValueCollection FillAutomaticVariablesList()
        {
            var result = new NameValueCollection();
            result.Add("$$", Resources.PS_AUTO_VAR__dollar_sign);
            result.Add("$?", Resources.PS_AUTO_VAR__question_mark);
            result.Add("$^", Resources.PS_AUTO_VAR__caret_sign);
            result.Add("$_", Resources.PS_AUTO_VAR__underline_sign);
            result.Add("$Args", Resources.PS_AUTO_VAR_Args);
            result.Add("$DebugPreference", Resources.PS_AUTO_VAR_DebugPreference);
            result.Add("$Error", Resources.PS_AUTO_VAR_Error);
            result.Add("$ErrorActionPreference", Resources.PS_AUTO_VAR_ErrorActionPreference);
            result.Add("$foreach", Resources.PS_AUTO_VAR_foreach);
            result.Add("$Home", Resources.PS_AUTO_VAR_Home);
            result.Add("$Input", Resources.PS_AUTO_VAR_Input);
            result.Add("$LASTEXITCODE", Resources.PS_AUTO_VAR_LASTEXITCODE);
            result.Add("$MaximumAliasCount", Resources.PS_AUTO_VAR_MaximumAliasCount);
            result.Add("$MaximumDriveCount", Resources.PS_AUTO_VAR_MaximumDriveCount);
            result.Add("$MaximumFunctionCount", Resources.PS_AUTO_VAR_MaximumFunctionCount);
            result.Add("$MaximumHistoryCount", Resources.PS_AUTO_VAR_MaximumHistoryCount);
            result.Add("$MaximumVariableCount", Resources.PS_AUTO_VAR_MaximumVariableCount);
            result.Add("$PsHome", Resources.PS_AUTO_VAR_PsHome);
            result.Add("$Host", Resources.PS_AUTO_VAR_Host);
            result.Add("$OFS", Resources.PS_AUTO_VAR_OFS);
            result.Add("$ReportErrorShowExceptionClass", Resources.PS_AUTO_VAR_ReportErrorShowExceptionClass);
            result.Add("$ReportErrorShowInnerException", Resources.PS_AUTO_VAR_ReportErrorShowInnerException);
            result.Add("$ReportErrorShowSource", Resources.PS_AUTO_VAR_ReportErrorShowSource);
            result.Add("$ReportErrorShowStackTrace", Resources.PS_AUTO_VAR_ReportErrorShowStackTrace);
            result.Add("$ShouldProcessPreference", Resources.PS_AUTO_VAR_ShouldProcessPreference);
            result.Add("$ShouldProcessReturnPreference", Resources.PS_AUTO_VAR_ShouldProcessReturnPreference);
            result.Add("$StackTrace", Resources.PS_AUTO_VAR_StackTrace);
            result.Add("$VerbosePreference", Resources.PS_AUTO_VAR_VerbosePreference);
            result.Add("$WarningPreference", Resources.PS_AUTO_VAR_WarningPreference);
            return result;
        }

        /// <summary>
        /// Returns a new list on each call, so every Initialize starts from the same fixed names.
        /// </summary>
        private static List<string> FillTypeShortAliases()
        {
            return new List<string> { "datetime", "int", "long", "string", "char", "bool", 
                "byte", "double", "decimal", "float", "single", "regex", "array", "xml", 
                "scriptblock", "switch", "hashtable", "type", "ref", "psobject", "wmi", "wmisearcher", "wmiclass", "adsi" };
        }

        /// <summary>
        /// Keys include the leading dash, so callers look operators up exactly as they are written,
        /// for example "-eq".
        /// </summary>
        private static NameValueCollection FillOperatorsList()
        {
            NameValueCollection result = new NameValueCollection();
            result.Add("-eq", Resources.PS_OPERATOR_eq);
            result.Add("-ne", Resources.PS_OPERATOR_ne);
            result.Add("-lt", Resources.PS_OPERATOR_lt);
            result.Add("-le", Resources.PS_OPERATOR_le);
            result.Add("-gt", Resources.PS_OPERATOR_gt);
            result.Add("-ge", Resources.PS_OPERATOR_ge);
            result.Add("-like", Resources.PS_OPERATOR_like);
            result.Add("-notlike", Resources.PS_OPERATOR_notlike);
            result.Add("-match", Resources.PS_OPERATOR_match);
            result.Add("-notmatch", Resources.PS_OPERATOR_notmatch);
            result.Add("-replace", Resources.PS_OPERATOR_replace);
            result.Add("-contains", Resources.PS_OPERATOR_contains);
            result.Add("-notcontains", Resources.PS_OPERATOR_notcontains);
            result.Add("-ieq", Resources.PS_OPERATOR_ieq);
            result.Add("-ine", Resources.PS_OPERATOR_ine);
            result.Add("-ige", Resources.PS_OPERATOR_ige);
            result.Add("-igt", Resources.PS_OPERATOR_igt);
            result.Add("-ile", Resources.PS_OPERATOR_ile);
            result.Add("-ilt", Resources.PS_OPERATOR_ilt);
            result.Add("-ilike", Resources.PS_OPERATOR_ilike);
            result.Add("-inotlike", Resources.PS_OPERATOR_inotlike);
            result.Add("-imatch", Resources.PS_OPERATOR_imatch);
            result.Add("-inotmatch", Resources.PS_OPERATOR_inotmatch);
            result.Add("-ireplace", Resources.PS_OPERATOR_ireplace);
            result.Add("-icontains", Resources.PS_OPERATOR_icontains);
            result.Add("-inotcontains", Resources.PS_OPERATOR_inotcontains);
            result.Add("-split", Resources.PS_OPERATOR_split);
            result.Add("-join", Resources.PS_OPERATOR_join);
            result.Add("-ceq", Resources.PS_OPERATOR_ceq);
            result.Add("-cne", Resources.PS_OPERATOR_cne);
            result.Add("-cge", Resources.PS_OPERATOR_cge);
            result.Add("-cgt", Resources.PS_OPERATOR_cgt);
            result.Add("-clt", Resources.PS_OPERATOR_clt);
            result.Add("-cle", Resources.PS_OPERATOR_cle);
            result.Add("-clike", Resources.PS_OPERATOR_clike);
            result.Add("-cnotlike", Resources.PS_OPERATOR_cnotlike);
            result.Add("-cmatch", Resources.PS_OPERATOR_cmatch);
            result.Add("-cnotmatch", Resources.PS_OPERATOR_cnotmatch);
            result.Add("-creplace", Resources.PS_OPERATOR_creplace);
            result.Add("-ccontains", Resources.PS_OPERATOR_ccontains);
            result.Add("-cnotcontains", Resources.PS_OPERATOR_cnotcontains);
            result.Add("-is", Resources.PS_OPERATOR_is);
            result.Add("-isnot", Resources.PS_OPERATOR_isnot);
            result.Add("-as", Resources.PS_OPERATOR_as);
            result.Add("-and", Resources.PS_OPERATOR_and);
            result.Add("-or", Resources.PS_OPERATOR_or);
            result.Add("-band", Resources.PS_OPERATOR_band);
            result.Add("-bor", Resources.PS_OPERATOR_bor);
            result.Add("-f", Resources.PS_OPERATOR_f);
            result.Add("-not", Resources.PS_OPERATOR_not);
            result.Add("-bnot", Resources.PS_OPERATOR_bnot);
            result.Add("-xor", Resources.PS_OPERATOR_xor);
            result.Add("-bxor", Resources.PS_OPERATOR_bxor);
            return result;
        }

        #region PropertyChanged

        public static event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The constants match the property names passed to OnPropertyChanged, so handlers can
        /// compare PropertyName against them.
        /// </summary>
        public static class Collection
        {
            public const string Aliases = "Aliases";
            public const string Variables = "Variables";
        }

        /// <summary>
        /// The sender is the new collection rather than null, so handlers receive the updated list
        /// or collection directly.
        /// </summary>
        private static void OnPropertyChanged(object obj, string sName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(obj, new PropertyChangedEventArgs(sName));
            }
        }
        #endregion
    }
}
