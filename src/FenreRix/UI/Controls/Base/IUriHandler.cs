/*
 * Claims Uris through IsMine and processes them in HandleUri.
 */
using System;

namespace FenreRix.UI.Controls.Base
{
    public interface IUriHandler
    {
        bool IsMine(Uri uri);
        void HandleUri(Uri uri);
    }
}
