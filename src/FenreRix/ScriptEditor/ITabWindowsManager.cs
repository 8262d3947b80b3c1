using ActiproSoftware.UIStudio.Dock;

namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// The main window's documents and tool windows.
    /// </summary>
    public interface ITabWindowsManager
    {
        DocumentWindowCollection DocumentWindows();

        ToolWindowCollection ToolWindows();

        /// <summary>
        /// The script tab shown, or null when none is.
        /// </summary>
        TabWindow ActiveDocumentWindow { get; }
    }
}
