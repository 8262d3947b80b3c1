/*
 * Wraps one WinForms open-file dialog behind IFileDialogService. Callers set the filter and
 * options through write-only properties, then call GetFileName to show the dialog.
 */
namespace FenreRix.Parts
{
   using System.Windows.Forms;

   internal class FileDialogService : IFileDialogService
   {
      private OpenFileDialog _dlg;

      public FileDialogService()
      {
         _dlg = new OpenFileDialog();
      }

      string IFileDialogService.GetFileName()
      {
         // Only OK returns the chosen path. Cancel or close returns an empty string, which callers
         // treat as no selection.
         if(DialogResult.OK == _dlg.ShowDialog())
         {
            return _dlg.FileName;
         }
         return string.Empty;
      }

      bool IFileDialogService.AddExtension
      {
         set { _dlg.AddExtension = value; }
      }

      bool IFileDialogService.CheckPathExists
      {
         set { _dlg.CheckPathExists = value; }
      }

      string IFileDialogService.FileName
      {
         set { _dlg.FileName = value; }
      }

      string IFileDialogService.Filter
      {
         set { _dlg.Filter = value; }
      }
   }
}
