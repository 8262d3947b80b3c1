/*
 * A console-style pane: a read-only rich text output area sits above a one-line prompt box and a
 * command editor, and the output area scrolls through an external scrollbar. Most state lives in
 * an InputOutputViewModel, which is bound to font, size, prompt text and command text; model
 * changes come back through Model_PropertyChanged, which rereads the bindings. Keys in either pane
 * are routed between them. Typing in the output goes to the end of the command, Enter echoes the
 * prompt and command to the output and passes the command to the model, and
 * Up/Down/PageUp/PageDown at an edge either move focus or go to Model.HandleCommandKeyDown. Output
 * is colored by the AppendText overloads and written through InputOutputOptimizer, and cut, copy,
 * paste and complete-word are exposed through IContainsCommands, acting on whichever pane has
 * focus.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using FenreRix.Interfaces;
using FenreRix.ScriptEditor.Commands;
using System.Management.Automation.Runspaces;
using FenreRix.UI.Controls;
using FenreRix.UI.Controls.Base;
using ActiproSoftware.SyntaxEditor;

using FontChangedProcessor = System.Action<System.Drawing.Font,System.Drawing.Font>;

namespace FenreRix.ScriptEditor.Shared
{
    public partial class Input_Output_Window : UserControl, IContainsCommands, ISupportActived
    {
        /// <summary>
        /// Created before InitializeComponent so that the bindings and the Font override have a
        /// target as soon as the controls exist.
        /// </summary>
        internal InputOutputViewModel Model { get; private set; }

        InputOutputOptimizer outputOptimizer;

        /// <summary>
        /// The lambdas given to Model.Initialize read edbPrompt and richTextBox1 when they are
        /// called, not here, which is why they can be passed before InitializeComponent creates
        /// those controls.
        /// </summary>
        public Input_Output_Window()
        {
            Model = new InputOutputViewModel();
            Model.Initialize(() => edbPrompt.CreateGraphics(), () => richTextBox1.VisibleColumnsCount);
            ForegroundColor = Color.Black;
            BackgroundColor = Color.White;
            WarningForegroundColor = Color.Black;
            WarningBackgroundColor = SystemColors.Window;
            ErrorForegroundColor = Color.Red;
            ErrorBackgroundColor = SystemColors.Window;
            DebugForegroundColor = Color.Blue;
            DebugBackgroundColor = SystemColors.Window;
            VerboseForegroundColor = Color.Blue;
            VerboseBackgroundColor = SystemColors.Window;
            InitializeComponent();

            // Replaces the designer's fixed width with the system's scrollbar width.
            vScrollBar1.Width = SystemInformation.VerticalScrollBarWidth;

            edbCommand.IsMarkable = true;
            // The bindings are set up first, and then UpdateModelData pushes the control's current
            // size and font into the model.
            BindingControlsWithModel();
            Model.ChangeSelectionCommand += Model_ChangeSelectionCommand;
            UpdateModelData();

            // Subscribed only after the initial push, so those first assignments never reach
            // Model_PropertyChanged.
            Model.PropertyChanged += Model_PropertyChanged;
            // Forwards command-editor selection changes to this control's own SelectionChanged
            // event, so listeners see both panes as one source.
            edbCommand.SelectionChanged += (s, e) => SelectionChanged(s, e);
            richTextBox1.SelectionChanged += richTextBox1_SelectionChanged;

            outputOptimizer = new InputOutputOptimizer(richTextBox1);
        }

        /// <summary>
        /// The last selected-text length seen in the output. Example: caret moves with nothing
        /// selected, 0 to 0, so nothing is raised; selecting 5 characters changes 0 to 5 and raises
        /// once.
        /// </summary>
        int prevRichTextBoxSelectedTextLength;

        void richTextBox1_SelectionChanged(object s, EventArgs e)
        {
            if (richTextBox1.SelectedText.Length != prevRichTextBoxSelectedTextLength)
            {
                prevRichTextBoxSelectedTextLength = richTextBox1.SelectedText.Length;
                SelectionChanged(s, e);
            }
        }

        /// <summary>
        /// richTextBox1 has no Font binding, so a Font change is copied onto it here; the loop then
        /// refreshes every bound property of the three bound controls.
        /// </summary>
        void Model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Font")
            {
                richTextBox1.Font = Model.Font;
            }
            // Mono's binding does not listen to PropertyChanged: the bound controls read the
            // model's values again, each one that does not hold its value already.
            foreach (Control control in new Control[] { this, edbPrompt, edbCommand })
            {
                foreach (Binding binding in control.DataBindings)
                {
                    // Reads the model property named by the binding; for edbPrompt's Text binding
                    // this is ViewPromptText. Only values that differ from the control's current
                    // value are reread.
                    object value = TypeDescriptor.GetProperties(Model)[binding.BindingMemberInfo.BindingField].GetValue(Model);
                    if (!Equals(TypeDescriptor.GetProperties(control)[binding.PropertyName].GetValue(control), value))
                    {
                        binding.ReadValue();
                    }
                }
            }
        }

        #region BindingControlsWithModel
        /// <summary>
        /// Every binding formats values and writes back on each property change, so typing in
        /// edbCommand updates Model.CommandText at once. The prompt box shows ViewPromptText, while
        /// the full PromptText is shown by the tooltip when the two differ.
        /// </summary>
        void BindingControlsWithModel()
        {
            this.DataBindings.Add("Font", Model, "Font", true, DataSourceUpdateMode.OnPropertyChanged);
            this.DataBindings.Add("Size", Model, "Size", true, DataSourceUpdateMode.OnPropertyChanged);
            edbPrompt.DataBindings.Add("Font", Model, "Font", true, DataSourceUpdateMode.OnPropertyChanged);
            edbCommand.DataBindings.Add("Font", Model, "Font", true, DataSourceUpdateMode.OnPropertyChanged);
            edbPrompt.DataBindings.Add("Text", Model, "ViewPromptText", true, DataSourceUpdateMode.OnPropertyChanged);
            edbPrompt.DataBindings.Add("Size", Model, "PromptSize", true, DataSourceUpdateMode.OnPropertyChanged);
            edbCommand.DataBindings.Add("Text", Model, "CommandText", true, DataSourceUpdateMode.OnPropertyChanged);
        }
        #endregion

        /// <summary>
        /// The model asks for this; the caret goes to the end of the command document.
        /// </summary>
        void Model_ChangeSelectionCommand(object sender, EventArgs e)
        {
            edbCommand.SelectedView.Selection.MoveToDocumentEnd();
        }

        #region UpdateModelData
        void UpdateModelData()
        {
            Model.Size = this.Size;
            Model.Font = this.Font;
        }
        #endregion

        /// <summary>
        /// Default colors are set in the constructor; AppendText and CleanOutputWindow read these
        /// properties.
        /// </summary>
        public Color ForegroundColor
        {
            get;
            set;
        }
        public Color BackgroundColor
        {
            get;
            set;
        }
        public Color WarningForegroundColor
        {
            get;
            set;
        }
        public Color WarningBackgroundColor
        {
            get;
            set;
        }
        public Color ErrorForegroundColor
        {
            get;
            set;
        }
        public Color ErrorBackgroundColor
        {
            get;
            set;
        }
        public Color DebugForegroundColor
        {
            get;
            set;
        }
        public Color DebugBackgroundColor
        {
            get;
            set;
        }
        public Color VerboseForegroundColor
        {
            get;
            set;
        }
        public Color VerboseBackgroundColor
        {
            get;
            set;
        }

        /// <summary>
        /// The getter and setter both go to the model, so the control's font and the model's font
        /// cannot diverge; a set reaches the panes through the bindings and Model_PropertyChanged.
        /// </summary>
        public override Font Font
        {
            get
            {
                return Model.Font;
            }
            set
            {
                Model.Font = value;
            }
        }

        /// <summary>
        /// SuppressOnMouseHoverTooltips is set again after edbCommand.Initialize(false) so that it
        /// holds once initialization has run.
        /// </summary>
        public void Initialize()
        {
            edbCommand.Initialize(false);
            edbCommand.SuppressOnMouseHoverTooltips = true;
        }
        /// <summary>
        /// The assignment runs through InvokeFunctionHelper with this control as its target; the
        /// prompt box's text and size follow from the bindings.
        /// </summary>
        public void Init(string strPrompt)
        {
            InvokeFunctionHelper.InvokeFunction(this, () => Model.PromptText = strPrompt);
        }
        public bool IsCommandFocused()
        {
            return edbCommand.Focused;
        }

        /// <summary>
        /// Clearing TTipShown lets the next hover over the prompt show the tooltip again.
        /// </summary>
        private void tableLayoutPanel4_MouseLeave(object sender, EventArgs e)
        {
            ttipPrompt.Hide(this.edbPrompt);
            Model.TTipShown = false;
        }

        /// <summary>
        /// Wired to the table panel, so e holds panel coordinates, the same space as
        /// edbPrompt.Bounds. The tooltip appears only when the prompt box shows something other
        /// than the full prompt, and TTipShown stops it from being shown again on every move. Its x
        /// offset is Math.Min(10, width / 2): width 37 gives 10, width 12 gives 6.
        /// </summary>
        private void Input_Output_Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (edbPrompt.Bounds.Contains(e.X, e.Y))
            {
                if (!Model.TTipShown && Model.PromptText != this.edbPrompt.Text)
                {
                    Model.TTipShown = true;
                    ttipPrompt.Show(Model.PromptText, edbPrompt, Math.Min(10, this.edbPrompt.Width / 2), this.edbPrompt.Height);
                }
            }
            else
            {
                tableLayoutPanel4_MouseLeave(sender, e);
            }
        }

        /// <summary>
        /// The output is read-only, so each typed character is appended to the end of the command
        /// instead, and focus moves there.
        /// </summary>
        private void edbOutput_KeyPress(object sender, KeyPressEventArgs e)
        {
            edbCommand.Focus();
            edbCommand.SelectedView.Selection.MoveToDocumentEnd();
            edbCommand.SelectedView.ReplaceSelectedText(DocumentModificationType.InsertText,e.KeyChar.ToString());
        }

        /// <summary>
        /// Checks run in this order: paste, Ctrl+End/PageDown, plain Down/PageDown on the last
        /// line, Enter, and then any other Ctrl combination. Keys.Next is PageDown.
        /// </summary>
        private void edbOutput_KeyDown(object sender, KeyEventArgs e)
        {
            if (Model.InputEnabled)
            {
                // The paste is redirected to the end of the command, and SuppressKeyPress keeps
                // KeyPress from also inserting a character.
                if ((e.Control && e.KeyCode == Keys.V) || // Ctrl+V
                    (e.Shift && e.KeyCode == Keys.Insert)) // Shift + Ins
                {
                    edbCommand.Focus();
                    edbCommand.SelectedView.Selection.MoveToDocumentEnd();
                    edbCommand.SelectedView.PasteFromClipboard();
                    e.SuppressKeyPress = true;
                    e.Handled = false;
                    return;
                }
            }
            if (e.Control && !e.Shift)
            {
                if (e.KeyCode == Keys.End || e.KeyCode == Keys.Next)
                {
                    richTextBox1.MoveCursorToEnd();
                    edbCommand.SelectedView.Selection.MoveToDocumentEnd();
                    edbCommand.Focus();
                    return;
                }
            }
            if (e.Modifiers == 0)
            {
                if (e.KeyCode == Keys.Next || e.KeyCode == Keys.Down)
                {
                    // Reached on the last line. Example: LinesCount 10 and CurrentLine 9 give 10
                    // >= 10, so focus drops into the command editor.
                    if (richTextBox1.CurrentLine + 1 >= richTextBox1.LinesCount)
                    {
                        richTextBox1.MoveCursorToEnd();
                        edbCommand.SelectedView.Selection.MoveToDocumentEnd();
                        edbCommand.Focus();
                        return;
                    }
                }
            }
            // Enter runs the command even while the output pane has focus.
            if (e.KeyCode == Keys.Enter && e.Modifiers == 0)
            {
                e.SuppressKeyPress = true;
                RunScript();
                return;
            }
            else if (e.Control)
            {
                // Suppressing KeyPress for the remaining Ctrl combinations stops
                // edbOutput_KeyPress from appending a control character to the command.
                e.SuppressKeyPress = true;
                e.Handled = false;
            }
        }

        private void edbCommand_KeyDown(object sender, KeyEventArgs e)
        {
            // While the member list is open, the editor handles every key except Enter on a
            // virtual selection.
            if (edbCommand.IntelliPrompt.MemberList.Visible)
            {
                if (!edbCommand.IntelliPrompt.MemberList.IsSelectionVirtual || e.KeyCode != Keys.Enter)
                {
                    return;
                }
            }

            // Ctrl+Home or Ctrl+PageUp moves to the start of the output and gives it focus.
            if (e.IsKeys(Keys.Control, Keys.Home) ||
                e.IsKeys(Keys.Control, Keys.PageUp))
            {
                richTextBox1.MoveCursorToStart();
                edbCommand.SelectedView.Selection.MoveToDocumentStart();
                richTextBox1.Focus();
                return;
            }

            if (e.IsKeys(Keys.Enter))
            {
                // When the model reports the command as incomplete, the key is not suppressed and
                // is left to the editor after the caret moves to the end.
                if (Model.IsCommandTextIncomplete())
                {
                    this.edbCommand.SelectedView.Selection.MoveToDocumentEnd();
                    return;
                }
                e.SuppressKeyPress = true;
                RunScript();
                return;
            }
            else if(edbCommand.IntelliPrompt.ParameterInfo.Visible && !(e.IsKeys(Keys.PageUp) || e.IsKeys(Keys.PageDown)))
                {
                return;
            }

            if (e.IsKeys(Keys.Escape))
            {
                e.SuppressKeyPress = true;
                // Through the Text binding this also empties Model.CommandText.
                edbCommand.Text = string.Empty;
                return;
            }
            else if (e.IsKeys(Keys.PageUp) || (e.IsKeys(Keys.Up) && edbCommand.SelectedView.CurrentDisplayLine.Index ==0))
            {
                if (!Model.IsPreviousCommandExist())
                {
                    edbCommand.SelectedView.Selection.MoveToDocumentStart();
                    richTextBox1.MoveCursorToEnd();
                    richTextBox1.Focus();
                    return;
                }

                Model.HandleCommandKeyDown(e);
                return;
            }
            else if (e.IsKeys(Keys.PageDown) || (e.IsKeys(Keys.Down) && IsLastSelectionViewDisplayLine()))
            {
                Model.HandleCommandKeyDown(e);
            }
        }

        public void ReparseText()
        {
            edbCommand.ReparseText(true, false);
        }

        /// <summary>
        /// Example: with 3 display lines, index 2 gives 3 &gt;= 3, so this returns true.
        /// </summary>
        bool IsLastSelectionViewDisplayLine()
        {
            return edbCommand.SelectedView.CurrentDisplayLine.Index + 1 >= edbCommand.SelectedView.DisplayLines.Count;
        }

        public void CleanOutputWindow()
        {
            // The clear goes through the optimizer so that the optimizer's view of the output
            // stays in step with the box.
            outputOptimizer.Clear();
            richTextBox1.BackColor = BackgroundColor;
        }

        /// <summary>
        /// Runs only while input is enabled. In the output pane the model gets the whole text and
        /// the caret position to find the identifier.
        /// </summary>
        public void RaisePSContextHelp()
        {
            if (Model.InputEnabled)
            {
                if (edbCommand.Focused)
                {
                    edbCommand.RaisePSContextHelp();
                }
                else if (richTextBox1.Focused)
                {
                    Model.RaisePSContextHelpForIdetifiers(richTextBox1.Text, richTextBox1.SelectionStart);
                }
            }
        }

        /// <summary>
        /// True when either pane holds focus, so the pair acts as one focus target.
        /// </summary>
        public override bool Focused
        {
            get
            {
                return edbCommand.Focused || richTextBox1.Focused;
            }
        }

        private void edbCommand_TextChanged(object sender, EventArgs e)
        {
            ResizeCommandLineHeight();
        }

        /// <summary>
        /// The height is display lines times line height plus 2; for example, 3 lines of 14 pixels
        /// give 44. Empty text still counts as one line, and the height is set only when it
        /// changes. Word wrapping adds display lines as the command grows.
        /// </summary>
        void ResizeCommandLineHeight()
        {
            int lineCount = Math.Max(1,edbCommand.SelectedView.DisplayLines.Count);
            int newHeight = lineCount * edbCommand.SelectedView.DisplayLineHeight + 2;
            if (newHeight != edbCommand.Height)
                edbCommand.Height = newHeight;
        }

        /// <summary>
        /// Console and any unlisted value fall to the default case and keep the system
        /// WindowText/Window colors.
        /// </summary>
        public void AppendText(string text,OutputViewType typeView)
        {
            Color colorText = System.Drawing.SystemColors.WindowText;
            Color backColorText = System.Drawing.SystemColors.Window;
            switch (typeView)
            {
                case OutputViewType.Simple:
                    colorText = this.ForegroundColor;
                    backColorText = this.BackgroundColor;
                    break;
                case OutputViewType.Warning:
                    colorText = this.WarningForegroundColor;
                    backColorText = this.WarningBackgroundColor;
                    break;
                case OutputViewType.Error:
                    colorText = this.ErrorForegroundColor;
                    backColorText = this.ErrorBackgroundColor;
                    break;
                case OutputViewType.Debug:
                    colorText = this.DebugForegroundColor;
                    backColorText = this.DebugBackgroundColor;
                    break;
                case OutputViewType.Verbose:
                    colorText = this.VerboseForegroundColor;
                    backColorText = this.VerboseBackgroundColor;
                    break;
                default:
                    break;
            }
            AppendText(text, colorText, backColorText);
        }

        public void AppendText(string text, ConsoleColor colorText, ConsoleColor backColorText)
        {
            // A ConsoleColor value of -1 means the control's default color; any other value is
            // translated through ConsoleColorMap.Map.
            AppendText(text, colorText == (ConsoleColor)(-1) ? ForegroundColor : ConsoleColorMap.Map[colorText], backColorText == (ConsoleColor)(-1) ? BackgroundColor : ConsoleColorMap.Map[backColorText]);
        }

        public void AppendText(string text, Color colorText, Color backColorText)
        {
            // Every AppendText overload ends here, so all output passes through the optimizer.
            outputOptimizer.AppendText(text, colorText, backColorText);
        }

        public void SetFocusToInput()
        {
            if (edbCommand.Visible)
            {
                edbCommand.Focus();
            }
        }

        /// <summary>
        /// Does nothing while input is disabled. The command is captured before the echo, and then
        /// the prompt, the command and a newline are appended as Simple output before the captured
        /// text goes to the model.
        /// </summary>
        void RunScript()
        {
            if(Model.InputEnabled)
            {
                string commandText = Model.CommandText;
                AppendText(Model.PromptText + Model.CommandText + Environment.NewLine, OutputViewType.Simple);
                Model.RunScript(commandText);
            }
        }

        public void ShowISense()
        {
            this.edbCommand.ShowISense();
        }

        #region ICommandContainer Members

        /// <summary>
        /// Starts with an empty handler, so raising it never meets null.
        /// </summary>
        public event EventHandler SelectionChanged = delegate { };

        /// <summary>
        /// Acts only on the pane that contains focus.
        /// </summary>
        public void SelectAll()
        {
            if (edbCommand.ContainsFocus)
            {
                edbCommand.SelectedView.Selection.SelectAll();
            }
            if (richTextBox1.ContainsFocus)
            {
                richTextBox1.SelectAll();
            }
        }

        public void Undo()
        {
            edbCommand.Undo();
        }

        public void Redo()
        {
            edbCommand.Redo();
        }

        public void Paste()
        {
            PasteData();
        }

        public void Copy()
        {
            CopyData();
        }

        public void Cut()
        {
            CutData();
        }

        /// <summary>
        /// Copies only a non-empty selection, from whichever pane contains focus.
        /// </summary>
        void CopyData()
        {
            if (edbCommand.ContainsFocus)
            {
                if (edbCommand.SelectedView.SelectedText.Length > 0)
                {
                    edbCommand.CopySelectionToClipboard();
                }
            }
            if (richTextBox1.ContainsFocus)
            {
                if (richTextBox1.SelectedText.Length > 0)
                {
                    richTextBox1.Copy();
                }
            }
        }

        /// <summary>
        /// Always pastes into the command editor, whatever pane has focus.
        /// </summary>
        void PasteData()
        {
            edbCommand.PasteFromClipboard();
        }

        /// <summary>
        /// The output is read-only, so a cut there only copies.
        /// </summary>
        void CutData()
        {
            if (edbCommand.ContainsFocus)
            {
                edbCommand.CutSelectionToClipboard();
            }
            if (richTextBox1.ContainsFocus)
            {
                CopyData();
            }
        }

        /// <summary>
        /// True only for a non-empty selection in the pane that contains focus.
        /// </summary>
        public bool TextSelected
        {
            get
            {
                return (edbCommand.ContainsFocus && edbCommand.SelectedView.SelectedText.Length > 0) || (richTextBox1.ContainsFocus && richTextBox1.SelectedText.Length > 0);
            }
        }

        /// <summary>
        /// Cut, Paste and complete-word need the command editor to have focus; Copy needs selected
        /// text in either pane; every other command returns false.
        /// </summary>
        bool IContainsCommands.CanExecute(string FullName)
        {
            if (FullName == "EditCommand.Cut")
            {
                return edbCommand.ContainsFocus;
            }
            if (FullName == "EditCommand.Copy")
            {
                return TextSelected;
            }
            if (FullName == "EditCommand.Paste")
            {
                return edbCommand.ContainsFocus;
            }
            if (FullName == CommandDescription.GetFullName(typeof(CompleteWordDescriptionBase)))
            {
                return edbCommand.ContainsFocus;
            }
            return false;
        }

        /// <summary>
        /// Returns true for the four handled names and false otherwise; CanExecute is not checked
        /// again here.
        /// </summary>
        bool IContainsCommands.Execute(string FullName, params object[] args)
        {
            if (FullName == "EditCommand.Cut")
            {
                this.Cut();
                return true;
            }
            if (FullName == "EditCommand.Copy")
            {
                this.Copy();
                return true;
            }
            if (FullName == "EditCommand.Paste")
            {
                this.Paste();
                return true;
            }
            if (FullName == CommandDescription.GetFullName(typeof(CompleteWordDescriptionBase)))
            {
                this.ShowISense();
                return true;
            }
            return false;
        }

        bool IContainsCommands.IsChecked(string CommandFullName)
        {
            return false;
        }
        #endregion

        /// <summary>
        /// Console has no case in AppendText's switch, so it is drawn in the system colors.
        /// </summary>
        public enum OutputViewType
        {
            Simple,
            Error,
            Warning,
            Debug,
            Verbose,
            Console
        }

        #region ISupportActived Members

        bool ISupportActived.IsActivated
        {
            // Active whenever focus is anywhere inside this control.
            get { return this.ContainsFocus; }
        }

        #endregion
    }
}
