// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// the dialog strings callers may replace, the renderer and border the designer code sets,
// printing through WinForms' PrintDocument, and the go-to-line dialog.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using ActiproSoftware.Drawing;
using ActiproSoftware.Products.SyntaxEditor;

namespace ActiproSoftware.Products.SyntaxEditor
{
    /// <summary>The texts of the built-in dialogs; SetCustomString replaces one for dialogs made afterwards.</summary>
    public class Resources
    {
        private readonly Dictionary<string, string> _custom = new Dictionary<string, string>();

        public void SetCustomString(string key, string value)
        {
            _custom[key] = value;
        }

        public string GetString(string key, string defaultValue)
        {
            string value;
            return _custom.TryGetValue(key, out value) && value != null ? value : defaultValue;
        }
    }

    public class AssemblyInfo
    {
        private static readonly AssemblyInfo s_instance = new AssemblyInfo();

        private AssemblyInfo()
        {
            Resources = new Resources();
        }

        public static AssemblyInfo Instance { get { return s_instance; } }
        public Resources Resources { get; private set; }

        internal static string Text(string key, string defaultValue)
        {
            return s_instance.Resources.GetString(key, defaultValue);
        }
    }
}

namespace ActiproSoftware.Drawing
{
    public enum SimpleBorderStyle
    {
        None,
        Solid
    }

    public class SimpleBorder
    {
        public SimpleBorder(SimpleBorderStyle style, Color color)
        {
            Style = style;
            Color = color;
        }

        public SimpleBorderStyle Style { get; private set; }
        public Color Color { get; private set; }
    }
}

namespace ActiproSoftware.ComponentModel
{
    /// <summary>Nothing in this namespace is called; it exists because callers import it.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace ActiproSoftware.WinUICore
{
    /// <summary>Nothing in this namespace is called; it exists because callers import it.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace ActiproSoftware.SyntaxEditor
{
    /// <summary>The look the designer code picks; the views paint themselves, so only the border is kept.</summary>
    public class VisualStudio2005SyntaxEditorRenderer
    {
        public SimpleBorder Border { get; set; }
        public bool ResetAllPropertiesOnSystemColorChange { get; set; }
        public Color SelectionUnfocusedBackColor { get { return SystemColors.Control; } }
        public Color SelectionUnfocusedForeColor { get { return SystemColors.ControlText; } }
    }

    /// <summary>Prints the document's lines in their token colours.</summary>
    public class PrintSettings
    {
        private readonly SyntaxEditor _editor;
        private PrintDocument _printDocument;
        private int _nextLine, _page;

        internal PrintSettings(SyntaxEditor editor)
        {
            _editor = editor;
        }

        public PrintDocument PrintDocument
        {
            get
            {
                if (_printDocument == null)
                {
                    _printDocument = new PrintDocument();
                    _printDocument.BeginPrint += (s, e) =>
                    {
                        _nextLine = 0;
                        _page = 0;
                    };
                    _printDocument.PrintPage += PrintPage;
                }
                return _printDocument;
            }
        }

        private int LinesPerPage(Rectangle bounds)
        {
            return Math.Max(1, bounds.Height / _editor.Font.Height);
        }

        public int TotalPageCount
        {
            get
            {
                Rectangle bounds = PrintDocument.DefaultPageSettings.Bounds;
                Margins m = PrintDocument.DefaultPageSettings.Margins;
                int lines = LinesPerPage(new Rectangle(0, 0, bounds.Width, bounds.Height - m.Top - m.Bottom));
                return Math.Max(1, (_editor.Document.Lines.Count + lines - 1) / lines);
            }
        }

        private void PrintPage(object sender, PrintPageEventArgs e)
        {
            Document doc = _editor.Document;
            PrinterSettings ps = e.PageSettings.PrinterSettings;
            int first = 0, last = doc.Lines.Count - 1;
            if (ps.PrintRange == PrintRange.Selection && _editor.SelectedView.Selection.Length > 0)
            {
                first = doc.OffsetToPosition(_editor.SelectedView.Selection.FirstOffset).Line;
                last = doc.OffsetToPosition(_editor.SelectedView.Selection.LastOffset).Line;
            }
            int perPage = LinesPerPage(e.MarginBounds);
            if (ps.PrintRange == PrintRange.SomePages && _page == 0)
                _nextLine = (Math.Max(1, ps.FromPage) - 1) * perPage;
            _page++;
            if (_nextLine < first)
                _nextLine = first;
            float y = e.MarginBounds.Top, cw = e.Graphics.MeasureString("MMMMMMMMMM", _editor.Font, PointF.Empty, StringFormat.GenericTypographic).Width / 10;
            for (int n = 0; n < perPage && _nextLine <= last; n++, _nextLine++)
            {
                DocumentLine line = doc.Lines[_nextLine];
                float x = e.MarginBounds.Left;
                TokenCollection tokens = doc.Tokens;
                for (int ti = tokens.Count > 0 ? tokens.IndexOf(line.StartOffset) : tokens.Count; ti < tokens.Count && tokens[ti].StartOffset < line.EndOffset; ti++)
                {
                    IToken t = tokens[ti];
                    int a = Math.Max(t.StartOffset, line.StartOffset), b = Math.Min(t.EndOffset, line.EndOffset);
                    if (b <= a)
                        continue;
                    string run = doc.GetSubstring(a, b - a).Replace("\t", "    ");
                    HighlightingStyle style = t.HighlightingStyle;
                    Color fore = style != null && !style.ForeColor.IsEmpty ? style.ForeColor : Color.Black;
                    using (var brush = new SolidBrush(fore))
                        e.Graphics.DrawString(run, _editor.SelectedView.FontFor(style), brush, x, y, StringFormat.GenericTypographic);
                    x += run.Length * cw;
                }
                y += _editor.Font.Height;
            }
            e.HasMorePages = _nextLine <= last && (ps.PrintRange != PrintRange.SomePages || _page + Math.Max(1, ps.FromPage) - 1 < ps.ToPage);
        }
    }

    internal class GoToLineForm : Form
    {
        private readonly TextBox _box = new TextBox();
        private readonly int _count;

        public GoToLineForm(int lineCount, int current)
        {
            _count = lineCount;
            Text = AssemblyInfo.Text("GoToLineForm_Text", "Go To Line");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(280, 90);
            Controls.Add(new Label { Text = string.Format(AssemblyInfo.Text("GoToLineForm_LineNumberLabel_Text", "Line number (1 - {0}):"), lineCount), Location = new Point(10, 10), AutoSize = true });
            _box.SetBounds(10, 30, 260, 20);
            _box.Text = current.ToString();
            Controls.Add(_box);
            var ok = new Button { Text = AssemblyInfo.Text("General_OkButton_Text", "OK"), Location = new Point(114, 58) };
            var cancel = new Button { Text = AssemblyInfo.Text("General_CancelButton_Text", "Cancel"), Location = new Point(195, 58), DialogResult = DialogResult.Cancel };
            ok.Click += Ok_Click;
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public int LineNumber { get; private set; }

        private void Ok_Click(object sender, EventArgs e)
        {
            int n;
            if (!int.TryParse(_box.Text.Trim(), out n))
                MessageBox.Show(this, AssemblyInfo.Text("GoToLineForm_InvalidNumber_Message", "Enter a valid number."), Text);
            else if (n < 1 || n > _count)
                MessageBox.Show(this, string.Format(AssemblyInfo.Text("GoToLineForm_InvalidLineNumber_Message", "Enter a line number between 1 and {0}."), _count), Text);
            else
            {
                LineNumber = n;
                DialogResult = DialogResult.OK;
            }
        }
    }
}
