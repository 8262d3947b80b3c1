using ActiproSoftware.UIStudio.Dock;

namespace FenreRix.ScriptEditor
{
    public partial class Main
    {
        /// <summary>
        /// The dock manager that holds the tabs and tool windows (the SDK adds its tool windows to it).
        /// </summary>
        public DockManager DockManager
        {
            get { return _dockManager; }
        }
    }
}
