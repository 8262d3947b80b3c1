/*
 * Builds the script lines a runspace runs before user code. In order, these are the default
 * snippet path, optional dot-sourced profiles, named entries registered through
 * AddInitializationEntry, a command adding missing snap-ins, a command importing missing modules,
 * and snippet paths for each module. Alongside the lines, it collects the files they come from,
 * existing profile files and module paths, and returns them through the out parameter. Registered
 * entries live in a static dictionary shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenreRix.Engine.Shell;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    static class PSSyntaxEditorRunspaceInitializer
    {
        #region Constants and Fields

        /// <summary>
        /// Define the profile key to be customized
        /// </summary>
        private const string PROFILE_ENTRY_KEY = "Profile";
        /// <summary>
        /// Definition of commands to be executed in runspaces after initialization
        /// </summary>
        private static Dictionary<string, string> _initializationScripts = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        #endregion

        #region Methods

        public static void AddInitializationEntry(string Name, string scriptText)
        {
            // The indexer replaces an existing entry with the same name instead of throwing.
            _initializationScripts[Name] = scriptText;
        }
        /// <summary>
        /// Return the script content for shell profile and other Runspace initialization entries.
        /// </summary>
        /// <param name="loadProfileEntry"></param>
        /// <returns></returns>
        internal static List<KeyValuePair<string, string>> GetInitializationScripts(bool loadProfileEntry )
        {
            List<KeyValuePair<string, string>> initScripts = new List<KeyValuePair<string, string>>();

            if (loadProfileEntry)
            {
                // The four profile paths are tried in this fixed order, and each existing file is
                // dot-sourced in that order.
                AddProfileScript(initScripts, MonadShell.GetProfilePath(null, false));
                AddProfileScript(initScripts, MonadShell.GetProfilePath("Microsoft.PowerShell", false));
                AddProfileScript(initScripts, MonadShell.GetProfilePath(null, true));
                AddProfileScript(initScripts, MonadShell.GetProfilePath("Microsoft.PowerShell", true));
            }
            // For all other Runspace Initialization entries.
            foreach (var scriptEntry in _initializationScripts)
            {
                initScripts.Add(new KeyValuePair<string, string>(scriptEntry.Value, null));
            }
            return initScripts;
        }
        private static void AddProfileScript(List<KeyValuePair<string, string>> initScripts, string profilePath)
        {
            // A missing profile file adds nothing.
            if (File.Exists(profilePath))
            {
                // A dot followed by the quoted path dot-sources the profile, so its definitions
                // stay in the runspace scope.
                string strContent = string.Format(". {0}", Utils.GetQuotedValue(profilePath));
				initScripts.Add(new KeyValuePair<string, string>(strContent, profilePath));
            }
        }

        internal static IEnumerable<string> GetInitScripts(bool loadProfileEntry, IEnumerable<SnapinInfo> snapins, out IEnumerable<string> exceptions)
        {
            List<string> files = new List<string>();
            List<string> initScripts = new List<string>();

            //  Get all snappins for auto load
            string strSnapins = string.Join(",", snapins.Where(s => s.Type == SnapinType.Snapin)
                                                        .Select(s => Utils.GetQuotedValue(s.Name)).ToArray());

            // Module manifest paths count as source files, the same as profiles.
            files.AddRange(snapins.Where(s => s.Type == SnapinType.Manifest).Select(x => x.ModulePath));

            //  Get all modules for auto load
            string strModules = string.Join(",", snapins.Where(s => s.Type == SnapinType.Manifest)
                                                        .Select(s => Utils.GetQuotedValue(s.ModulePath)).ToArray());

            // Default snippet path
            initScripts.Add(SnippetScriptHelper.GetDefaultSnippetPathScript());

            // Profiles and other initialization entries
            foreach (var entry in PSSyntaxEditorRunspaceInitializer.GetInitializationScripts(loadProfileEntry))
            {
                initScripts.Add(entry.Key);
                // Only entries with a file path, meaning profiles, add to the file list.
                if (entry.Value != null)
                    files.Add(entry.Value);
            }
            // Adds each listed snap-in only when Get-PSSnapin finds none by that name. Doubled
            // braces are string.Format escapes for literal script braces.
            initScripts.Add(string.Format(@"@({0}) | Where-Object {{ @(Get-PSSnapin -Name ""$_"" -ErrorAction SilentlyContinue).Count -eq 0 }} | %{{ Add-PSSnapin $_ }}", strSnapins));
            // Imports each module path that is not already the path of a loaded module.
            initScripts.Add(string.Format(@"@({0}) | Where-Object {{ @(Get-Module | %{{$_.Path}} ) -notcontains $_ }} | %{{ Import-Module $_ }}", strModules));

            foreach (var s in snapins.Where(s => s.Type == SnapinType.Manifest))
            {
                initScripts.Add(SnippetScriptHelper.GetAddModuleToSnippetPathScript(s.ModulePath));
            }

            // Null rather than an empty list when no files were collected; PreRunScripts.AddScript
            // skips a null list.
            exceptions = files.Count > 0 ? files : null;
            return initScripts;
        }
        #endregion
    }
}
