/*
 * A WebClient that sends the current user's credentials, sets a chosen User-Agent on HTTP and
 * HTTPS requests, and exposes its download members through IDownloader. Every WebClient download
 * passes through GetWebRequest, so an agent set with SetUserAgent applies from the next request
 * onward.
 */
using System;
using System.Net;
using System.ComponentModel;

namespace FenreRix.Configuration.Utils
{
  /// <summary>
  /// Класс закачки файлов
  /// </summary>
  public class Downloader : WebClient,IDownloader
  {
    private string m_UserAgent = null;
    /// <summary>
    /// Ready-made User-Agent strings for three download purposes, passed to the constructor or to
    /// SetUserAgent.
    /// </summary>
    public static string UserAgent_CheckUpdateProduct = string.Format("{0} - check product version", "PowerGUI");
    public static string UserAgent_UpdateProduct = string.Format("{0} - download product", "PowerGUI");
    public static string UserAgent_UpdatePowerPack = string.Format("{0} - download powerpack", "PowerGUI");

    /// <summary>
    /// With no agent given, GetWebRequest uses its fixed browser-style string.
    /// </summary>
    public Downloader() : this(null)
    {
    }

    public Downloader(string sUserAgent)
    {
      m_UserAgent = sUserAgent;
      // Default credentials authenticate as the running user, and the proxy, when one is present,
      // gets the network credentials as well.
      Credentials = CredentialCache.DefaultCredentials;
      if (Proxy != null)
        Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
    }

    public void SetUserAgent(string str)
    {
      m_UserAgent = str;
    }

    protected override WebRequest GetWebRequest(Uri address)
    {
      WebRequest req = base.GetWebRequest(address);

      // Only http and https requests get the agent and cookies. Other schemes keep WebClient
      // defaults.
      if (Uri.UriSchemeHttp == address.Scheme || Uri.UriSchemeHttps == address.Scheme)
      {
        HttpWebRequest httpReq = req as HttpWebRequest;
        // A null or empty agent falls back to the fixed string below.
        if (!string.IsNullOrEmpty(m_UserAgent))
          httpReq.UserAgent = m_UserAgent;
        else
          httpReq.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
        // Each request gets a fresh container, so cookies do not carry over from one download to
        // the next.
        httpReq.CookieContainer = new CookieContainer();
      }
      return req;
    }

    #region Реализация интерфейса

      /// <summary>
      /// The explicit interface members forward to the inherited WebClient members, so callers
      /// holding an IDownloader reach the same client and its events.
      /// </summary>
      void IDownloader.DownloadFile(Uri address, string fileName)
      {
        DownloadFile(address, fileName);
      }

      void IDownloader.DownloadFileAsync(Uri address, string fileName)
      {
        DownloadFileAsync(address, fileName);
      }

      void IDownloader.CancelAsync()
      {
        CancelAsync();
      }

      /// <summary>
      /// Handlers attach to WebClient's own event, so progress raised by DownloadFileAsync reaches
      /// them.
      /// </summary>
      event DownloadProgressChangedEventHandler IDownloader.DownloadProgressChanged
      {
        add
        {
          DownloadProgressChanged += value;
        }

        remove
        {
          DownloadProgressChanged -= value;
        }
      }

      event AsyncCompletedEventHandler IDownloader.DownloadFileCompleted
      {

        add
        {
          DownloadFileCompleted += value;
        }

        remove
        {
          DownloadFileCompleted -= value;
        }
      }

      /// <summary>
      /// Setting credentials here replaces the default credentials that the constructor set.
      /// </summary>
      System.Net.ICredentials IDownloader.Credentials
      {
        get
        {
          return Credentials;
        }
        set
        {
          Credentials = value;
        }
      }


      /// <summary>
      /// A newly set proxy does not get the network credentials that the constructor gave the old
      /// one.
      /// </summary>
      System.Net.IWebProxy IDownloader.Proxy
      {
        get
        {
          return Proxy;
        }
        set
        {
          Proxy = value;
        }
      }


      string IDownloader.BaseAddress
      {
        get
        {
          return BaseAddress;
        }
        set
        {
          BaseAddress = value;
        }
      }

      /// <summary>
      /// Read-only; reports whether an asynchronous download is running.
      /// </summary>
      bool IDownloader.IsBusy
      {
        get
        {
          return IsBusy;
        }
      }
    #endregion
  }
}
