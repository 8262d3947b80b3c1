/*
 * Holds the state behind the console input and output window: the command being typed, a history
 * of commands already run, the prompt and display options, and the colours for each kind of
 * output. Display options are user-scoped settings stored through the ApplicationSettingsBase
 * indexer. Writing one raises PropertyChanged, which, after Initialize, recomputes the shortened
 * prompt and asks the window for an output resize. History is a list with a cursor, _listIndex.
 * AddNewCommand moves the cursor past the newest entry or just after a re-run entry, and key
 * handling moves it through SetCommand, which loads that entry into CommandText.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using FenreRix.UI.Controls;
using TextRenderer = System.Windows.Forms.TextRenderer;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// ViewModel
    /// Actually by means of Input window can interact only on this class
    /// </summary>
    public class InputOutputViewModel : ApplicationSettingsBase
    {
        /// <summary>
        /// Occurs when help for indentifier requested
        /// </summary>
        public event HelpRequestedHandler HelpRequested = delegate { };

        /// <summary>
        /// Occurs when need for output
        /// </summary>
        public event RequestOutputInformationHandler OutputRequested = delegate { };

        /// <summary>
        /// Occurs when output need resizing
        /// </summary>
        public event EventHandler<TypedEventArgs<int>> ResizeOutput = delegate { };

        /// <summary>
        /// Occurs when command changed in code window by user actions
        /// </summary>
        public event EventHandler ChangeSelectionCommand = delegate { };

        #region Private Fields

        /// <summary>
        /// Also the value PromptText stores when set to null or empty.
        /// </summary>
        private const string DefaultPrompt = "PS > ";

        //Used for performance - to save from constant call
        private readonly IList<string> _allUsedCommands = new List<string>();

        /// <summary>
        /// History cursor from 0 to Count, where Count means past the newest entry, with nothing
        /// recalled.
        /// </summary>
        private int _listIndex;
        /// <summary>
        /// True from AddNewCommand until the next SetCommand; tells Down that the cursor already
        /// points at the entry to show next.
        /// </summary>
        private bool _afterNewCommand;
        private Dictionary<ConsoleColor,Color> _translateColor = new Dictionary<ConsoleColor, Color>();
        /// <summary>
        /// Supplied by Initialize; while it is null, prompt measuring gives a zero size and prompt
        /// shortening gives empty text.
        /// </summary>
        private Func<Graphics> _createPromptGraphics;
        /// <summary>
        /// Gives the column count sent with ResizeOutput when the font or size changes.
        /// </summary>
        private Func<int> _getVisibleColumnsCount;

        #endregion

        /// <summary>
        /// Ctor
        /// </summary>
        public InputOutputViewModel()
        {
            foreach (ConsoleColor consoleColor in Enum.GetValues(typeof(ConsoleColor)))
            {
                // Each ConsoleColor name maps to the System.Drawing colour of the same name, for
                // example DarkBlue to Color.DarkBlue. DarkYellow names no drawing colour, so it
                // maps to Olive, the console's dark yellow.
                _translateColor[consoleColor] = consoleColor == ConsoleColor.DarkYellow ? Color.Olive : Color.FromName(consoleColor.ToString());
            }
        }

        /// <summary>
        /// Init class. Should be called after component initialization
        /// </summary>
        /// <param name="createPromptGraphics"></param>
        /// <param name="getVisibleColumnsCount"></param>
        public void Initialize(Func<Graphics> createPromptGraphics, Func<int> getVisibleColumnsCount)
        {
            _createPromptGraphics = createPromptGraphics;
            _getVisibleColumnsCount = getVisibleColumnsCount;
            // The handler is attached only here, so option changes made before Initialize do not
            // update the prompt.
            PropertyChanged += InputOutputViewModelPropertyChanged;
        }

        #region interface

        #region Public Methods and Operators

        /// <summary>
        /// Save new command into history
        /// </summary>
        public void AddNewCommand(string newInput)
        {
            _afterNewCommand = true;
            // Empty input or a repeat of the newest entry is not stored; in that case the cursor
            // moves past the end only if it sat on the newest entry.
            if (string.IsNullOrEmpty(newInput) || string.Equals(_allUsedCommands.LastOrDefault(),newInput))
            {
                if (_listIndex == _allUsedCommands.Count - 1)
                {
                    _listIndex = _allUsedCommands.Count;
                }
                return;
            }
            _allUsedCommands.Add(newInput);
            // With history a, b and the cursor at 2, adding c stores it at index 2, which matches,
            // so the cursor becomes 3. If a was recalled (cursor 0) and run again, the history
            // becomes a, b, a and the cursor moves to 1, just after the recalled entry; running x
            // instead sets it to 3.
            if (newInput != _allUsedCommands[_listIndex])
            {
                _listIndex = _allUsedCommands.Count;
            }
            else
            {
                _listIndex++;
            }
        }

        /// <summary>
        /// Returns 'true' if previous command exist
        /// </summary>
        public bool IsPreviousCommandExist()
        {
            // False on an empty history or when the cursor is on the oldest entry.
            return _allUsedCommands.Count > 0 && _listIndex != 0;
        }

        /// <summary>
        /// Navigates the command history by keys
        /// </summary>
        public void HandleCommandKeyDown(KeyEventArgs e)
        {
            // SetCommand indexes the list directly, so PageUp needs a non-empty history and Up
            // needs a cursor above 0, which IsPreviousCommandExist reports.
            if (KeyEventArgsHelper.IsKeys(e, Keys.PageUp))
            {
                SetCommand(0);
                return;
            }
            if (KeyEventArgsHelper.IsKeys(e, Keys.Up))
            {
                SetCommand(_listIndex - 1);
                return;
            }
            if (_allUsedCommands.Count > 0)
            {
                // At or past the newest entry, or on PageDown, the newest entry is loaded.
                if (_listIndex >= _allUsedCommands.Count - 1 || KeyEventArgsHelper.IsKeys(e, Keys.PageDown))
                {
                    SetCommand(_allUsedCommands.Count - 1);
                    return;
                }
                if (KeyEventArgsHelper.IsKeys(e, Keys.Down))
                {
                    // Right after a run the cursor already sits on the entry after the re-run one,
                    // so it is used as it is; otherwise Down steps forward by one.
                    SetCommand(_afterNewCommand ? _listIndex : _listIndex + 1);
                }
            }
        }

        /// <summary>
        /// Get help about identifier
        /// </summary>
        internal void RaisePSContextHelpForIdetifiers(string sText, int nSelStart)
        {
            // For "Get-Item -Path x" with nSelStart 10 (the 'P'), the scans stop at the spaces at
            // 8 and 14, so the text between is "-Path", and trimming gives "Path".
            int nStartBound = FindFormNonIdentifierChar(sText, nSelStart, -1);
            int nEndBound = FindFormNonIdentifierChar(sText, nSelStart, 1);

            // If the character at nSelStart is not a letter, digit or '-', both bounds equal
            // nSelStart and no help is requested.
            if (nEndBound > nStartBound)
            {
                string sName = sText.Substring(nStartBound + 1, nEndBound - nStartBound - 1);
                sName = sName.TrimStart('-');
                HelpRequested(this, sName);
            }
        }

        /// <summary>
        /// Runs script
        /// </summary>
        internal void RunScript(string inputText)
        {
            // The input box is cleared and the command is recorded in history before the window is
            // asked to run it.
            CommandText = string.Empty;
            AddNewCommand(inputText);
            OutputRequested(this, inputText);
        }

        /// <summary>
        /// Returns 'true' if command input is incomplete
        /// </summary>
        internal bool IsCommandTextIncomplete()
        {
            try
            {
                // Parses without running: IncompleteParseException means the text stops partway
                // through a construct, such as an unclosed brace, so more input is expected; other
                // parse errors and a successful parse both give false.
                ScriptBlock.Create(CommandText);
            }
            catch (Exception e)
            {
                return e is IncompleteParseException;
            }
            return false;
        }

        /// <summary>
        /// Only console output uses the translated console colour; other kinds get fixed colours,
        /// and an unknown kind throws.
        /// </summary>
        public Color GetForeground(Input_Output_Window.OutputViewType typeView, ConsoleColor cc)
        {
            switch (typeView)
            {
                case Input_Output_Window.OutputViewType.Console:
                    return _translateColor[cc];
                case Input_Output_Window.OutputViewType.Warning:
                    return Color.Yellow;
                case Input_Output_Window.OutputViewType.Error:
                    return Color.Red;
                case Input_Output_Window.OutputViewType.Debug:
                case Input_Output_Window.OutputViewType.Verbose:
                    return Color.Blue;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The background always comes from the console colour, whatever the kind of output.
        /// </summary>
        public Color GetBackground(Input_Output_Window.OutputViewType typeView, ConsoleColor cc)
        {
            return _translateColor[cc];
        }

        /// <summary>
        /// Flag that toll tip already was shown by Hold Mouse Hover action
        /// </summary>
        internal bool TTipShown { get; set; }

        #endregion

        #endregion

        #region options

        //about settings 
        //http://msdn.microsoft.com/ru-ru/library/aa730869(v=vs.80).aspx
        //http://msdn.microsoft.com/ru-RU/library/8eyb2ct1(v=vs.100).aspx

        #region serialized options

        [UserScopedSetting()]
        [DefaultSettingValue("Microsoft Sans Serif, 10.25pt")]
        public Font Font
        {
            get { return (Font) this["Font"]; }
            set
            {
                // Null is ignored, and a value is stored only when it differs, so PropertyChanged,
                // and with it the prompt recompute and ResizeOutput, is not raised for an
                // unchanged font.
                if (value != null && !value.Equals(this["Font"]))
                {
                    this["Font"] = value;
                }
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string ToolTipText
        {
            get { return (string) this["ToolTipText"]; }
            set
            {
                if (!string.Equals(value, (string) this["ToolTipText"]))
                {
                    this["ToolTipText"] = value;
                }
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue(DefaultPrompt)]
        public string PromptText
        {
            get { return (string) this["PromptText"]; }
            set
            {
                if (!string.Equals(value, (string) this["PromptText"]))
                {
                    // A null or empty value is stored as the default prompt.
                    this["PromptText"] = string.IsNullOrEmpty(value) ? DefaultPrompt : value;
                }
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string ViewPromptText
        {
            get { return (string) this["ViewPromptText"]; }
            // Written only by the PropertyChanged handler, with the result of CutLongPath.
            private set
            {
                if (!string.Equals(value, (string) this["ViewPromptText"]))
                {
                    this["ViewPromptText"] = value;
                }
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("0,0")]
        public Size Size
        {
            get { return (Size) this["Size"]; }
            set
            {
                // The width also limits the prompt: CutLongPath fits it into a third of
                // Size.Width.
                if (value !=(Size) this["Size"])
                {
                    this["Size"] = value;
                }
            }
        }
        [UserScopedSetting()]
        [DefaultSettingValue("0,0")]
        public Size PromptSize
        {
            // Measured anew on every read from ViewPromptText in the current Font; the setter
            // discards any value given.
            get
            {
                return MeasureString(ViewPromptText, Font, _createPromptGraphics);
            }
            set
            {
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string CommandText
        {
            get { return (string) this["CommandText"]; }
            set
            {
                if (!string.Equals(value, (string) this["CommandText"]))
                {
                    this["CommandText"] = value;
                }
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("true")]
        public bool InputEnabled
        {
            get { return (bool) this["InputEnabled"]; }
            set
            {
                if ((bool) this["InputEnabled"] != value)
                {
                    this["InputEnabled"] = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Shortens the prompt with PathCompactPath to fit a third of Size.Width in pixels, for
        /// example 300 pixels at a width of 900. It returns empty text for an empty prompt or
        /// before Initialize has supplied the graphics factory.
        /// </summary>
        private string CutLongPath(string strPath, Func<Graphics> createGraphics)
        {
            if (string.IsNullOrEmpty(strPath)||createGraphics==null)
            {
                return string.Empty;
            }
            // shlwapi and gdi32 are not there under Mono: the prompt is shown whole.
            if (Type.GetType("Mono.Runtime") != null) return strPath;
            string compactedPath;
            using (Graphics gfx = createGraphics())
            {
                StringBuilder sbPath = new StringBuilder(strPath);
                IntPtr hdc = gfx.GetHdc();
                // ToHfont creates a GDI font handle; selecting it into the DC makes
                // PathCompactPath measure in this Font, and the font it replaces is kept so it can
                // be put back.
                IntPtr hfnt = Font.ToHfont();
                IntPtr hOldFont = SelectObject(hdc, hfnt);
                // Rewrites sbPath in place so the text fits the given pixel width.
                PathCompactPath(hdc, sbPath, Size.Width / 3);
                // The DC's own font goes back in, so the HFONT from ToHfont is no longer selected
                // and can be deleted here, and the DC released before the Graphics is disposed.
                SelectObject(hdc, hOldFont);
                DeleteObject(hfnt);
                gfx.ReleaseHdc(hdc);
                compactedPath = sbPath.ToString();
            }
            return compactedPath;
        }

        #endregion

        #region private

        /// <summary>
        /// calculates the size in pixels of a string of text
        /// using the supplied Font
        /// </summary>
        /// <param name="strText">text to be measured</param>
        /// <param name="font">Font to be used to measure the text</param>
        /// <param name="createGraphics"></param>
        /// <returns>Size object that represents the size of the
        /// formatted string in pixels</returns>
        private Size MeasureString(string strText, Font font, Func<Graphics> createGraphics)
        {
            // No text, or no graphics factory yet, gives a zero size.
            if (string.IsNullOrEmpty(strText) || createGraphics == null)
            {
                return new Size(0, 0);
            }
            using (Graphics gfx = createGraphics())
            {
                // The unbounded proposed size lets the text take its full natural extent.
                return TextRenderer.MeasureText(gfx,strText, font,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            }
        }

        private void InputOutputViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Prompt text, font and size all feed CutLongPath, so each recomputes ViewPromptText;
            // font and size also change how many columns fit, so the window gets the new count.
            // Setting ViewPromptText raises PropertyChanged again, but that name matches no case,
            // so the handler does not recurse.
            switch (e.PropertyName)
            {
                case "PromptText":
                    ViewPromptText = CutLongPath(PromptText, _createPromptGraphics);
                    break;
                case "Font":
                    ViewPromptText = CutLongPath(PromptText, _createPromptGraphics);
                    ResizeOutput(this, new TypedEventArgs<int>(_getVisibleColumnsCount()));
                    break;
                case "Size":
                    ViewPromptText = CutLongPath(PromptText, _createPromptGraphics);
                    ResizeOutput(this, new TypedEventArgs<int>(_getVisibleColumnsCount()));
                    break;
            }
        }

        /// <summary>
        /// set input command from history
        /// </summary>
        private void SetCommand(int index)
        {
            _listIndex = index;
            // Clearing the flag makes the next Down step on from this entry rather than reuse it.
            _afterNewCommand = false;
            CommandText = _allUsedCommands[index];
            ChangeSelectionCommand(this, EventArgs.Empty);
        }

        private bool IsIdentifier(char ch)
        {
            return ch == '-' || char.IsLetterOrDigit(ch);
        }

        /// <summary>
        /// find form non identifier char
        /// </summary>
        private int FindFormNonIdentifierChar(string strText, int nStart, int nDelta)
        {
            // Walks from nStart in steps of nDelta while characters are letters, digits or '-',
            // and returns the first index that is not, or -1 or Length when it runs off either
            // end.
            int n = strText.Length;
            int nRes;
            for (nRes = nStart; nRes >= 0 && nRes < n && IsIdentifier(strText[nRes]); nRes += nDelta) 
                ;
            return nRes;
        }
        #endregion

        #region User32 Lib
        /// <summary>
        /// The StringBuilder is marshalled in and out, so the shortened text written by
        /// PathCompactPath comes back in it.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
        private static extern bool PathCompactPath(IntPtr hDC,
            [In, Out] StringBuilder pszPath, int dx);
        [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SelectObject(IntPtr hDC, IntPtr obj);
        [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
        private static extern bool DeleteObject(IntPtr obj);
        #endregion
    }
}
