/*
 * Downloads a URL into a new temporary file and passes that file's path to a caller-supplied
 * action when done. The static starter stores the path and action on a fresh instance, hooks one
 * static completion handler, then starts the download; the handler gets the instance back from the
 * sender.
 */
namespace FenreRix.Configuration.Utils
{
    using System;
    using System.ComponentModel;
    using System.IO;

    public class SimpleFileDownloader : Downloader
    {
        private string TempFilePath;
        private Action<string> OnCompleteAction;

        public static void DownloadFileAsync(string url, Action<string> onCompleteAction)
        {
            SimpleFileDownloader obj = new SimpleFileDownloader();
            obj.TempFilePath = Path.GetTempFileName();
            obj.OnCompleteAction = onCompleteAction;

            ((IDownloader)obj).DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadFileCompleted);
            // The completion handler is attached before this call.
            obj.DownloadFileAsync(new Uri(url), obj.TempFilePath);
        }

        private static void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            SimpleFileDownloader obj = (SimpleFileDownloader)sender;
            // A failed or cancelled download hands on no file: its temporary file is deleted and
            // the action gets null.
            if (e.Error != null || e.Cancelled)
            {
                File.Delete(obj.TempFilePath);
                obj.TempFilePath = null;
            }
            // On success the action receives the temporary path, and nothing here deletes that
            // file.
            obj.OnCompleteAction(obj.TempFilePath);
            // The instance is disposed only after the action returns.
            obj.Dispose();
        }
    }
}
