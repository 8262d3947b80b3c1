/*
 * Supplies a web view with the folder holding its HTML files and the page to open first. The
 * folder falls back to an "Html" subfolder of the user data folder while none has been set, and
 * every assignment raises a change notification. The start page comes from a browser object
 * resolved from the shared container and handed the settings stored by Initialize, so Initialize
 * needs to run before the start page is read.
 */
using System;
using System.ComponentModel;
using System.Linq;
using FenreRix.Controls;
using FenreRix.ScriptEditor.Shared;
using System.IO;

namespace FenreRix.Parts
{
    /// <summary>
    /// Data provider specifically for the host.
    /// </summary>
    class WebDataProvider : IWebDataProvider, INotifyPropertyChanged
    {
        private string _DefaultHtmlDataFolder = Path.Combine(ProductFolder.UserDataFolder, "Html");
        private string _HtmlDataFolder = string.Empty;
        private SettingsManager _settings;

        #region IDataProvider Members

        string IWebDataProvider.HtmlDataFolder
        {
            get
            {
                // An empty string counts as unset, like null, so assigning "" brings back the
                // default folder.
                if (!string.IsNullOrEmpty(this._HtmlDataFolder))
                {
                    return this._HtmlDataFolder;
                }
                else
                {
                    return this._DefaultHtmlDataFolder;
                }
            }
            set
            {
                if (_HtmlDataFolder != value)
                {
                    this._HtmlDataFolder = value;
                }
                // This is raised even when the value did not change. The empty delegate given to
                // the event keeps the call from failing when no handler is attached.
                PropertyChanged(this, new PropertyChangedEventArgs("HtmlDataFolder"));
            }
        }

        string IWebDataProvider.DefaultPage
        {
            get
            {
                return this.GetMainPage();
            }
        }

        public bool IsPowerGUIURL(Uri uri)
        {
            // Matches the scheme text at the start of the address only.
            if (uri.ToString().StartsWith("powergui://", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        void IWebDataProvider.Initialize(SettingsManager settings)
        {
            this._settings = settings;
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        #endregion

        #region Private Methods

        private string GetMainPage()
        {
            // The browser is resolved and initialized again on every read of DefaultPage.
            var instance = InstanceContainerSingleton.Instance.Resolve<IWebBrowser>();
            instance.Initialize(this._settings);
            return instance.StartPage;
        }

        #endregion
    }
}
