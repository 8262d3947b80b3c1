/*
 * Both updaters download the update manifest to ProductFolder.UPDATE_MANIFEST, load it as an XML
 * configuration and read its version container: the container's Value is the product version and
 * its first child's Value is the update URL, which together form an UpdateInfo. ProductUpdater
 * does this on the caller's thread and lets any failure reach the caller. ProductUpdaterAsync does
 * it on a thread started through its base class and stores the result in updateInfo. Both write to
 * the same manifest path.
 */
namespace FenreRix.Configuration.Utils
{
    using System;
    using System.Threading;
    using FenreRix.ScriptEditor.Shared;

    public class UpdateInfo 
    {
        private Version m_ProductVersion;

        public Version ProductVersion
        {
            get { return m_ProductVersion; }
            set { m_ProductVersion = value; }
        }

        private string m_UpdateUrl;

        public string UpdateUrl
        {
            get { return m_UpdateUrl; }
            set { m_UpdateUrl = value; }
        }
    }
	
	public class ProductUpdater : IDisposable
	{
        private IDownloader m_Downloader;
        private SettingsManager m_Settings;

        public ProductUpdater(SettingsManager settings, IDownloader downloader)
        {
            m_Settings = settings;
            m_Downloader = downloader;
        }

        ~ProductUpdater()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A manifest whose version container holds "2.1.0" gives ProductVersion 2.1.0. A failed
        /// download, a manifest without the container, or a container without a child item throws
        /// to the caller.
        /// </summary>
        public UpdateInfo CheckForUpdate()
        {
            IContainer version = (IContainer)m_Settings[SettingsManager.ID_VERSION];

            m_Downloader.DownloadFile(new Uri("https://downloads.example/powergui/update.xml"), ProductFolder.UPDATE_MANIFEST);

            XML.XMLConfiguration config = XMLSettingsManager.LoadConfiguration(ProductFolder.UPDATE_MANIFEST);

            IContainer updates = (IContainer)XMLSettingsManager.GetItem(SettingsManager.ID_VERSION, config);
			
            return new UpdateInfo()
            {
                ProductVersion = new Version((string)updates.Value),
                UpdateUrl = (string)updates.Items[0].Value
            };
		}

        /// <summary>
        /// Only the disposing path touches the settings and downloader, because on the finalizer
        /// path they may already be finalized. Clearing m_Downloader makes a second Dispose do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool dispose)
        {
            if (dispose)
            {
                m_Settings = null;

                if (m_Downloader != null && m_Downloader.IsBusy)
                {
                    m_Downloader.CancelAsync();
                }
                
                if (m_Downloader != null)
                {
                    m_Downloader.Dispose();
                }
                m_Downloader = null;
            }
        }
    }

    public class ProductUpdaterAsync : ProductUpdaterBase 
    {
        /// <summary>
        /// Stays null until a check succeeds; a failed check leaves whatever an earlier check
        /// stored.
        /// </summary>
        public UpdateInfo updateInfo;
        private IDownloader m_Downloader;
        private SettingsManager m_Settings;

        public ProductUpdaterAsync(SettingsManager settings, IDownloader downloader)
        {
            m_Settings = settings;
            m_Downloader = downloader;
        }

        public void BeginUpdate()
        {
            Start(new ThreadStart(run));
        }

        /// <summary>
        /// The lock on m_SyncObj is held for the whole check. m_StartedEvent is set before the
        /// check begins, and SetComplete runs only if m_Stop was not set while the check was
        /// running.
        /// </summary>
        private void run()
        {
            lock (m_SyncObj)
            {
                m_StartedEvent.Set();
                
                CheckForUpdate();
                if (!m_Stop)
                {
                    SetComplete();
                }
            }
        }

        private void CheckForUpdate()
        {
            using (m_Settings.Logger.LogScope())
            {
                // Any failure is swallowed here, so the thread always ends normally.
                try
                {
                    IContainer version = (IContainer)m_Settings[SettingsManager.ID_VERSION];

                    m_Downloader.DownloadFile(new Uri("https://downloads.example/powergui/update.xml"), ProductFolder.UPDATE_MANIFEST);

                    XML.XMLConfiguration config = XMLSettingsManager.LoadConfiguration(ProductFolder.UPDATE_MANIFEST);

                    IContainer updates = (IContainer)XMLSettingsManager.GetItem(SettingsManager.ID_VERSION, config);

                    updateInfo = new UpdateInfo()
                    {
                        ProductVersion = new Version((string)updates.Value),
                        UpdateUrl = (string)updates.Items[0].Value
                    };
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
