namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// What the SDK reaches in the main window: its bar manager and its tab windows manager.
    /// </summary>
    public interface IScriptEditor
    {
        object BarManager { get; }

        object TabWindowsManager { get; }
    }
}
