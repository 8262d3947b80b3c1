using FenreRix.ScriptEditor.Shared.Debugger;

namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// The debugger's user settings, kept with the dialog settings (saved with the settings).
    /// Breaking into a running script is on unless the user turned it off; the others are off
    /// until turned on.
    /// </summary>
    public class DebuggerUserSettings : IDebuggerUserSettings
    {
        private readonly PropertiesSettingsBase _values;

        public DebuggerUserSettings(PropertiesSettingsBase values)
        {
            _values = values;
        }

        public bool LoadProfiles
        {
            get { return Get("LoadProfiles", false); }
            set { Set("LoadProfiles", value); }
        }

        public bool DebugInNewRunspace
        {
            get { return Get("DebugInNewRunspace", false); }
            set { Set("DebugInNewRunspace", value); }
        }

        public bool STAMode
        {
            get { return Get("STAMode", false); }
            set { Set("STAMode", value); }
        }

        public bool UseBreaking
        {
            get { return Get("UseBreaking", true); }
            set { Set("UseBreaking", value); }
        }

        public bool IsIgnoreSignature
        {
            get { return Get("IsIgnoreSignature", false); }
            set { Set("IsIgnoreSignature", value); }
        }

        private bool Get(string name, bool defaultValue)
        {
            bool value;
            return bool.TryParse(_values["Debugger." + name], out value) ? value : defaultValue;
        }

        private void Set(string name, bool value)
        {
            _values["Debugger." + name] = value.ToString();
        }
    }
}
