using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using FenreRix.Engine.Shell.Host;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Linq;
using FenreRix.Engine.Shell;

namespace FenreRix.PSLanguage
{
	/// <summary>
	/// Summary description for PSEditorProviderItems.
	/// </summary>
	internal class PSEditorProviderItems
	{
		#region Variables
		
		/// <summary>
		/// Dictionary of PowerShell functions
		/// </summary>
		private Dictionary<string, FunctionData> functionList = new Dictionary<string, FunctionData>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// Dictionary of PowerShell drives
		/// </summary>
		private Dictionary<string, PSDriveInfo> driveDic = new Dictionary<string, PSDriveInfo>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// Dictionary of PowerShell variables
		/// </summary>
		private Dictionary<string, PSVariable> variables = new Dictionary<string, PSVariable>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// NameValueCollection of PowerShell aliases
		/// </summary>
		private NameValueCollection aliases = new NameValueCollection();

		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="PSEditorProviderItems"/> class.
		/// </summary>
		/// <param name="shell">The shell.</param>
		public PSEditorProviderItems(IMonadHostRunspace shell)
		{
			// Any failure while reading the session leaves the remaining collections empty or
			// partly filled rather than throwing, so callers must cope with missing entries.
			try
			{
				IPSExecutionContext internalExecContext = shell.PSExecutionContext;

				lock (functionList)
				{
					try
					{
						foreach (CommandInfo comInfo in internalExecContext.AllFunctions.Values)
						{
							string definition = comInfo.Definition;
							// Parsing a function body into parameters is costly, so the static
							// cache is reused while the definition text is unchanged and rebuilt
							// only when the text differs or the name is new.
							if (!_functionListCache.ContainsKey(comInfo.Name) || _functionListCache[comInfo.Name].A != definition)
							{
								ScriptBlockUtil sbu = new ScriptBlockUtil(internalExecContext, definition);
								_functionListCache[comInfo.Name] = new Pair<string, FunctionData>(definition,new FunctionData() {RuntimeDefinedParameterDictionary = sbu.Parameters, Module = comInfo.Module });
							}

							// Add throws on a duplicate name; the inner catch then stops filling
							// functions and also skips the cache pruning below.
							functionList.Add(comInfo.Name, _functionListCache[comInfo.Name].B);
						}

						// Names no longer present in the session are dropped from the static cache
						// so it never outgrows the live function set.
						List<string> toRemove = _functionListCache.Keys.Except(functionList.Keys, StringComparer.InvariantCultureIgnoreCase).ToList();

						foreach(string key in toRemove)
							_functionListCache.Remove(key);

					}
					catch{ }
				}
				// Each collection is filled under its own lock and try, so a failure in one leaves
				// the others untouched.
				lock (variables)
				{
					try
					{
						// Get all variables!
						foreach (PSVariable psVar in internalExecContext.AllVariables.Values)
						{
							// Null entries are skipped; a duplicate name throws and ends the
							// variable scan early.
							if (psVar != null)
								variables.Add(psVar.Name, psVar);
						}
					}
					catch{ }
				}

				lock (aliases)
				{
					try
					{
						foreach (AliasInfo aliasInfo in internalExecContext.AllAliases.Values)
						{
							// NameValueCollection keeps every value under a repeated name instead
							// of throwing, so aliases need no duplicate guard.
							aliases.Add(aliasInfo.Name, aliasInfo.Definition);
						}
					}
					catch{ }
				}

				lock (driveDic)
				{ 
					try
					{
						foreach (PSDriveInfo drive in internalExecContext.PSDrives)
						{
							driveDic.Add(drive.Name, drive);
						}
					}
					catch{ }
				}
			}
			catch
			{}
		}

		#region Properties

		/// <summary>
		/// Gets the drive list.
		/// </summary>
		/// <value>The drive list.</value>
		public Dictionary<string, PSDriveInfo> Drives
		{
			get 
			{
				// The lock covers only handing back the reference; callers then use the dictionary
				// without any lock.
				lock(driveDic)
				{
					return driveDic;
				}
			}
		}

		/// <summary>
		/// Gets all of the available commands in the current ps session
		/// </summary>
		/// <value></value>
		public Dictionary<string, FunctionData> Functions
		{
			get
			{
				lock (functionList)
				{
					return functionList;
				}
			}
		}

		/// <summary>
		/// Gets the variable list.
		/// </summary>
		/// <value></value>
		public IDictionary<string, PSVariable> Variables
		{
			get
			{
				lock (variables)
				{
					return variables;
				}
			}
		}

		/// <summary>
		/// Gets the alias list.
		/// </summary>
		/// <value></value>
		public NameValueCollection Aliases
		{
			get
			{
				lock (aliases)
				{
					return aliases;
				}
			}
		}

		#endregion
		#region Private

		/// <summary>
		/// Static and shared by every instance, keyed case-insensitively by function name; each
		/// pair holds the definition text and the parsed data built from it.
		/// </summary>
		private static Dictionary<string, Pair<string, FunctionData>> _functionListCache = new Dictionary<string, Pair<string, FunctionData>>(StringComparer.InvariantCultureIgnoreCase);
		#endregion
	}
}
