using System.IO;
using ActiproSoftware.UIStudio.Dock;

namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// A script tab: a document window that holds the script's editor control.
    /// </summary>
    public class TabWindow : DocumentWindow
    {
        private static int s_untitled;

        /// <summary>
        /// A new untitled script when fileName is null, else the file's script.
        /// </summary>
        public TabWindow(DockManager dockManager, string fileName)
            : base(dockManager, fileName, fileName == null ? "Untitled" + ++s_untitled + ".ps1" : Path.GetFileName(fileName))
        {
            PSControl = new ActiproSoftware.SyntaxEditor.SyntaxEditor();
            PSControl.Dock = System.Windows.Forms.DockStyle.Fill;
            Controls.Add(PSControl);
            if (fileName != null)
            {
                PSControl.Document.LoadFile(fileName);
                PSControl.Document.Filename = fileName;
            }
        }

        public ActiproSoftware.SyntaxEditor.SyntaxEditor PSControl { get; private set; }

        public string FileName
        {
            get { return PSControl.Document.Filename; }
        }

        public bool Modified
        {
            get { return PSControl.Document.Modified; }
        }

        public void Save(string fileName)
        {
            PSControl.Document.SaveFile(fileName, ActiproSoftware.SyntaxEditor.LineTerminator.CarriageReturnNewline);
            PSControl.Document.Filename = fileName;
            PSControl.Document.Modified = false;
            Key = fileName;
            Text = Path.GetFileName(fileName);
        }

        /// <summary>
        /// Closes the tab without asking to save it.
        /// </summary>
        public void CloseSilently(AutosaveManager autosaveManager)
        {
            Close();
        }
    }
}
