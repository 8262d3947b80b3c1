namespace FenreRix.ScriptEditor.Shared
{
    partial class Input_Output_Window
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            ActiproSoftware.SyntaxEditor.Document document1 = new ActiproSoftware.SyntaxEditor.Document();
            ActiproSoftware.SyntaxEditor.VisualStudio2005SyntaxEditorRenderer visualStudio2005SyntaxEditorRenderer1 = new ActiproSoftware.SyntaxEditor.VisualStudio2005SyntaxEditorRenderer();
            this.ttipPrompt = new System.Windows.Forms.ToolTip(this.components);
            this.edbPrompt = new System.Windows.Forms.TextBox();
            this.vScrollBar1 = new System.Windows.Forms.VScrollBar();
            this.tableLayoutPanel4 = new System.Windows.Forms.TableLayoutPanel();
            this.edbCommand = new PSSyntaxEditorControl(true);
            this.ctxmenuConsole = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.richTextBox1 = new RichTextBoxEx();
            this.tableLayoutPanel4.SuspendLayout();
            this.SuspendLayout();
            // 
            // edbPrompt
            // 
            this.edbPrompt.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.edbPrompt.BackColor = System.Drawing.SystemColors.Window;
            this.edbPrompt.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.edbPrompt.Enabled = false;
            this.edbPrompt.Location = new System.Drawing.Point(0, 259);
            this.edbPrompt.Margin = new System.Windows.Forms.Padding(0, 1, 0, 0);
            this.edbPrompt.Name = "edbPrompt";
            this.edbPrompt.ReadOnly = true;
            this.edbPrompt.Size = new System.Drawing.Size(37, 13);
            this.edbPrompt.TabIndex = 0;
            this.edbPrompt.TabStop = false;
            this.edbPrompt.Text = "!!prompt";
            // 
            // vScrollBar1
            // 
            this.vScrollBar1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.vScrollBar1.LargeChange = 2;
            this.vScrollBar1.Location = new System.Drawing.Point(464, 0);
            this.vScrollBar1.Maximum = 1;
            this.vScrollBar1.Name = "vScrollBar1";
            this.tableLayoutPanel4.SetRowSpan(this.vScrollBar1, 2);
            this.vScrollBar1.Size = new System.Drawing.Size(15, 272);
            this.vScrollBar1.TabIndex = 3;
            // 
            // tableLayoutPanel4
            // 
            this.tableLayoutPanel4.BackColor = System.Drawing.SystemColors.Window;
            this.tableLayoutPanel4.ColumnCount = 3;
            this.tableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel4.Controls.Add(this.edbPrompt, 0, 1);
            this.tableLayoutPanel4.Controls.Add(this.vScrollBar1, 2, 0);
            this.tableLayoutPanel4.Controls.Add(this.edbCommand, 1, 1);
            this.tableLayoutPanel4.Controls.Add(this.richTextBox1, 0, 0);
            this.tableLayoutPanel4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel4.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel4.Name = "tableLayoutPanel4";
            this.tableLayoutPanel4.RowCount = 2;
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel4.Size = new System.Drawing.Size(479, 272);
            this.tableLayoutPanel4.TabIndex = 5;
            this.tableLayoutPanel4.MouseLeave += new System.EventHandler(this.tableLayoutPanel4_MouseLeave);
            this.tableLayoutPanel4.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Input_Output_Window_MouseMove);
            // 
            // edbCommand
            // 
            this.edbCommand.AllowDrop = true;
            this.edbCommand.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.edbCommand.AutoCheckSyntax = false;
            this.edbCommand.BracketHighlightingVisible = true;
            this.edbCommand.Caret.InsertWidth = ((byte)(1));
            this.edbCommand.Caret.OverwriteWidth = ((byte)(1));
            this.edbCommand.Document = document1;
            this.edbCommand.FileWatcher = null;
            this.edbCommand.HorizontalSplit = false;
            this.edbCommand.IndicatorMarginBreakPointsOnClick = false;
            this.edbCommand.IndicatorMarginVisible = false;
            this.edbCommand.IndicatorMarginWidth = 0;
            this.edbCommand.IsDirtyParsing = true;
            this.edbCommand.LineNumbering = false;
            this.edbCommand.Location = new System.Drawing.Point(37, 258);
            this.edbCommand.Margin = new System.Windows.Forms.Padding(0);
            this.edbCommand.MinimumDisplayLineHeight = 1;
            this.edbCommand.Name = "edbCommand";
            this.edbCommand.ReadOnly = false;
            visualStudio2005SyntaxEditorRenderer1.Border = new ActiproSoftware.Drawing.SimpleBorder(ActiproSoftware.Drawing.SimpleBorderStyle.Solid, System.Drawing.SystemColors.Window);
            visualStudio2005SyntaxEditorRenderer1.ResetAllPropertiesOnSystemColorChange = false;
            this.edbCommand.Renderer = visualStudio2005SyntaxEditorRenderer1;
            this.edbCommand.Script = null;
            this.edbCommand.ScrollBarType = ((ActiproSoftware.SyntaxEditor.ScrollBarType)(6));
            this.edbCommand.SelectionMarginWidth = 0;
            this.edbCommand.Size = new System.Drawing.Size(427, 14);
            this.edbCommand.SuppressOnMouseHoverTooltips = true;
            this.edbCommand.TabCompleteMode = true;
            this.edbCommand.TabIndex = 4;
            this.edbCommand.Title = "";
            this.edbCommand.VerticalSplit = false;
            this.edbCommand.WordWrap = ActiproSoftware.SyntaxEditor.WordWrapType.Word;
            this.edbCommand.WordWrapping = true;
            this.edbCommand.TextChanged += new System.EventHandler(this.edbCommand_TextChanged);
            this.edbCommand.KeyDown += new System.Windows.Forms.KeyEventHandler(this.edbCommand_KeyDown);
            // 
            // ctxmenuConsole
            // 
            this.ctxmenuConsole.Name = "ctxmenuConsole";
            this.ctxmenuConsole.Size = new System.Drawing.Size(61, 4);
            // 
            // richTextBox1
            // 
            this.richTextBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.richTextBox1.BackColor = System.Drawing.SystemColors.Window;
            this.richTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tableLayoutPanel4.SetColumnSpan(this.richTextBox1, 2);
            this.richTextBox1.ContextMenuStrip = this.ctxmenuConsole;
            this.richTextBox1.DetectUrls = false;
            this.richTextBox1.ExternalVScrollbar = this.vScrollBar1;
            this.richTextBox1.FirstVisibleLine = 0;
            this.richTextBox1.HideSelection = false;
            this.richTextBox1.Location = new System.Drawing.Point(0, 0);
            this.richTextBox1.Margin = new System.Windows.Forms.Padding(0);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.richTextBox1.Size = new System.Drawing.Size(464, 258);
            this.richTextBox1.TabIndex = 5;
            this.richTextBox1.Text = "";
            this.richTextBox1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.edbOutput_KeyDown);
            this.richTextBox1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.edbOutput_KeyPress);
            // 
            // Input_Output_Window
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel4);
            this.Name = "Input_Output_Window";
            this.Size = new System.Drawing.Size(479, 272);
            this.tableLayoutPanel4.ResumeLayout(false);
            this.tableLayoutPanel4.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.ToolTip ttipPrompt;
        private System.Windows.Forms.TextBox edbPrompt;
        private System.Windows.Forms.VScrollBar vScrollBar1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel4;
        private PSSyntaxEditorControl edbCommand;
        private RichTextBoxEx richTextBox1;
        private System.Windows.Forms.ContextMenuStrip ctxmenuConsole;
    }
}
