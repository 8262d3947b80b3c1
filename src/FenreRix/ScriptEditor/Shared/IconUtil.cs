using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// This class contain useful icons routines
    /// </summary>
    public static class IconUtil
    {
        [DllImport("shell32.dll")]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);
        

        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_LARGEICON = 0x0; // 'Large icon
        private const uint SHGFI_SMALLICON = 0x1; // 'Small icon
        /// <summary>
        /// With this flag the shell works from the name alone and does not open the file, so only
        /// the extension matters.
        /// </summary>
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;

        /// <summary>
        /// Field order and the 260- and 80-character buffers must match the native SHFILEINFO that
        /// SHGetFileInfo fills.
        /// </summary>
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public IntPtr iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        /// <summary>
        /// Get associated with file extensions small icon
        /// </summary>
        /// <param name="fileName">File name to process</param>
        /// <returns>Icon associated with file</returns>
        public static Icon GetAssosiatedSmall(string fileName)
        {
            SHFILEINFO shfi = new SHFILEINFO();
            try
            {
                // The return value is ignored. Success is judged only by whether hIcon was filled
                // in.
                SHGetFileInfo(fileName, 0, ref shfi, (uint)Marshal.SizeOf(shfi), SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | SHGFI_SMALLICON);

                if (shfi.hIcon != IntPtr.Zero)
                {
                    // Cloned because the native handle is destroyed in the finally block. The
                    // caller gets an icon that does not depend on it.
                    return (Icon)System.Drawing.Icon.FromHandle(shfi.hIcon).Clone();
                }
                else
                    return null;
            }
            finally
            {
                // Runs on every path, including the one that returns null.
                DestroyIcon(shfi.hIcon);
            }
        }

        /// <summary>
        /// Convert icon to greyscale
        /// </summary>
        /// <param name="Icon">Icon to convert</param>
        /// <returns>Greyscale of input icon</returns>
        public static Icon ConvertToGreyScale(Icon Icon)
        {
            using (Bitmap bmIcon = Icon.ToBitmap())
            using (Bitmap bmSource = ConvertToGreyScale(bmIcon))
            {
                // Cloned so the native handle and the bitmaps can be released here.
                IntPtr hIcon = bmSource.GetHicon();
                Icon result = (Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
                DestroyIcon(hIcon);
                return result;
            }
        }

        /// <summary>
        /// Convert bitmap to greyscale
        /// </summary>
        /// <param name="Bitmap">Bitmap to convert</param>
        /// <returns>Bitmap, that represent greyscale of input bitmap</returns>
        public static Bitmap ConvertToGreyScale(Bitmap Bitmap)
        {
            // Works on a clone, so the caller's bitmap is left unchanged.
            Bitmap bmSource = (Bitmap)Bitmap.Clone();
            Color colrOriginal;

            // GetPixel and SetPixel are called once per pixel, so cost grows with width times
            // height.
            for (int j = 0; j < bmSource.Width; j++)
            {
                for (int k = 0; k < bmSource.Height; k++)
                {
                    colrOriginal = bmSource.GetPixel(j, k);
                    colrOriginal = ColorToGrey(colrOriginal);
                    bmSource.SetPixel(j, k, colrOriginal);
                }
            }
            // ColorToGrey drops alpha, so transparency is only what MakeTransparent restores here.
            bmSource.MakeTransparent();
            return bmSource;
        }

        /// <summary>
        /// Get greyscale color for input color
        /// </summary>
        /// <param name="color">Color to convert</param>
        /// <returns>Greyscle color of input color</returns>
        private static Color ColorToGrey(Color color)
        {
            // The weights sum to 1, so the result stays within 0 to 255. Pure red (255, 0, 0)
            // gives 255 × .3 = 76.5, truncated to 76.
            int greyValue = (int)(color.R * .3 + color.G * .59 + color.B * .11);
            // Alpha is always 255 here. The source pixel's alpha is discarded.
            return Color.FromArgb(greyValue, greyValue, greyValue);
        }
    }
}
