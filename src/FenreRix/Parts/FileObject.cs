/*
 * Reads a file's text, length and encoding through one lazily opened read stream. InitFileStream
 * opens the file and detects its encoding on first use. Every later access rewinds the stream to
 * just past the byte-order preamble. Dispose and Delete close the stream.
 */
namespace FenreRix.Parts
{
   using System.IO;
   using System.Text;
   using System;
   using Engine.Shared;

   internal class FileObject : IFileObject, IDisposable
   {
      private FileStream _fs;
      Encoding _encoding;
      public FileObject(string strFilePath)
      {
         FilePath = strFilePath;
      }

      void IDisposable.Dispose()
      {
         if (_fs != null)
         {
            _fs.Dispose();
         }
      }
      private string _fileContent;

      private FileStream FileStream
      {
         get
         {
            InitFileStream();
            return _fs;
         }
      }

      public string FilePath { get; private set; }

      string IFileObject.FileName { get { return Path.GetFileName(FilePath); } }

      string IFileObject.FileContent
      {
          get
          {
             InitFileStream();
             // The stream is already positioned after the preamble, so the reader decodes the
             // content only. Each read returns the whole text again.
             _fileContent = new StreamReader(FileStream, (this as IFileObject).Encoding).ReadToEnd();
             return _fileContent;
          }
      }

      long IFileObject.Length
      {
         get
         {
            InitFileStream();
            // This is the full file size in bytes, preamble included.
            return FileStream.Length;
         }
      }

      void IFileObject.Delete()
      {
         // An open stream is closed first; the file is deleted whether or not it has been read.
         if (_fs != null)
         {
            _fs.Dispose();
            _fs = null;
         }
         File.Delete(FilePath);
      }

      Uri IFileObject.Uri
      {
         get
         {
            return new Uri(FilePath);
         }
      }

      Encoding IFileObject.Encoding
      {
         get
         {
            InitFileStream();
            return _encoding;
         }
      }

      /// <summary>
      /// Detection runs only while _encoding is null, so the file is opened and sniffed once. The
      /// position is reset on every call, so each read starts at the same point. For example, a
      /// UTF-8 preamble is 3 bytes, so the position returns to 3 after any earlier read.
      /// </summary>
      void InitFileStream()
      {
         if (_encoding == null)
         {
            _fs = File.OpenRead(FilePath);
            _encoding = FileEncodingExtension.GetFileEncodingAndSetPositionAfterPreamble(_fs);
         }//Get encoding if FS has not initialized yet
         _fs.Position = _encoding.GetPreamble().Length;
      }
   }
}
