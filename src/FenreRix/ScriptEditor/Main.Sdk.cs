using System;
using System.Linq;
using System.Reflection;
using ActiproSoftware.UIStudio.Dock;
using FenreRix.ViewModel;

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

        /// <summary>
        /// Closes the tab as File, Close does, asking first to stop the debugging of its script and
        /// to save a modified script; false when the user cancels.
        /// </summary>
        public bool CloseDocument(TabWindow tab)
        {
            return CloseTab(tab);
        }

        /// <summary>
        /// The debugger's user settings as the SDK's configuration values, named as they are kept
        /// ("Debugger.LoadProfiles", ...).
        /// </summary>
        private class DebuggerSettingsDescriber : IConfigurationPropertiesDescriber
        {
            public IConfigurationPropertyDescriptor[] ConfigurationPropertiesInfo
            {
                get
                {
                    DebuggerUserSettings settings = Instance._debuggerSettings;
                    return typeof(DebuggerUserSettings).GetProperties()
                        .Select(p => (IConfigurationPropertyDescriptor)new Descriptor(p, settings)).ToArray();
                }
            }
        }

        private class Descriptor : IConfigurationPropertyDescriptor
        {
            private readonly PropertyInfo _property;
            private readonly object _owner;

            public Descriptor(PropertyInfo property, object owner)
            {
                _property = property;
                _owner = owner;
            }

            public string Name
            {
                get { return "Debugger." + _property.Name; }
            }

            public Func<object> GetterFn
            {
                get { return () => _property.GetValue(_owner, null); }
            }

            public void SetValue(object value)
            {
                _property.SetValue(_owner, Convert.ChangeType(value, _property.PropertyType), null);
            }
        }
    }
}
