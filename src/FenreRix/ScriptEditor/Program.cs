using System;
using System.Windows.Forms;
using FenreRix.ScriptEditor.Shared;

namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// The Script Editor's start: loads the settings (a new user's empty ones made first) and
    /// opens the main window with the files named on the command line.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            XMLSettingsManager settings = new XMLSettingsManager();
            PowerGUISettings.InitSettings(settings);
            Application.Run(new Main(settings, args));
        }
    }
}
