using System.Windows.Forms;

namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// The Script Editor's main window.
    /// </summary>
    public partial class Main : Form
    {
        public static Main Instance { get; private set; }

        public Main(string[] files)
        {
            Instance = this;
            Text = string.Format(VersionInfo.Version.ScriptEditorWindowTitle, VersionInfo.Version.ProductName);
            Icon = VersionInfo.Version.ScriptEditorIcon;
        }
    }
}
