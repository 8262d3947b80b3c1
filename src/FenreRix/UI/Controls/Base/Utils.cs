/*
 * Copies text to the clipboard. If SetText throws, it falls back to SetDataObject, keeping the
 * data after exit and retrying twice, 10 ms apart.
 */
using System.Windows.Forms;

namespace FenreRix.UI.Controls.Base
{
    public class Utils
    {
        public static void SetClipboardText(string strText)
        {
            try
            {
                Clipboard.SetText(strText);
            }
            catch (System.Exception)
            {
                Clipboard.SetDataObject(strText, true, 2, 10);
            }
        }
    }
}
