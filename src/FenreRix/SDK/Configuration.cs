using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using FenreRix.ViewModel;
using FenreRix.ScriptEditor.Shared;

namespace FenreRix.SDK
{
    /// <summary>
    /// Exposes a bunch of properties that are wrappers around different editor settings, such as colors, fonts, etc.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Keeps each descriptor together with the describer that supplied it.
        /// </summary>
        private class PropertyInfo
        {
            internal readonly IConfigurationPropertyDescriptor Descriptor;
            internal readonly IConfigurationPropertiesDescriber Describer;

            internal PropertyInfo(IConfigurationPropertyDescriptor descriptor, IConfigurationPropertiesDescriber describer)
            {
                Descriptor = descriptor;
                Describer = describer;
            }
        }

        /// <summary>
        /// Equality ignores case ordinally, and the hash uses the lower-cased invariant form, so
        /// "Font" and "FONT" land in the same bucket and count as equal keys.
        /// </summary>
        private class CaseInsensitiveStringCommparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                return String.Equals(x, y, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(string obj)
            {
                return obj.ToLowerInvariant().GetHashCode();
            }
        }

        private Dictionary<string, PropertyInfo> Properties;
        private readonly Colors _colors;

        internal Configuration(Input_Output_Window console)
        {
            // Colors stays null when no console window is given, and the Colors property then
            // returns null.
            if (console != null)
                _colors = new Colors(console);

            // Every loaded assembly is scanned for describer types, and an instance of each is
            // created; assemblies loaded later are not seen.
            var describers = AssemblyTypesHelper.FindInAssembliesAndCreate<IConfigurationPropertiesDescriber>(AppDomain.CurrentDomain.GetAssemblies()).ToArray();

            // The capacity is only a starting hint: it counts describers, while each describer can
            // add several properties.
            Properties = new Dictionary<string, PropertyInfo>(describers.Length, new CaseInsensitiveStringCommparer());
            
            foreach (var describer in describers)
                AddPropertyDescriptions(describer);
        }
        /// <summary>
        /// Provides access to the colors used in the console.
        /// </summary>
        public Colors Colors
        {
            get { return _colors; }
        }

        /// <summary>
        /// A collection holding all possible property names as strings.
        /// </summary>
        public ICollection Names
        {
            get { return Properties.Keys; }
        }
        /// <summary>
        /// Retrieves or sets a configuration property value by property name (case-insensitive).
        /// Setting a value also saves the editor settings.
        /// </summary>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">if no property with such a name is found.
        /// </exception> 
        public object this[string propertyName]
        {
            // Reading runs on the calling thread, not through SDK.Invoke.
            get { return Properties[propertyName].Descriptor.GetterFn(); }
            set
            {
                SDK.Invoke((MethodInvoker)delegate
                    { Properties[propertyName].Descriptor.SetValue(value); });
                // Settings are saved right after the synchronous UI-thread set, on every
                // assignment.
                ScriptEditorFactory.CurrentInstance.SaveEditorSettings();
            }
        }

        internal void AddPropertyDescriptions(IConfigurationPropertiesDescriber describer)
        {
            // Dictionary.Add throws ArgumentException when two describers supply the same name,
            // even in different casing.
            IConfigurationPropertyDescriptor[] props = describer.ConfigurationPropertiesInfo;
            foreach (var pd in props)
                Properties.Add(pd.Name, new PropertyInfo(pd, describer));
        }
    }
}
