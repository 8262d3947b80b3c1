/*
 * Builds file objects from paths, from text content or from copies; Initialize supplies the folder
 * that bare names resolve against.
 */
#region using

using System.Text;

#endregion

namespace FenreRix.Parts
{
    public interface IFileObjectFactory
    {
        void Initialize(string DefaultDataFolder);
        IFileObject GetFileObject(string strFilePath);
        IFileObject GetFileObject(string strFileName, string content, System.Text.Encoding enc);
        IFileObject CreateNewFileObject(string strFilePath);
    }
}
