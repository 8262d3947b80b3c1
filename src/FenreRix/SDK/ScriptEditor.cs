using System;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor;
using FenreRix.Engine;
using FenreRix.ScriptEditor;
using FenreRix.ScriptEditor.Shared;
using FenreRix.UI.WinForm.Controls;
using FenreRix.Engine.Shell;

namespace FenreRix.SDK
{
    /// <summary>
    /// Lazily creates the single ScriptEditor; the check is not locked, so the first access is
    /// expected on one thread.
    /// </summary>
    public static class ScriptEditorFactory
    {
        private static ScriptEditor _currentInstance;

        public static ScriptEditor CurrentInstance
        {
            get
            {
                if (_currentInstance == null)
                {
                    _currentInstance = new ScriptEditor();
                }
                return _currentInstance;
            }
        }
    }

    public class ScriptEditor
    {
        private readonly Configuration _configuration;

        private readonly ToolWindowCollection _toolWindows;

        private readonly DocumentWindowCollection _documents;

        private readonly BarItemList _menus;

        private readonly ToolbarCollection _toolbars;

        private readonly CommandList _commands;

        private readonly Main _seMain;

        #region public

        /// <summary>
        /// The event subscriptions below tie this object to the tab manager for the process
        /// lifetime.
        /// </summary>
        internal ScriptEditor()
        {
            _seMain = Main.Instance;
            var barManager =
                (ActiproSoftware.UIStudio.Bar.BarManager)
                ((IScriptEditor)_seMain).BarManager;

            _commands = new CommandList(barManager.Commands);
            _menus = new BarItemList(barManager.MenuBar.CommandLinks);
            _toolbars = new ToolbarCollection(barManager.DockableToolBars);
            _documents = new DocumentWindowCollection(TabWindowsManager.DocumentWindows());
            _toolWindows = new ToolWindowCollection(TabWindowsManager.ToolWindows());
            _configuration = new Configuration(_seMain.ConsoleWindow);
            DebugContext = new DebugContext();
            ModuleManager = new ModuleManager();
            var tm = (FenreRix.ScriptEditor.TabWindowsManager)((IScriptEditor)_seMain).TabWindowsManager;
            // Tab events from the tab manager are re-raised as this class's public events.
            tm.SelectedTabbedMdiWindowChangedEventHandler += OnSelectedTabChangedEventHandler;
            tm.TabbedMdiWindowClosedEventHandler += TabWindowClosedEventHandler;
            tm.NewTabAddedEventHandler += OnNewTabadded;
        }

        /// <summary>
        /// Get the current settings of editor
        /// </summary>
        public Configuration Configuration
        {
            get
            {
                return _configuration;
            }
        }

        /// <summary>
        /// Get module management
        /// </summary>
        public ModuleManager ModuleManager { get; private set; }

        /// <summary>
        /// Get debugger manager
        /// </summary>
        public DebugContext DebugContext { get; private set; }

        #region LazyList

        /// <summary>
        /// Get tool window collection in the editor
        /// </summary>
        public ToolWindowCollection ToolWindows
        {
            get
            {
                return _toolWindows;
            }
        }

        /// <summary>
        /// Get document window collection in the editor
        /// </summary>
        public DocumentWindowCollection DocumentWindows
        {
            get
            {
                return _documents;
            }
        }

        /// <summary>
        /// Get menu collection of the editor
        /// </summary>
        public BarItemList Menus
        {
            get
            {
                return _menus;
            }
        }

        /// <summary>
        /// Get toolbar collection of the editors
        /// </summary>
        public ToolbarCollection Toolbars
        {
            get
            {
                return _toolbars;
            }
        }

        #endregion

        /// <summary>
        /// Get commands managed by PowerShell editor
        /// </summary>
        public CommandList Commands
        {
            get
            {
                return _commands;
            }
        }

        /// <summary>
        /// Get the snippets of the editor.
        /// </summary>
        /// <returns></returns>
        public SnippetCollection Snippets
        {
            get
            {
                // Builds a new collection on every read by scanning the snippet folder, so cache
                // the result when reading it repeatedly.
                return SnippetCollection.Create();
            }
        }

        /// <summary>
        /// Get the document window which is active.
        /// </summary>
        public DocumentWindow CurrentDocumentWindow
        {
            get
            {
                return DocumentWindow.GetDocument(SelectedTabWindow);
            }
        }

        /// <summary>
        /// Called when a new tab is created
        /// </summary>
        public event Action<ActiproSoftware.UIStudio.Dock.DocumentWindow> NewTabAdded;

        private void OnNewTabadded(FenreRix.ScriptEditor.TabWindow tabWindow)
        {
            if (NewTabAdded != null)
            {
                NewTabAdded(tabWindow);
            }
        }

        /// <summary>
        /// Called when current document window changes
        /// </summary>
        public event EventHandler CurrentDocumentWindowChanged = delegate { };

        /// <summary>
        /// Not raised when the newly selected tab has no document window, for example a tool
        /// window.
        /// </summary>
        private void OnSelectedTabChangedEventHandler(ActiproSoftware.UIStudio.Dock.TabbedMdiWindow tabWindow)
        {
            if (CurrentDocumentWindow == null)
            {
                return;
            }
            // The sender is the new current document window, not this editor.
            CurrentDocumentWindowChanged(CurrentDocumentWindow, new EventArgs());
        }

        /// <summary>
        /// Called when a tab is closed
        /// </summary>
        public event EventHandler TabWindowClosed = delegate { };
        
        internal void TabWindowClosedEventHandler(ActiproSoftware.UIStudio.Dock.TabbedMdiWindowEventArgs obj)
        {
            TabWindowClosed(this, obj);
        }

        /// <summary>
        /// Called when the debugger state changes
        /// </summary>
        [Obsolete("Should use FenreRix.SDK.DebugContext.DebuggerStateChanged")]
        public event EventHandler DebuggerStateChanged
        {
            add { DebugContext.DebuggerStateChanged += value; }
            remove { DebugContext.DebuggerStateChanged -= value; }
        }

        /// <summary>
        /// The current state of debugger (running, break, etc)
        /// </summary>
        [Obsolete("Should use FenreRix.SDK.DebugContext.DebuggerState")]
        public DebuggerState DebuggerState
        {
            get { return DebugContext.DebuggerState; }
        }

        /// <summary>
        /// Closes the host application. If there are unsaved configuration changes, ask the user to save them.
        /// This method does not destroy the application domain.
        /// </summary>
        public void Close()
        {
            _seMain.Close();
        }

        /// <summary>
        /// Execute command in the console in the same way of interactive command window
        /// </summary>
        /// <param name="command">PowerShell or other command</param>
        /// <param name="showCommandText">Determines whether the command will be echoed on console window</param>
        public void Execute(string command, bool showCommandText = true)
        {
            IDebuggerManager dbgMgr = _seMain.GetDebuggerManager();
            // Queued so console commands run one at a time in order; the call returns before the
            // command executes.
            Singleton<ProducerConsumerQueue>.Instance.EnqueueTask((Action)delegate()
            {
                // A command queued by a line still running (as typed in the console) waits for it
                // to end: the runspace would refuse it while busy.
                while (dbgMgr.Shell.Runspace.RunspaceAvailability == System.Management.Automation.Runspaces.RunspaceAvailability.Busy)
                    System.Threading.Thread.Sleep(50);
                dbgMgr.ExecuteAction(delegate(bool b)
                {
                    if (showCommandText)
                    {
                        // The history update touches UI, so it is marshalled to the UI thread
                        // while the command itself runs on the worker.
                        SDK.Invoke(delegate
                        {
                            _seMain.AddConsoleCommandToHistory(command, showCommandText);
                        });
                    }
                    dbgMgr.ExecuteConsoleCommand(command);
                });
            });
        }
        #endregion

        #region internal
        internal ITabWindowsManager TabWindowsManager
        {
            get { return (ITabWindowsManager)((IScriptEditor)_seMain).TabWindowsManager; }
        }

        internal TabWindow SelectedTabWindow
        {
            get { return TabWindowsManager.ActiveDocumentWindow; }
        }

        /// <summary>
        /// Runs directly when already on the UI thread, which avoids marshalling to the same
        /// thread.
        /// </summary>
        public object Invoke(Delegate method)
        {
            if (!_seMain.InvokeRequired)
            {
                return method.DynamicInvoke();
            }
            return _seMain.Invoke(method);
        }

        internal TabWindow CreateDocument(string filename)
        {
            return (TabWindow)Invoke(new Function(() =>
            {
                return _seMain.AddTab(filename);
            }));            
        }

        /// <summary>
        /// Opens a new tool window, named and titled name, which no other tool window may have.
        /// </summary>
        internal ActiproSoftware.UIStudio.Dock.ToolWindow CreateToolWindow(string name)
        {
            ToolWindow.CheckUniqueness(name);
            return (ActiproSoftware.UIStudio.Dock.ToolWindow)Invoke(new Function(() =>
            {
                var window = new ActiproSoftware.UIStudio.Dock.ToolWindow(_seMain.DockManager, name, name);
                window.Activate();
                return window;
            }));
        }

        internal void StopDebug()
        {
            _seMain.GetDebuggerManager().StopDebug();
        }

        /// <summary>
        /// Closes the document as the user's Close does, asking first to save a modified script.
        /// </summary>
        internal void CloseDocument(TabWindow document)
        {
            SDK.Invoke(() => _seMain.CloseDocument(document));
        }

        internal void CloseDocumentSilently(TabWindow document)
        {
            SDK.Invoke(() =>
            {
                document.CloseSilently(_seMain.AutosaveManager);
            });
        }

        internal bool Debugging(TabWindow document)
        {
            return (bool)SDK.InvokeGet(new Function(() =>
            {
                // Boxed so the UI-thread call can return it as an object; the caller unboxes it
                // back to bool.
                return _seMain.Debugging(document) as object;
            }));
        }

        internal void SaveEditorSettings()
        {
            _seMain.SaveSettings();
        }

        #endregion
    }
}
