using System;
using System.Windows.Forms;

namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// The Script Editor's start: opens the main window with the files named on the command line.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new Main(args));
        }
    }
}
