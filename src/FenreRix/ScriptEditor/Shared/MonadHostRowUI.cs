/*
 * Raw console interface for the script editor's output window: a whole-screen clear request
 * becomes a ClearOutput callback, and console colors are read from and written to the window
 * through ConsoleColorMap. Until OutputWindow is assigned by MonadHost.SetOutput, the getters
 * return a white background and a black foreground, and the setters do nothing.
 */
using System;
using System.Management.Automation.Host;
using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// MonadHostRowUI is the raw host-interface to the output window.
    /// It clears the output and maps the console colors to the output window.
    /// </summary>
    public class MonadHostRowUI : MonadHostRowUIBase
    {
        const ConsoleColor _BackgroundDefaultColor = ConsoleColor.White;
        const ConsoleColor _ForegroundDefaultColor = ConsoleColor.Black;

        private Input_Output_Window _OutputWindow;

        /// <summary>
        /// The default buffer is 70 columns by 40 rows.
        /// </summary>
        public MonadHostRowUI(MonadHostCallback callback) : base(callback, new Size(70, 40))
        {
        }

        public MonadHostRowUI(MonadHostCallback callback, Size bufferSize) : base(callback, bufferSize)
        {
        }

        public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
        {
            // All four coordinates at -1 stand for the whole buffer, and with a blank complete
            // cell as fill this is a clear-screen request; any other call changes nothing.
            if (rectangle.Left == -1 &&
                 rectangle.Right == -1 &&
                 rectangle.Top == -1 &&
                 rectangle.Bottom == -1 &&
                 fill.BufferCellType == BufferCellType.Complete &&
                 fill.Character == ' ')
            {
                _callback(new HostClearOutputParameter());
            }
        }

        #region public members

        public override ConsoleColor BackgroundColor
        {
            get
            {
                if (_OutputWindow != null)
                {
                    // If the window's color is not one of the map's sixteen values, the reverse
                    // lookup yields (ConsoleColor)(-1).
                    return ConsoleColorMap.Map[_OutputWindow.BackgroundColor];
                }
                return _BackgroundDefaultColor;
            }
            set
            {
                if (_OutputWindow != null)
                {
                    // The window stores the Drawing color, e.g. ConsoleColor.Red becomes ARGB
                    // 255,255,0,0.
                    _OutputWindow.BackgroundColor = ConsoleColorMap.Map[value];
                }
            }
        }

        public override ConsoleColor ForegroundColor
        {
            get
            {
                if (_OutputWindow != null)
                {
                    return ConsoleColorMap.Map[_OutputWindow.ForegroundColor];
                }
                return _ForegroundDefaultColor;
            }
            set
            {
                if (_OutputWindow != null)
                {
                    _OutputWindow.ForegroundColor = ConsoleColorMap.Map[value];
                }
            }
        }

        public Input_Output_Window OutputWindow
        {
            set
            {
                _OutputWindow = value;
            }
        }

        #endregion
    }
}
