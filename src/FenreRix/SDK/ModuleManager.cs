/*
 * Wraps module queries and module loading for the editor's shell. Queries run PowerShell text on
 * the debugger manager's shell runspace through Execute, which turns any failure into a message
 * box and an empty result. Loading and unloading rebuild the shell's whole snap-in list and hand
 * it back to the shell to reconfigure. The list of installed modules is cached after its first
 * non-empty read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Windows.Forms;
using FenreRix.Engine;
using FenreRix.Engine.Shell;
using FenreRix.Engine.Shell.Host;
using FenreRix.ScriptEditor;

namespace FenreRix.SDK
{
    public class ModuleManager
    {
        // external data needed to be synchronized
        private readonly object _syncRoot = new object();
        private PSModuleInfo[] _availableModuleList;

        public PSModuleInfo[] AvailableModuleList
        {
            get
            {
                //Get-Module command is very time-consuming,
                //so we cache the result
                if (_availableModuleList == null)
                {
                    lock (_syncRoot)
                    {
                        if (_availableModuleList == null)
                        {
                            // Double-checked under _syncRoot so concurrent first reads run the
                            // slow listing once; once cached the list is never refreshed. An empty
                            // list (a failed listing gives one) is not cached, so it is asked again.
                            PSModuleInfo[] list = Execute("Get-Module -ListAvailable", true)
                                .Select(it => it.ImmediateBaseObject as PSModuleInfo).ToArray();
                            if (list.Length == 0) return list;
                            _availableModuleList = list;
                        }
                    }
                }
                return _availableModuleList;
            }
        }

        public bool Busy
        {
            get
            {
                // True only in the Busy state; any other runspace availability reads as false.
                return ((IMonadHostRunspace)Main.Instance.GetDebuggerManager().Shell).Runspace.RunspaceAvailability 
                    == RunspaceAvailability.Busy;
            }
        }

        public PSModuleInfo[] GetModule(bool nestedPipeline = false)
        {
            // Objects whose base is not a PSModuleInfo become null entries rather than being
            // dropped; pass true when called from inside a running pipeline.
            return Execute("Get-Module", nestedPipeline).Select(it => it.ImmediateBaseObject as PSModuleInfo).ToArray();
        }

        public void ImportModule(PSModuleInfo moduleInfo)
        {
            // The entry carries the module's name, version and path; Union keeps the current
            // snap-ins and adds this one unless an equal SnapinInfo is already listed.
            var snapin = new SnapinInfo(moduleInfo.Name, SnapinType.Module, moduleInfo.Version, null, moduleInfo.Path);
            var snapInCollection = Snapins.Union(new[] { snapin }).ToList();
            ConfigureSnapinModule(snapInCollection);
        }

        public void RemoveModule(PSModuleInfo moduleInfo)
        {
            // The name match ignores case, so removing "Pester" drops an entry named "pester";
            // with no match the unchanged list is still reapplied.
            var snapInCollection = Snapins.Where(it => !StringComparer.InvariantCultureIgnoreCase.Equals(it.Name, moduleInfo.Name))
                .ToList();
            ConfigureSnapinModule(snapInCollection);
        }

        private void ConfigureSnapinModule(ICollection<SnapinInfo> snapInCollection)
        {
            ((ISnapinModuleManager)Main.Instance.GetDebuggerManager().Shell).
                ConfigureSnapinModule(snapInCollection, new ScriptParameters { NewThread = true, AbortWorker = false });
        }

        private ICollection<SnapinInfo> Snapins
        {
            get
            {
                return ((MonadShell)(object)Main.Instance.GetDebuggerManager().Shell).Snapins;                    
            }
        }

        private IEnumerable<PSObject> Execute(string command, bool nestedPipeline = false)
        {
            try
            {
                Runspace instance = ((IMonadHostRunspace)Main.Instance.GetDebuggerManager().Shell).Runspace;
                // The false argument keeps the command out of the runspace history; the pipeline
                // is disposed once Invoke has returned.
                using (Pipeline pipeline = nestedPipeline ? instance.CreateNestedPipeline(command, false) : instance.CreatePipeline(command, false))
                {
                    return pipeline.Invoke();
                }
            }
            catch (Exception _ex)
            {
                // Failures from the casts or from Invoke land here, so callers cannot tell an
                // error from an answer with no objects.
                MessageBox.Show(_ex.Message);
                return new PSObject[0];
            }
        }
    }
}
