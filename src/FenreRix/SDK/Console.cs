using System;
using System.Drawing;
using FenreRix.ScriptEditor.Shared;

namespace FenreRix.SDK
{
    /// <summary>
    /// Represents the colors used by the script editor shell.
    /// </summary>
    public class Colors
    {
        /// <summary>
        /// One ConsoleColors wrapper is created per Colors object and returned on every access.
        /// </summary>
        readonly ConsoleColors _consoleColors;

        internal Colors(Input_Output_Window console)
        {
            _consoleColors = new ConsoleColors(console);
        }

        /// <summary>
        /// Gets a set of parameters bound to the script editor shell console.
        /// </summary>
        public ConsoleColors Console
        {
            get { return _consoleColors; }
        }
    }
    /// <summary>
    /// Represents a set of parameters bound to the script editor shell console.
    /// </summary>
    public class ConsoleColors
    {
        /// <summary>
        /// Every property reads and writes the console window directly, so a change takes effect on
        /// the window at once and nothing is cached here.
        /// </summary>
        Input_Output_Window _console;

        internal ConsoleColors(Input_Output_Window console)
        {
            _console = console;
        }

        /// <summary>
        /// Gets or sets the text color of the console window.
        /// </summary>
        public Color ForegroundColor
        {
            // The getters and setters run on whatever thread the caller uses. Unlike the command
            // properties, none of them goes through SDK.Invoke.
            get { return _console.ForegroundColor; }
            set { _console.ForegroundColor = value; }
        }

        /// <summary>
        /// Gets or sets a color of the console window background.
        /// </summary>
        public Color BackgroundColor
        {
            get { return _console.BackgroundColor; }
            set { _console.BackgroundColor = value; }
        }

        /// <summary>
        /// Gets or sets a warning message text color.
        /// </summary>
        public Color WarningForegroundColor
        {
            // The warning, error, debug and verbose pairs each set the colours for their own kind
            // of message only.
            get { return _console.WarningForegroundColor; }
            set { _console.WarningForegroundColor = value; }
        }

        /// <summary>
        /// Gets or sets a warning message background color.
        /// </summary>
        public Color WarningBackgroundColor
        {
            get { return _console.WarningBackgroundColor; }
            set { _console.WarningBackgroundColor = value; }
        }

        /// <summary>
        /// Gets or sets an error message text color.
        /// </summary>
        public Color ErrorForegroundColor
        {
            get { return _console.ErrorForegroundColor; }
            set { _console.ErrorForegroundColor = value; }
        }

        /// <summary>
        /// Gets or sets an error message background color.
        /// </summary>
        public Color ErrorBackgroundColor
        {
            get { return _console.ErrorBackgroundColor; }
            set { _console.ErrorBackgroundColor = value; }
        }

        /// <summary>
        /// Gets or sets a debug message text color.
        /// </summary>
        public Color DebugForegroundColor
        {
            get { return _console.DebugForegroundColor; }
            set { _console.DebugForegroundColor = value; }
        }

        /// <summary>
        /// Gets or sets a debug message background color.
        /// </summary>
        public Color DebugBackgroundColor
        {
            get { return _console.DebugBackgroundColor; }
            set { _console.DebugBackgroundColor = value; }
        }

        /// <summary>
        /// Gets or sets a verbose message text color.
        /// </summary>
        public Color VerboseForegroundColor
        {
            get { return _console.VerboseForegroundColor; }
            set { _console.VerboseForegroundColor = value; }
        }

        /// <summary>
        /// Gets or sets a verbose message background color.
        /// </summary>
        public Color VerboseBackgroundColor
        {
            get { return _console.VerboseBackgroundColor; }
            set { _console.VerboseBackgroundColor = value; }
        }
    }
}
