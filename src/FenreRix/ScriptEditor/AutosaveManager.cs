namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// The main window's autosave of its script tabs. A tab closed silently is handed it; the
    /// editor keeps no autosave copies yet, so there is nothing for it to drop.
    /// </summary>
    public class AutosaveManager
    {
    }
}
