/*
 * Declares the debugger's user-settable switches as read-write boolean properties, each an on/off
 * flag that an implementation stores.
 */
namespace FenreRix.ScriptEditor.Shared.Debugger
{
    /// <summary>
    /// Internal settings for debugger
    /// </summary>
    public interface IDebuggerUserSettings
    {
        bool LoadProfiles { get; set; }

        bool DebugInNewRunspace { get; set; }

        bool STAMode { get; set; }

        bool UseBreaking { get; set;  }

        bool IsIgnoreSignature { get; set; }
    }
}
