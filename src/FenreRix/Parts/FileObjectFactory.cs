/*
 * Resolves file names to file objects inside a default data folder, which Initialize stores and
 * creates and which the other methods then combine paths with. A bare name is placed in that
 * folder, while a path with a directory is used as given. The content-based lookup reuses an
 * existing file only when its text matches exactly; otherwise it writes the content under a new
 * GUID name with the same extension. CreateNewFileObject copies a source file into the folder
 * under a GUID name.
 */
#region using

using System;
using System.IO;
using System.Linq;
using System.Text;

using FenreRix.UI.WinForm.Controls;

#endregion

namespace FenreRix.Parts
{
    class FileObjectFactory : IFileObjectFactory
    {
        /// <summary>
        /// Stays null until Initialize runs, so Path.Combine throws ArgumentNullException if the
        /// other methods are called first.
        /// </summary>
        private string _defaultDataFolder;

        #region IFileObjectFactory Members

        void IFileObjectFactory.Initialize(string DefaultDataFolder)
        {
            _defaultDataFolder = DefaultDataFolder;
            if (!Directory.Exists(_defaultDataFolder))
            {
                Directory.CreateDirectory(_defaultDataFolder);
            }
        }
        /// <summary>
        /// Path.GetDirectoryName("a.txt") is empty, so the name becomes the data folder plus a.txt,
        /// while "sub\a.txt" is kept relative to the current directory.
        /// </summary>
        IFileObject IFileObjectFactory.GetFileObject(string strFilePath)
        {
            //In case of filename without Path, Get Default Path
            if (string.IsNullOrEmpty((Path.GetDirectoryName(strFilePath))))
            {
                return new FileObject(Path.Combine(_defaultDataFolder, strFilePath));
            }
            else
            {
                return new FileObject(strFilePath);
            }

        }

        IFileObject IFileObjectFactory.CreateNewFileObject(string fromPath)
        {
            // For example, "c:\in\page.html" is copied to "<new guid>.html"; File.Copy throws
            // rather than overwrite an existing target.
            string FileName = Guid.NewGuid().ToString() + Path.GetExtension(fromPath);
            string toPath = Path.Combine(_defaultDataFolder, FileName);
            File.Copy(fromPath, toPath);

            return new FileObject(toPath);
        }

        IFileObject IFileObjectFactory.GetFileObject(string strFileName, string content, Encoding enc)
        {
            if (File.Exists(Path.Combine(_defaultDataFolder, strFileName)))
            {
                //Check is content are different , save with new name
                IFileObject objTemp = new FileObject(Path.Combine(_defaultDataFolder, strFileName));

                // The comparison is ordinal and ignores the enc argument, so the same text in a
                // different encoding still counts as a match.
                if (!String.Equals(objTemp.FileContent, content))
                {
                    // The unused object is disposed before a replacement is returned.
                    objTemp.Dispose();
                    //Create new FileName
                    string newFileName = Guid.NewGuid().ToString() + Path.GetExtension(strFileName);
                    // CreateFileObjectFromContent adds the folder, so the bare name is given.
                    return CreateFileObjectFromContent(newFileName, content, enc);
 
                }
                else
                {
                    return objTemp;
                }
            }
            else
            {
                return CreateFileObjectFromContent(strFileName, content, enc);
            }
        }

        #region Private Methods

        private IFileObject CreateFileObjectFromContent(string strFileName, string content, Encoding enc)
        {
            #region File Exists and Content of file are different

            //If File path doesn't exists , create new file from content

            string strPath = Path.Combine(_defaultDataFolder, strFileName);

            // WriteAllText overwrites any file at this path.
            System.IO.File.WriteAllText(strPath, content, enc);

            // A full path is passed, so GetFileObject finds a directory and does not prepend the
            // folder again.
            return (this as IFileObjectFactory).GetFileObject(strPath);


            #endregion

        #endregion

        }

        #endregion

    }
}
