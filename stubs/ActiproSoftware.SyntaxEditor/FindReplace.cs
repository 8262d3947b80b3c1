// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// find and replace, with a small dialog and the quick find the callers run without it.
using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ActiproSoftware.Products.SyntaxEditor;

namespace ActiproSoftware.SyntaxEditor
{
    public enum FindReplaceSearchType
    {
        Normal,
        RegularExpression,
        Wildcard
    }

    public class FindReplaceOptions
    {
        public string FindText { get; set; }
        public string ReplaceText { get; set; }
        public bool MatchCase { get; set; }
        public bool MatchWholeWord { get; set; }
        public bool SearchHiddenText { get; set; }
        public bool SearchInSelection { get; set; }
        public bool SearchUp { get; set; }
        public FindReplaceSearchType SearchType { get; set; }

        internal Regex ToRegex()
        {
            string text = FindText ?? string.Empty;
            string pattern = SearchType == FindReplaceSearchType.RegularExpression ? text
                : SearchType == FindReplaceSearchType.Wildcard ? Regex.Escape(text).Replace(@"\*", ".*").Replace(@"\?", ".").Replace("#", @"\d")
                : Regex.Escape(text);
            if (MatchWholeWord)
                pattern = @"\b" + pattern + @"\b";
            return new Regex(pattern, RegexOptions.Multiline | (MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase));
        }
    }

    public class FindReplaceForm : Form
    {
        private readonly SyntaxEditor _editor;
        private readonly FindReplaceOptions _options;
        private readonly TextBox _find = new TextBox(), _replace = new TextBox();
        private readonly Label _findLabel = new Label(), _replaceLabel = new Label();
        private readonly CheckBox _matchCase = new CheckBox(), _wholeWord = new CheckBox(), _searchUp = new CheckBox(),
            _inSelection = new CheckBox(), _hidden = new CheckBox(), _useType = new CheckBox(), _markWith = new CheckBox();
        private readonly ComboBox _type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Button _findButton = new Button(), _replaceButton = new Button(), _replaceAll = new Button(), _markAll = new Button(), _close = new Button();

        public FindReplaceForm(SyntaxEditor syntaxEditor, FindReplaceOptions options)
        {
            _editor = syntaxEditor;
            _options = options;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 210);
            Place(_findLabel, 10, 12, 100);
            Place(_find, 110, 10, 220);
            Place(_replaceLabel, 10, 42, 100);
            Place(_replace, 110, 40, 220);
            Place(_matchCase, 10, 72, 200);
            Place(_wholeWord, 10, 96, 200);
            Place(_searchUp, 10, 120, 200);
            Place(_inSelection, 220, 72, 110);
            Place(_hidden, 220, 96, 110);
            Place(_markWith, 220, 120, 110);
            Place(_useType, 10, 150, 200);
            Place(_type, 220, 148, 110);
            Button[] buttons = { _findButton, _replaceButton, _replaceAll, _markAll, _close };
            for (int i = 0; i < buttons.Length; i++)
                Place(buttons[i], 345, 10 + i * 30, 85);
            _findButton.Click += (s, e) => { Store(); Find(_editor, _options, true); };
            _replaceButton.Click += (s, e) => { Store(); Replace(); };
            _replaceAll.Click += (s, e) => { Store(); ReplaceAll(); };
            _markAll.Click += (s, e) => { Store(); MarkAll(); };
            _close.Click += (s, e) => { if (Modal) Close(); else Hide(); };
            AcceptButton = _findButton;
            UpdateStringResources();
            _find.Text = options.FindText;
            _replace.Text = options.ReplaceText;
            _matchCase.Checked = options.MatchCase;
            _wholeWord.Checked = options.MatchWholeWord;
            _searchUp.Checked = options.SearchUp;
            _inSelection.Checked = options.SearchInSelection;
            _hidden.Checked = options.SearchHiddenText;
            _useType.Checked = options.SearchType != FindReplaceSearchType.Normal;
            _type.SelectedIndex = options.SearchType == FindReplaceSearchType.Wildcard ? 1 : 0;
        }

        private void Place(Control c, int x, int y, int w)
        {
            c.SetBounds(x, y, w, c is Button ? 25 : 22);
            Controls.Add(c);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
                _find.Text = _options.FindText;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (!Modal && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        /// <summary>Takes the texts set through AssemblyInfo's resources.</summary>
        public void UpdateStringResources()
        {
            Text = AssemblyInfo.Text("FindReplaceForm_Text", "Find and Replace");
            _findLabel.Text = AssemblyInfo.Text("FindReplaceForm_FindWhatLabel_Text", "Find what:");
            _replaceLabel.Text = AssemblyInfo.Text("FindReplaceForm_ReplaceWithLabel_Text", "Replace with:");
            _matchCase.Text = AssemblyInfo.Text("FindReplaceForm_MatchCaseCheckBox_Text", "Match case");
            _wholeWord.Text = AssemblyInfo.Text("FindReplaceForm_MatchWholeWordCheckBox_Text", "Match whole word");
            _searchUp.Text = AssemblyInfo.Text("FindReplaceForm_SearchUpCheckBox_Text", "Search up");
            _inSelection.Text = AssemblyInfo.Text("FindReplaceForm_SearchInSelectionCheckBox_Text", "In selection");
            _hidden.Text = AssemblyInfo.Text("FindReplaceForm_SearchHiddenTextCheckBox_Text", "Hidden text");
            _markWith.Text = AssemblyInfo.Text("FindReplaceForm_MarkWithCheckBox_Text", "Bookmarks");
            _useType.Text = AssemblyInfo.Text("FindReplaceForm_SearchTypeCheckBox_Text", "Use:");
            int type = _type.SelectedIndex;
            _type.Items.Clear();
            _type.Items.Add(AssemblyInfo.Text("FindReplaceForm_SearchTypeDropDownList_Item_RegularExpressions", "Regular expressions"));
            _type.Items.Add(AssemblyInfo.Text("FindReplaceForm_SearchTypeDropDownList_Item_Wildcards", "Wildcards"));
            _type.SelectedIndex = Math.Max(0, type);
            _findButton.Text = AssemblyInfo.Text("FindReplaceForm_FindButton_Text", "Find Next");
            _replaceButton.Text = AssemblyInfo.Text("FindReplaceForm_ReplaceButton_Text", "Replace");
            _replaceAll.Text = AssemblyInfo.Text("FindReplaceForm_ReplaceAllButton_Text", "Replace All");
            _markAll.Text = AssemblyInfo.Text("FindReplaceForm_MarkAllButton_Text", "Mark All");
            _close.Text = AssemblyInfo.Text("General_CloseButton_Text", "Close");
        }

        private void Store()
        {
            _options.FindText = _find.Text;
            _options.ReplaceText = _replace.Text;
            _options.MatchCase = _matchCase.Checked;
            _options.MatchWholeWord = _wholeWord.Checked;
            _options.SearchUp = _searchUp.Checked;
            _options.SearchInSelection = _inSelection.Checked;
            _options.SearchHiddenText = _hidden.Checked;
            _options.SearchType = !_useType.Checked ? FindReplaceSearchType.Normal : _type.SelectedIndex == 1 ? FindReplaceSearchType.Wildcard : FindReplaceSearchType.RegularExpression;
        }

        /// <summary>Finds the next (or, searching up, previous) match from the selection, wrapping round, and selects it.</summary>
        public static bool find_withoutform(SyntaxEditor syntaxEditor, FindReplaceOptions options)
        {
            return Find(syntaxEditor, options, true);
        }

        private static bool Find(SyntaxEditor editor, FindReplaceOptions options, bool report)
        {
            if (string.IsNullOrEmpty(options.FindText))
                return false;
            Regex regex;
            try
            {
                regex = options.ToRegex();
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show(string.Format(AssemblyInfo.Text("FindReplaceForm_Error_Message", "Error: {0}"), ex.Message));
                return false;
            }
            Selection sel = editor.SelectedView.Selection;
            string text = editor.Document.Text;
            int from = 0, to = text.Length;
            if (options.SearchInSelection && sel.Length > 0)
            {
                from = sel.FirstOffset;
                to = sel.LastOffset;
            }
            var matches = regex.Matches(text.Substring(0, to)).Cast<Match>().Where(m => m.Index >= from && m.Length > 0).ToList();
            Match found = options.SearchUp
                ? matches.LastOrDefault(m => m.Index < sel.FirstOffset) ?? matches.LastOrDefault()
                : matches.FirstOrDefault(m => m.Index >= sel.LastOffset) ?? matches.FirstOrDefault();
            if (found == null)
            {
                if (report)
                    MessageBox.Show(AssemblyInfo.Text("FindReplaceForm_NotFound_Message", "The text was not found."));
                return false;
            }
            sel.SelectRange(found.Index, found.Length);
            editor.SelectedView.EnsureVisible(found.Index + found.Length);
            editor.SelectedView.EnsureVisible(found.Index);
            return true;
        }

        private string Replacement(Match m)
        {
            return _options.SearchType == FindReplaceSearchType.RegularExpression ? m.Result(_options.ReplaceText ?? string.Empty) : _options.ReplaceText ?? string.Empty;
        }

        private void Replace()
        {
            Selection sel = _editor.SelectedView.Selection;
            Match m = _options.ToRegex().Match(_editor.SelectedView.SelectedText);
            if (sel.Length > 0 && m.Success && m.Length == sel.Length)
                _editor.SelectedView.ReplaceSelectedText(DocumentModificationType.FindReplace, Replacement(m));
            Find(_editor, _options, true);
        }

        private void ReplaceAll()
        {
            Selection sel = _editor.SelectedView.Selection;
            int from = _options.SearchInSelection && sel.Length > 0 ? sel.FirstOffset : 0;
            int to = _options.SearchInSelection && sel.Length > 0 ? sel.LastOffset : _editor.Document.Length;
            var matches = _options.ToRegex().Matches(_editor.Document.GetSubstring(from, to - from)).Cast<Match>().Where(m => m.Length > 0).ToList();
            for (int i = matches.Count - 1; i >= 0; i--)
                _editor.Document.ReplaceText(DocumentModificationType.FindReplace, new TextRange(from + matches[i].Index, from + matches[i].Index + matches[i].Length), Replacement(matches[i]));
            MessageBox.Show(this, string.Format(AssemblyInfo.Text("FindReplaceForm_OccurrencesReplaced_Message", "{0} occurrence(s) replaced."), matches.Count), Text);
        }

        private void MarkAll()
        {
            Document doc = _editor.Document;
            foreach (int line in _options.ToRegex().Matches(doc.Text).Cast<Match>().Select(m => doc.OffsetToPosition(m.Index).Line).Distinct())
            {
                if (!doc.Lines[line].LineIndicators.Contains(BookmarkLineIndicator.DefaultName))
                    doc.LineIndicators.Add(new BookmarkLineIndicator(), line);
            }
        }
    }
}
