using System;
using VMware.VIClient.Plugins;
using System.Resources;
using System.Windows.Forms;
using FenreRix.VersionInfo;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Menu = VMware.VIClient.Plugins.Menu;

namespace FenreRix.VIClient.Plugin
{
    public class PluginClass : VMware.VIClient.Plugins.Plugin
    {
        private VIApp viApp;
        private ResourceManager resources;
        private string messagePrefix = "{2E756567-6B01-4D8A-9A83-43C5DF7A30FE}";
        private string powerGUIInstallLocation;
        private Menu[] menuItems;
        private string powerGUIInstallLocationKey = String.Format(@"HKEY_LOCAL_MACHINE\SOFTWARE\{0}\{1}", "Quest Software", "PowerGUI");
        private string powerGUIInstallLocationValue = "InstallDir";

//Copy data stuff to emulate how powershell sends stuff to PowerGUI 
      private static int WM_COPYDATA = 0x4A;

      [DllImport("User32", EntryPoint="SendMessage")]
      private static extern IntPtr SendMessage(
          IntPtr hWnd, 
          int Msg, 
          IntPtr wParam, 
          ref COPYDATASTRUCT lParam);

      [StructLayout(LayoutKind.Sequential)]
      private struct COPYDATASTRUCT{
        public IntPtr dwData;
        public int cbData;
        public string lpData;
      }

        public void Load(VIApp viApp)
        {
            this.viApp = viApp;
            this.resources = new ResourceManager(GetType());
         
            //The PowerGUI installation folder is needed in order to launch AC / SE.
            try
            {
                //Lookup install location from registry (per machine)
                powerGUIInstallLocation = Registry.GetValue(powerGUIInstallLocationKey, powerGUIInstallLocationValue, null) as string;

                // MenuItemClick identifies entries by index: [0] is the separator, [1] the console
                // and [2] the editor, so this order must stay fixed.
                this.menuItems = new Menu[]{
                    viApp.Menus[TypeStrings.MainMenus.Plugins].Add("-"),
                    viApp.Menus[TypeStrings.MainMenus.Plugins].Add (String.Format(VersionInfo.Version.AdminConsoleWindowTitle, "PowerGUI")),
                    viApp.Menus[TypeStrings.MainMenus.Plugins].Add (String.Format(VersionInfo.Version.ScriptEditorWindowTitle, "PowerGUI"))
               };
            
            foreach (Menu menuItem in menuItems)
            {
                // The Click handler can only be attached once the underlying MenuItem exists,
                // which this event signals.
                menuItem.MenuItemCreated += new PluginEvent(MenuItemCreated);
            }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString());
            }
        }

        public void Unload()
        {
            //Nothing to unload
        }

        private void MenuItemCreated(object sender)
        {
            Menu objectMenuItem = sender as Menu;
            objectMenuItem.MenuItem.Click += new EventHandler(MenuItemClick);
        }

        private void SendMessage(Process process, string message, int timeout){
            //Wait until the process has a main window before sending the message.
            //We check every 100 ms, up to timeout + 1 times.
            while(timeout-- >= 0){
                if(process.MainWindowHandle != System.IntPtr.Zero){
                    COPYDATASTRUCT cds = new COPYDATASTRUCT();
                    cds.dwData = IntPtr.Zero;
                    cds.lpData = message;
                    // The string field is marshaled as ANSI, so each ASCII character takes one
                    // byte, and one more is counted for the terminating null: "abc;" gives cbData
                    // 5.
                    cds.cbData = cds.lpData.Length + 1;
                           
                    SendMessage( 
                            process.MainWindowHandle, 
                            WM_COPYDATA, 
                            System.IntPtr.Zero, 
                            ref cds); 
                    
                    return;
                }

                Thread.Sleep(100);
                // Process caches MainWindowHandle, so without Refresh the loop would keep seeing
                // zero even after the window appears.
                process.Refresh();
            }
        }

        private void MenuItemClick(object sender, EventArgs e)
        {

            try
            {
                MenuItem objectMenuItem = (MenuItem)sender;

                string appName = null;

                //Menu items are identified by reference comparison
                if (objectMenuItem == menuItems[1].MenuItem)
                {
                    // A 4-byte IntPtr means this client runs as a 32-bit process; otherwise the
                    // _x86 executable name is used.
                    appName = IntPtr.Size == 4 ? "AdminConsole" : "AdminConsole_x86";
                }
                else if (objectMenuItem == menuItems[2].MenuItem)
                {
                    appName = IntPtr.Size == 4 ? "ScriptEditor" : "ScriptEditor_x86";
                }

                if (appName != null)
                {
                    // If the registry value was missing, the location is null, and Path.Combine
                    // throws into the message box below.
                    string applicationPath = Path.Combine(powerGUIInstallLocation, appName) + ".exe";
                    Process process = null;

                    //Try to find an existing instance of the target window
                    Process[] processes = Process.GetProcessesByName(appName);
                    bool found = false;
                    int i = 0;
                    for (; i < processes.Length; i++)
                    {
                        // Matching the full path reuses only the copy from this install location,
                        // not a same-named process elsewhere. A process whose module cannot be
                        // read (another user's, or one of another bitness) is not that copy.
                        try
                        {
                            if (processes[i].MainModule.FileName == applicationPath)
                            {
                                found = true;
                                break;
                            }
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                        }
                    }

                    if (found)
                    {
                        process = processes[i];
                    }
                    else
                    {
                        //Start the application
                        process = Process.Start(applicationPath);
                    }
                    // The same-named processes that were not chosen are released now.
                    foreach (Process other in processes)
                    {
                        if (other != process)
                            other.Dispose();
                    }

                    //We need to actions: Connect to Server + Enter Script
                    Uri url = new Uri(viApp.ServiceUrl);
                    string host = url.Host;
                    string port = url.Port.ToString();

                    // The cookie value may be wrapped in quotes, which are stripped so the bare
                    // session id is passed.
                    string session = viApp.SessionCookie.Value.Trim(new char[] { '"', '\'' });

                    //Send the Calling Process the information on what to do
                    string message = "add-pssnapin vmware* -ErrorAction SilentlyContinue; Connect-VIServer -server " + host + " -port " + port + " -session " + session + ";";
                    // With 3000 the loop checks up to 3001 times at 100 ms each, about five
                    // minutes. If no window appears by then, the command is dropped without an
                    // error. It waits on a pool thread, so the client's window is not held
                    // meanwhile; a tool that has exited (its window handle can no longer be read)
                    // is shown as the click shows its own errors.
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try
                        {
                            SendMessage(process, messagePrefix + message, 3000);
                            // This releases only the Process handle; the tool keeps running.
                            process.Close();
                            process = null;
                        }
                        catch (InvalidOperationException exc)
                        {
                            MessageBox.Show(exc.ToString());
                        }
                    });

                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString());
            }
        }
    }
}
