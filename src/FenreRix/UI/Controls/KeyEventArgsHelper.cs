/*
 * Matches key presses exactly: modifiers must equal the given ones, so Ctrl+Shift+S fails
 * IsKeys(Keys.Control, Keys.S).
 */
using System.Windows.Forms;

namespace FenreRix.UI.Controls
{
    public static class KeyEventArgsHelper
    {
        public static bool IsKeys(this KeyEventArgs e, Keys modifiers, Keys keyCode)
        {
            return e.Modifiers == modifiers && e.KeyCode == keyCode;
        }

        public static bool IsKeys(this KeyEventArgs e, Keys keyCode)
        {
            return IsKeys(e, Keys.None, keyCode);
        }
    }
}
