using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ActiproSoftware.UIStudio.Bar;
using ActiproSoftware.UIStudio.Dock;

namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// The Script Editor's main window: the menu, the script tabs and the settings.
    /// </summary>
    public partial class Main : Form, IScriptEditor
    {
        private readonly SettingsManager _settings;
        private readonly BarManager _barManager;
        private readonly DockManager _dockManager;
        private readonly TabWindowsManager _tabWindowsManager;

        public static Main Instance { get; private set; }

        public Main(SettingsManager settings, string[] files)
        {
            Instance = this;
            _settings = settings;
            Text = string.Format(VersionInfo.Version.ScriptEditorWindowTitle, VersionInfo.Version.ProductName);
            Icon = VersionInfo.Version.ScriptEditorIcon;
            Size = new System.Drawing.Size(900, 700);
            _dockManager = new DockManager(this);
            _barManager = new BarManager(this);
            _tabWindowsManager = new TabWindowsManager(_dockManager);
            AutosaveManager = new AutosaveManager();

            BarPopupButtonCommand file = AddMenu("File", "&File");
            AddCommand(file, "File.New", "&New", delegate { AddTab(null); });
            AddCommand(file, "File.Open", "&Open...", delegate { Open(); });
            AddCommand(file, "File.Save", "&Save", delegate { Save(ActiveTab, false); });
            AddCommand(file, "File.SaveAs", "Save &As...", delegate { Save(ActiveTab, true); });
            AddCommand(file, "File.Close", "&Close", delegate { CloseTab(ActiveTab); });
            AddCommand(file, "File.Exit", "E&xit", delegate { Close(); });

            foreach (string file_ in files)
            {
                AddTab(Path.GetFullPath(file_));
            }
            if (files.Length == 0)
            {
                AddTab(null);
            }
        }

        object IScriptEditor.BarManager
        {
            get { return _barManager; }
        }

        object IScriptEditor.TabWindowsManager
        {
            get { return _tabWindowsManager; }
        }

        public AutosaveManager AutosaveManager { get; private set; }

        /// <summary>
        /// Opens the file in a new tab, or a new untitled script when fileName is null.
        /// </summary>
        public TabWindow AddTab(string fileName)
        {
            TabWindow tab = new TabWindow(_dockManager, fileName);
            _tabWindowsManager.Add(tab);
            return tab;
        }

        public void SaveSettings()
        {
            _settings.Save();
        }

        public static void ShowError(Exception ex, string caption, IWin32Window owner)
        {
            MessageBox.Show(owner, ex.Message, caption ?? Instance.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private TabWindow ActiveTab
        {
            get { return _tabWindowsManager.ActiveDocumentWindow; }
        }

        private BarPopupButtonCommand AddMenu(string name, string text)
        {
            BarPopupButtonCommand menu = new BarPopupButtonCommand("Menu", name, null, -1);
            menu.Text = text;
            _barManager.Commands.Add(menu);
            _barManager.MenuBar.CommandLinks.Add(menu.CreateCommandLink());
            return menu;
        }

        private void AddCommand(BarPopupButtonCommand menu, string fullName, string text, BarCommandLinkEventHandler onClick)
        {
            BarButtonCommand command = new BarButtonCommand(fullName);
            command.Text = text;
            command.Click += onClick;
            _barManager.Commands.Add(command);
            menu.DefaultCommandLinks.Add(command.CreateCommandLink());
        }

        private void Open()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "PowerShell scripts (*.ps1;*.psm1;*.psd1)|*.ps1;*.psm1;*.psd1|All files (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    AddTab(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Saves the tab under its file, or under a name the user picks; false when the user
        /// cancels.
        /// </summary>
        private bool Save(TabWindow tab, bool saveAs)
        {
            if (tab == null)
            {
                return true;
            }
            string fileName = tab.FileName;
            if (saveAs || string.IsNullOrEmpty(fileName))
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Filter = "PowerShell scripts (*.ps1)|*.ps1|All files (*.*)|*.*";
                    dialog.FileName = tab.Text;
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return false;
                    }
                    fileName = dialog.FileName;
                }
            }
            tab.Save(fileName);
            return true;
        }

        /// <summary>
        /// Closes the tab, asking first to save a modified script; false when the user cancels.
        /// </summary>
        private bool CloseTab(TabWindow tab)
        {
            if (tab == null)
            {
                return true;
            }
            if (tab.Modified)
            {
                DialogResult answer = MessageBox.Show(this, string.Format("Save changes to {0}?", tab.Text), Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (answer == DialogResult.Cancel || answer == DialogResult.Yes && !Save(tab, false))
                {
                    return false;
                }
            }
            tab.CloseSilently(AutosaveManager);
            return true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            foreach (DocumentWindow window in _dockManager.DocumentWindows.ToArray())
            {
                if (!e.Cancel && window is TabWindow && !CloseTab((TabWindow)window))
                {
                    e.Cancel = true;
                }
            }
            if (!e.Cancel)
            {
                SaveSettings();
            }
        }
    }
}
