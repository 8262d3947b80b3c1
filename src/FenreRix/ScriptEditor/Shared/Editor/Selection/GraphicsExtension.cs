/*
 * Paints a token highlight by filling its bounds with its brush, then drawing its visible text in
 * its colour inside the same rectangle.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FenreRix.ScriptEditor.Shared.Editor.Selection
{
    static class GraphicsExtension
    {
        internal static void DrawToken(this Graphics graphics,  DisplayToken token, Font font)
        {
            graphics.FillRectangle(token.Brush, token.Bounds);
            TextRenderer.DrawText(graphics, token.DisplayText, font, token.Bounds, token.TextColor);
        }
    }
}
