/*
 * Supplies a fixed pair of strings naming a host assembly and a factory type, built anew each time
 * Instance is read.
 */
using FenreRix.VersionInfo.Properties;
namespace FenreRix.VersionInfo
{
    public struct HostFactorySettings
    {
        public string HostAssembly { get; private set; }
        public string HostFactoryType { get;  private set; }

        /// <summary>
        /// Each read returns a new copy, and the private setters stop callers from changing its
        /// values.
        /// </summary>
        public static HostFactorySettings Instance
        {
            get
            {
                var val = new HostFactorySettings();
                val.HostAssembly = "UI.Forms";
                val.HostFactoryType = "FenreRix.WinFormFactory";
                return val;
            }
        }

    }
}
