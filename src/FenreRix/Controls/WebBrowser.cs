using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using FenreRix.Controls;

namespace FenreRix.Controls
{
    /// <summary>
    /// Where a host keeps the pages its web browser part shows, and which page it shows when
    /// none is bound. PropertyChanged is raised for HtmlDataFolder when the folder is set.
    /// </summary>
    public interface IWebDataProvider : INotifyPropertyChanged
    {
        string HtmlDataFolder { get; set; }
        string DefaultPage { get; }
        void Initialize(SettingsManager settings);
    }
}

namespace FenreRix.UI.WinForm.Controls
{
    /// <summary>
    /// The Windows Forms web browser behind IWebBrowser. Initialize takes the SettingsManager,
    /// whose main page is the start page.
    /// </summary>
    public class FormsWebBrowserCtrl : WebBrowser, IWebBrowser
    {
        private SettingsManager m_Settings;
        private EventHandler<TypedEventArgs<Uri>> m_DocumentCompleted;

        public FormsWebBrowserCtrl()
        {
            DocumentCompleted += (s, e) =>
            {
                EventHandler<TypedEventArgs<Uri>> handler = m_DocumentCompleted;
                if (handler != null)
                {
                    handler(this, new TypedEventArgs<Uri>(e.Url));
                }
            };
        }

        event EventHandler<TypedEventArgs<Uri>> IWebBrowser.DocumentCompleted
        {
            add { m_DocumentCompleted += value; }
            remove { m_DocumentCompleted -= value; }
        }

        bool IWebBrowser.Navigate(Uri uri)
        {
            Navigate(uri);
            return true;
        }

        object IWebBrowser.ViewControl
        {
            get { return this; }
        }

        /// <summary>
        /// Empty until Initialize has been given the settings.
        /// </summary>
        public string StartPage
        {
            get { return m_Settings == null ? string.Empty : m_Settings.MainPage; }
        }

        public void Initialize(object obj)
        {
            m_Settings = obj as SettingsManager;
        }
    }

    /// <summary>
    /// Hosts a Windows Forms control of type T in a WPF part's view.
    /// </summary>
    public class FormsPartContainer<T> : WindowsFormsHost where T : Control, new()
    {
        public FormsPartContainer()
        {
            Child = new T();
        }
    }
}
