/*
 * Contract for a browser component that navigates to Uris, exposes its view control and raises
 * DocumentCompleted with a Uri.
 */
using System;

namespace FenreRix.Controls
{
    public interface IWebBrowser
    {
        bool Navigate(Uri uri);
        object ViewControl { get; }
        void Refresh();
        string StartPage { get; }
        void Initialize(object obj);
        Uri Url { get; }

        event EventHandler<TypedEventArgs<Uri>> DocumentCompleted;
    }

}
