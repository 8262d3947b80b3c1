/*
 * A disposable file handle that gives its name, path, text content, size, encoding and URI, and
 * can delete the file.
 */
#region using

using System;
using System.Text;

#endregion

namespace FenreRix.Parts
{
   public interface IFileObject :IDisposable
    {
        string FileName { get;}
        string FilePath { get;}
        string FileContent { get; }
        void Delete();
        Uri Uri { get; }
        long Length { get; }
        Encoding Encoding { get; }

    }
}
