/*
 * Provides color sets keyed by ColorThemeElement, plus a converter between ConsoleColor and
 * System.Drawing.Color. Each theme fills its Elements dictionary during base construction by
 * calling the subclass's Initialize. The PowerShell theme sets only the console background and
 * foreground, taken from the converter's table, while the Windows theme also sets the
 * syntax-highlighting colors. The converter turns a console color into a color by table index, and
 * turns a color back either by exact table match or by the nearest entry in hue, saturation and
 * brightness.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;

namespace FenreRix.ScriptEditor.Shared
{
    public abstract class ColorTheme
    {
        protected ColorTheme()
        {
            // The _Theme field initializer has already run, so Elements is usable inside
            // Initialize. A subclass constructor body, however, has not run yet at this point.
            Initialize();
        }

        protected abstract void Initialize();

        /// <summary>
        /// Themes assign through the indexer, so setting an element twice keeps the last value.
        /// Elements a theme does not set are absent rather than defaulted.
        /// </summary>
        private Dictionary<ColorThemeElement, Color> _Theme = new Dictionary<ColorThemeElement, Color>();
        public Dictionary<ColorThemeElement, Color> Elements
        {
            get { return _Theme; }
        }
    }

    public class PowerShellColorTheme : ColorTheme
    {
        protected override void Initialize()
        {
            // Takes whatever colors the converter's table holds at the DarkMagenta and DarkYellow
            // indexes.
            Elements[ColorThemeElement.PSConsoleBackground] = ConsoleColorConverter.Convert(ConsoleColor.DarkMagenta);
            Elements[ColorThemeElement.PSConsoleForeground] = ConsoleColorConverter.Convert(ConsoleColor.DarkYellow); 
        }
    }

    public class WindowsColorTheme : ColorTheme
    {
        protected override void Initialize()
        {
            // System colors follow the user's Windows appearance settings and are not fixed RGB
            // values.
            Elements[ColorThemeElement.PSConsoleBackground] = Color.FromKnownColor(KnownColor.Window);
            Elements[ColorThemeElement.PSConsoleForeground] = Color.FromKnownColor(KnownColor.WindowText);

            Elements[ColorThemeElement.PSConsoleHLReservedWordStyle] = Color.Blue;
            Elements[ColorThemeElement.PSConsoleHLOperatorStyle] = Color.Red;
            Elements[ColorThemeElement.PSConsoleHLOperatorWordStyle] = Color.Red;
            Elements[ColorThemeElement.PSConsoleHLVariableStyle] = Color.Purple;
            Elements[ColorThemeElement.PSConsoleHLCmdletStyle] = Color.CadetBlue;
            Elements[ColorThemeElement.PSConsoleHLNetClassStaticStyle] = Color.Teal;
            Elements[ColorThemeElement.PSConsoleHLNetClassStaticMethodStyle] = Color.SaddleBrown;
            Elements[ColorThemeElement.PSConsoleHLCmdletParamStyle] = Color.CadetBlue;
            Elements[ColorThemeElement.PSConsoleHLNumberStyle] = Color.Black;
            Elements[ColorThemeElement.PSConsoleHLStringDelimiterStyle] = Color.Maroon;
            Elements[ColorThemeElement.PSConsoleHLStringDefaultStyle] = Color.Maroon;
            Elements[ColorThemeElement.PSConsoleHLCommentDelimiterStyle] = Color.Green;
            Elements[ColorThemeElement.PSConsoleHLCommentDefaultStyle] = Color.Green;
            Elements[ColorThemeElement.PSConsoleHLAutoVars] = Color.Navy;
            Elements[ColorThemeElement.PSConsoleHLFunctionStyle] = Color.CadetBlue; 
        }
    }

    public class ConsoleColorConverter
    {
        /// <summary>
        /// Indexed by the numeric value of ConsoleColor (0 through 15), so the order must match
        /// that enum and the table must keep all 16 entries.
        /// </summary>
        private static Color[] _ColorMap = new Color[] { 
            Color.FromArgb(  0,   0,   0),  // Black,
            Color.FromArgb(  0,   0, 128),  // DarkBlue,
            Color.FromArgb(  0, 128,   0),  // DarkGreen,
            Color.FromArgb(  0, 128, 128),  // DarkCyan,
            Color.FromArgb(128,   0,   0),  // DarkRed,
            Color.FromArgb(  1,  36,  86),  // DarkMagenta,
            Color.FromArgb(238, 237, 240),  // DarkYellow,
            Color.FromArgb(192, 192, 192),  // Gray,
            Color.FromArgb(128, 128, 128),  // DarkGray,
            Color.FromArgb(  0,   0, 255),  // Blue,
            Color.FromArgb(  0, 255,   0),  // Green,
            Color.FromArgb(  0, 255, 255),  // Cyan,
            Color.FromArgb(255,   0,   0),  // Red,
            Color.FromArgb(255,   0, 255),  // Magenta,
            Color.FromArgb(255, 255,   0),  // Yellow,
            Color.FromArgb(255, 255, 255),  // White            
        };

        public static ConsoleColor Convert(Color color)
        {
            for (int i = 0; i < _ColorMap.Length; i++)
            {
                // Color.Equals also compares name and known-color state. A named color such as
                // Color.Black therefore misses here and is resolved by the distance search, where
                // it matches the same entry at distance zero.
                if (_ColorMap[i].Equals(color))
                    return (ConsoleColor)i;
            }
            float fHue = color.GetHue();
            float fSaturation = color.GetSaturation();
            float fBrightness = color.GetBrightness();

            // Any real distance is far below 1000, so the first entry always replaces the start
            // values. Because the comparison is strict, ties keep the lower index.
            double dDistance = 1000.0;
            int iColor = 0;

            for (int i = 0; i < _ColorMap.Length; i++)
            {
                float fDiffHue = fHue - _ColorMap[i].GetHue();
                float fDiffSaturation = fSaturation - _ColorMap[i].GetSaturation();
                float fDiffBrightness = fBrightness - _ColorMap[i].GetBrightness();

                // Hue runs 0 to 360 while saturation and brightness run 0 to 1, so hue differences
                // outweigh the others. Example: (200,0,0) has hue 0, saturation 1 and brightness
                // about 0.39. Red is at distance about 0.11 and DarkRed about 0.14, so Red wins.
                double dSumSquared = Math.Sqrt(fDiffHue * fDiffHue + fDiffSaturation * fDiffSaturation + fDiffBrightness * fDiffBrightness);

                if (dSumSquared < dDistance)
                {
                    iColor = i;
                    dDistance = dSumSquared;
                }
            }

            return (ConsoleColor)iColor;
        }

        public static Color Convert(ConsoleColor color)
        {
            // The enum value is used directly as the index; a value outside 0 to 15 throws
            // IndexOutOfRangeException.
            return _ColorMap[(int)color];
        }
    }
}
