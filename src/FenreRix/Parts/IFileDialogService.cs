/*
 * Sets dialog options through write-only properties, then reads the chosen name from GetFileName.
 */
#region using


#endregion

namespace FenreRix.Parts
{
    public interface IFileDialogService
    {
         string FileName {set;}
         bool AddExtension { set;}
         bool CheckPathExists { set; }
         string Filter { set; }

         string GetFileName();
    }
}
