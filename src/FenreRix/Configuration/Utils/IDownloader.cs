/*
 * Describes a file downloader that can run synchronously or asynchronously, can be cancelled, and
 * reports progress and completion through System.Net and ComponentModel event types. It also
 * carries credentials, a proxy and a base address for requests. Because it extends IDisposable,
 * callers release implementations through Dispose.
 */
namespace FenreRix.Configuration.Utils
{
    using System;
    using System.ComponentModel;
    using System.Security.Permissions;
    using System.Net;

    public interface IDownloader : IDisposable
    {
        [HostProtection(SecurityAction.LinkDemand, ExternalThreading = true)]
        void DownloadFile(Uri address, string fileName);
        [HostProtection(SecurityAction.LinkDemand, ExternalThreading = true)]
        void DownloadFileAsync(Uri address, string fileName);
        void CancelAsync();
        event DownloadProgressChangedEventHandler DownloadProgressChanged;
        event AsyncCompletedEventHandler DownloadFileCompleted;

        ICredentials Credentials { get; set; }
        IWebProxy Proxy { get; set; }
        String BaseAddress { get; set; }
        bool IsBusy { get; }
    }
}
