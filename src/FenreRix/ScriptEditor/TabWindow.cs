using System.IO;
using System.Text;
using System.Windows.Forms;
using ActiproSoftware.UIStudio.Dock;
using FenreRix.ScriptEditor.Shared;
using FenreRix.ScriptEditor.Shared.Properties;

namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// A script tab: a document window that holds the script's editor control.
    /// </summary>
    public class TabWindow : DocumentWindow
    {
        private static int s_untitled;
        private Encoding _encoding = Encoding.UTF8;

        /// <summary>
        /// A new untitled script when fileName is null, else the file's script. The debugger
        /// manager follows the script's breakpoints through its loads and saves.
        /// </summary>
        public TabWindow(DockManager dockManager, string fileName, IDebuggerManager debuggerManager)
            : base(dockManager, fileName, fileName == null ? Resources.FILENAME_Untitled + ++s_untitled + ".ps1" : Path.GetFileName(fileName))
        {
            PSControl = new PSSyntaxEditorControl();
            PSControl.Dock = DockStyle.Fill;
            Controls.Add(PSControl);
            PSControl.Initialize(false);
            PSControl.LoadedFile += debuggerManager.PSSyntaxEditorControl_LoadedFile;
            PSControl.SavedFile += debuggerManager.PSSyntaxEditorControl_SavedFile;
            PSControl.ToggleBreakpoint += (sender, e) => debuggerManager.PSSyntaxEditorControl_ToggleBreakpoint(e.Editor, e.Offset, e.SimpleAlgorithm);
            if (fileName != null)
            {
                try
                {
                    _encoding = PSControl.LoadFile(fileName);
                }
                catch
                {
                    // A file that does not load leaves no document behind in the dock manager.
                    Dispose();
                    throw;
                }
            }
            else
            {
                // An untitled script is parsed, so its syntax is checked as it is typed.
                PSControl.AutoCheckSyntax = true;
            }
        }

        public PSSyntaxEditorControl PSControl { get; private set; }

        public bool Modified
        {
            get { return PSControl.Document.Modified; }
        }

        /// <summary>
        /// Saves the script under the name given, or, with null, where it is (an untitled
        /// script in its temporary file, still modified).
        /// </summary>
        public void Save(string fileName)
        {
            if (fileName == null)
            {
                PSControl.SaveFile(_encoding, !string.IsNullOrEmpty(PSControl.Filename));
                return;
            }
            PSControl.SaveFile(fileName, _encoding);
            Key = fileName;
            Text = Path.GetFileName(fileName);
        }

        /// <summary>
        /// Closes the tab without asking to save it.
        /// </summary>
        public void CloseSilently(AutosaveManager autosaveManager)
        {
            PSControl.ClearTempFile();
            Close();
        }
    }
}
