// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// IntelliPrompt, the member list popup (images, matching as you type, completion), the
// parameter info and quick info tips (a small markup of <b>, <bb>, <i> and <br>), and the
// .NET reflection helpers that fill the member list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ActiproSoftware.SyntaxEditor
{
    [Flags]
    public enum IntelliPromptTypeMemberFlags
    {
        Public = 1,
        Static = 2,
        Instance = 4,
        Constructor = 8,
        Field = 0x10,
        Method = 0x20,
        Property = 0x40
    }

    [Flags]
    public enum IntelliPromptNamespaceAndTypeFlags
    {
        PublicAccess = 1,
        StaticKeyword = 2,
        AlwaysUseFriendlyTypeName = 4
    }

    public class IntelliPrompt : IDisposable
    {
        private readonly SyntaxEditor _editor;

        internal IntelliPrompt(SyntaxEditor editor)
        {
            _editor = editor;
            MemberList = new IntelliPromptMemberList(editor);
            ParameterInfo = new IntelliPromptParameterInfo(editor);
            QuickInfo = new MarkupTip();
            CodeSnippets = new IntelliPromptCodeSnippets(editor);
        }

        public IntelliPromptMemberList MemberList { get; private set; }
        public IntelliPromptParameterInfo ParameterInfo { get; private set; }
        public IntelliPromptCodeSnippets CodeSnippets { get; private set; }
        internal MarkupTip QuickInfo { get; private set; }

        /// <summary>Escapes text so the tips show it as it is.</summary>
        public static string EscapeMarkupText(string text)
        {
            return text == null ? null : text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        internal bool ProcessKey(Keys keyData)
        {
            return MemberList.ProcessKey(keyData) || ParameterInfo.ProcessKey(keyData) || CodeSnippets.ProcessKey(keyData);
        }

        internal void AfterCharTyped(char c)
        {
            MemberList.UpdateMatch();
            ParameterInfo.AfterCharTyped(c);
        }

        internal void CaretMoved(EditorView view)
        {
            if (view != _editor.SelectedView)
                return;
            MemberList.CaretMoved();
            ParameterInfo.CaretMoved();
        }

        public void Dispose()
        {
            MemberList.Abort();
            ParameterInfo.Hide();
            QuickInfo.Dispose();
        }
    }

    public class IntelliPromptMemberListItem
    {
        public IntelliPromptMemberListItem(string text, int imageIndex) : this(text, imageIndex, null)
        {
        }

        public IntelliPromptMemberListItem(string text, int imageIndex, string description) : this(text, imageIndex, description, null, null)
        {
        }

        public IntelliPromptMemberListItem(string text, int imageIndex, string description, string autoCompletePreText, string autoCompletePostText)
        {
            Text = text;
            ImageIndex = imageIndex;
            Description = description;
            AutoCompletePreText = autoCompletePreText;
            AutoCompletePostText = autoCompletePostText;
        }

        public string Text { get; set; }
        public int ImageIndex { get; set; }
        public string Description { get; set; }
        /// <summary>Text put before the caret on completion (Text when null).</summary>
        public string AutoCompletePreText { get; set; }
        /// <summary>Text put after the caret on completion.</summary>
        public string AutoCompletePostText { get; set; }
        public object Tag { get; set; }

        internal string MatchText(bool preText)
        {
            return preText && !string.IsNullOrEmpty(AutoCompletePreText) ? AutoCompletePreText : Text;
        }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>The member list's list box, drawing each item's image and text.</summary>
    public class IntelliPromptMemberListBox : ListBox
    {
        public IntelliPromptMemberListBox()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            BackColor = SystemColors.Window;
            ItemHeight = 18;
            IntegralHeight = false;
        }

        public event EventHandler IsSelectionVirtualChanged;

        internal ImageList Images { get; set; }
        internal IntelliPromptMemberList Owner { get; set; }
        public bool IsSelectionVirtual { get { return Owner != null && Owner.IsSelectionVirtual; } }

        /// <summary>Highlights the item without it counting as chosen.</summary>
        internal int VirtualSelectedIndex
        {
            set
            {
                SelectedIndex = value;
                Owner.SetSelectionVirtual();
            }
        }

        internal void RaiseIsSelectionVirtualChanged()
        {
            IsSelectionVirtualChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Items.Count)
                return;
            e.DrawBackground();
            var item = (IntelliPromptMemberListItem)Items[e.Index];
            if (Images != null && item.ImageIndex >= 0 && item.ImageIndex < Images.Images.Count)
                e.Graphics.DrawImage(Images.Images[item.ImageIndex], e.Bounds.Left + 1, e.Bounds.Top + 1, 16, 16);
            TextRenderer.DrawText(e.Graphics, item.Text, Font, new Point(e.Bounds.Left + 20, e.Bounds.Top + 2),
                (e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText : ForeColor, TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>A borderless window that does not take the focus from the editor.</summary>
    internal class PopupForm : Form
    {
        public PopupForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        public void ShowAt(Control owner, Point screen)
        {
            Location = screen;
            if (!Visible)
            {
                Show(owner.FindForm());
                owner.Focus();
            }
        }
    }

    internal class MemberListPopup : PopupForm
    {
        private IntelliPromptMemberListBox e;

        public MemberListPopup()
        {
            e = new IntelliPromptMemberListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(e);
            Size = new Size(280, 200);
        }

        public IntelliPromptMemberListBox ListBox { get { return e; } }
    }

    public class IntelliPromptMemberList : IEnumerable
    {
        private readonly SyntaxEditor _editor;
        private readonly List<IntelliPromptMemberListItem> _items = new List<IntelliPromptMemberListItem>();
        private MemberListPopup m;
        private int l, _end;   // l: where the completed range starts (callers read it by name)
        private bool _isSelectionVirtual = true;
        private IntelliPromptMemberListItem _selected;

        internal IntelliPromptMemberList(SyntaxEditor editor)
        {
            _editor = editor;
            AllowedCharacters = new CharClass();
            m = new MemberListPopup();
            m.ListBox.Owner = this;
            m.ListBox.SelectedIndexChanged += (s, e) =>
            {
                _selected = m.ListBox.SelectedItem as IntelliPromptMemberListItem ?? _selected;
                ShowDescription();
            };
            m.ListBox.DoubleClick += (s, e) => Complete();
        }

        public ImageList ImageList { get; set; }
        public CharClass AllowedCharacters { get; set; }
        public bool CaseSensitiveMatch { get; set; }
        public bool MatchBasedOnItemPreText { get; set; }
        public bool Sorted { get; set; }
        public object Tag { get; set; }
        public int Count { get { return _items.Count; } }
        public IntelliPromptMemberListItem this[int index] { get { return _items[index]; } }
        public bool Visible { get { return m.Visible; } }
        public bool IsSelectionVirtual { get { return _isSelectionVirtual; } }

        internal void SetSelectionVirtual()
        {
            if (!_isSelectionVirtual)
            {
                _isSelectionVirtual = true;
                m.ListBox.RaiseIsSelectionVirtualChanged();
            }
        }

        public IntelliPromptMemberListItem SelectedItem
        {
            get { return _selected ?? _items.FirstOrDefault(); }
        }

        /// <summary>The text typed so far in the completed range.</summary>
        public string SelectedText
        {
            get { return _editor.Document.GetSubstring(l, Math.Max(0, _end - l)); }
        }

        public void Add(IntelliPromptMemberListItem item)
        {
            _items.Add(item);
        }

        public void AddRange(IEnumerable<IntelliPromptMemberListItem> items)
        {
            _items.AddRange(items);
        }

        public void Clear()
        {
            _items.Clear();
            _selected = null;
        }

        public void RemoveAt(int index)
        {
            _items.RemoveAt(index);
        }

        public IEnumerator GetEnumerator()
        {
            return _items.ToList().GetEnumerator();
        }

        private bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || AllowedCharacters.Contains(c);
        }

        /// <summary>Shows the list at the caret: what is typed from there on is matched.</summary>
        public void Show()
        {
            Show(_editor.Caret.Offset, 0);
        }

        /// <summary>Shows the list for the range that a completion replaces.</summary>
        public void Show(int offset, int length)
        {
            if (_items.Count == 0)
                return;
            if (Sorted)
                _items.Sort((a, b) => string.Compare(a.Text, b.Text, StringComparison.OrdinalIgnoreCase));
            l = offset;
            _end = offset + length;
            m.ListBox.Images = ImageList;
            m.ListBox.Items.Clear();
            UpdateMatch();
            EditorView view = _editor.SelectedView;
            Rectangle r = view.GetCharacterBounds(view.OffsetToPosition(l));
            m.ShowAt(view, view.PointToScreen(new Point(Math.Max(0, r.Left - 20), r.Bottom + 2)));
        }

        /// <summary>Shows the items that start with the typed text, with none all of them; the selection is virtual while
        /// none matches or the text has no letter or digit yet (a bare "-").</summary>
        internal void UpdateMatch()
        {
            if (!Visible && m.ListBox.Items.Count > 0 || _items.Count == 0)
                return;
            int caret = _editor.Caret.Offset;
            if (caret > _end)
                _end = caret;
            string typed = _editor.Document.GetSubstring(l, Math.Max(0, caret - l));
            StringComparison cmp = CaseSensitiveMatch ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            List<IntelliPromptMemberListItem> shown = _items.Where(i => i.MatchText(MatchBasedOnItemPreText).StartsWith(typed, cmp)).ToList();
            bool wasVirtual = _isSelectionVirtual;
            _isSelectionVirtual = !typed.Any(char.IsLetterOrDigit) || shown.Count == 0;
            if (shown.Count == 0)
                shown = _items.ToList();
            m.ListBox.BeginUpdate();
            m.ListBox.Items.Clear();
            m.ListBox.Items.AddRange(shown.Cast<object>().ToArray());
            m.ListBox.EndUpdate();
            IntelliPromptMemberListItem best = shown.FirstOrDefault(i => string.Equals(i.MatchText(MatchBasedOnItemPreText), typed, cmp)) ?? shown[0];
            m.ListBox.SelectedItem = best;
            _selected = best;
            if (wasVirtual != _isSelectionVirtual)
                m.ListBox.RaiseIsSelectionVirtualChanged();
        }

        private void ShowDescription()
        {
            if (!Visible || _selected == null || string.IsNullOrEmpty(_selected.Description))
            {
                _editor.IntelliPrompt.QuickInfo.Hide();
                return;
            }
            _editor.IntelliPrompt.QuickInfo.ShowAt(_editor.SelectedView, _selected.Description, new Point(m.Right + 2, m.Top));
        }

        /// <summary>Replaces the range with the word when exactly one item starts with it; otherwise shows the list.</summary>
        public bool CompleteWord(int offset, int length)
        {
            string typed = _editor.Document.GetSubstring(offset, length);
            StringComparison cmp = CaseSensitiveMatch ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            List<IntelliPromptMemberListItem> matches = _items.Where(i => i.MatchText(MatchBasedOnItemPreText).StartsWith(typed, cmp)).ToList();
            if (matches.Count == 1)
            {
                l = offset;
                _end = offset + length;
                _selected = matches[0];
                Insert(matches[0]);
                return true;
            }
            Show(offset, length);
            return false;
        }

        public void Abort()
        {
            if (!Visible)
                return;
            Close(true);
        }

        private void Complete()
        {
            IntelliPromptMemberListItem item = SelectedItem;
            if (item == null)
            {
                Abort();
                return;
            }
            Insert(item);
            Close(false);
        }

        private void Insert(IntelliPromptMemberListItem item)
        {
            string pre = item.AutoCompletePreText ?? item.Text, post = item.AutoCompletePostText ?? string.Empty;
            int end = Math.Max(_end, _editor.Caret.Offset);
            _editor.Document.ReplaceText(DocumentModificationType.AutoComplete, new TextRange(l, end), pre + post);
            _editor.Caret.Offset = l + pre.Length;
        }

        private void Close(bool cancel)
        {
            m.Hide();
            _editor.IntelliPrompt.QuickInfo.Hide();
            _editor.RaiseMemberListClosed(new CancelEventArgs(cancel));
        }

        /// <summary>A character that cannot be part of the word completes a real selection, or closes the list.</summary>
        internal void BeforeCharTyped(char c)
        {
            if (!Visible || IsWordChar(c))
                return;
            if (_isSelectionVirtual)
                Abort();
            else
                Complete();
        }

        internal void CaretMoved()
        {
            if (Visible && (_editor.Caret.Offset < l || _editor.Caret.Offset > _editor.Document.Length))
                Abort();
        }

        internal bool ProcessKey(Keys keyData)
        {
            if (!Visible)
                return false;
            IntelliPromptMemberListBox box = m.ListBox;
            switch (keyData)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.PageUp:
                case Keys.PageDown:
                    int step = keyData == Keys.Up ? -1 : keyData == Keys.Down ? 1 : keyData == Keys.PageUp ? -8 : 8;
                    box.SelectedIndex = Math.Max(0, Math.Min(box.Items.Count - 1, box.SelectedIndex + step));
                    if (_isSelectionVirtual)
                    {
                        _isSelectionVirtual = false;
                        box.RaiseIsSelectionVirtualChanged();
                    }
                    return true;
                case Keys.Enter:
                case Keys.Tab:
                    Complete();
                    return true;
                case Keys.Escape:
                    Abort();
                    return true;
            }
            return false;
        }

        #region Reflection

        /// <summary>One item per public member name of the type (the first member found is the Tag).</summary>
        public static IntelliPromptMemberListItem[] GetItemReflectionForTypeMembers(Type type, IntelliPromptTypeMemberFlags flags)
        {
            BindingFlags binding = BindingFlags.Public | BindingFlags.FlattenHierarchy;
            if ((flags & IntelliPromptTypeMemberFlags.Static) != 0) binding |= BindingFlags.Static;
            if ((flags & IntelliPromptTypeMemberFlags.Instance) != 0) binding |= BindingFlags.Instance;
            var items = new List<IntelliPromptMemberListItem>();
            var seen = new HashSet<string>();
            foreach (MemberInfo mi in type.GetMembers(binding))
            {
                int image;
                if (mi is MethodInfo && (flags & IntelliPromptTypeMemberFlags.Method) != 0 && !((MethodInfo)mi).IsSpecialName)
                    image = 24;
                else if (mi is PropertyInfo && (flags & IntelliPromptTypeMemberFlags.Property) != 0)
                    image = 54;
                else if (mi is FieldInfo && (flags & IntelliPromptTypeMemberFlags.Field) != 0)
                    image = ((FieldInfo)mi).IsLiteral ? 50 : 48;
                else
                    continue;
                if (seen.Add(mi.Name))
                    items.Add(new IntelliPromptMemberListItem(mi.Name, image) { Tag = mi });
            }
            return items.ToArray();
        }

        public void AddReflectionForTypeMembers(Type type, IntelliPromptTypeMemberFlags flags)
        {
            AddRange(GetItemReflectionForTypeMembers(type, flags));
        }

        /// <summary>Adds the child namespaces and the public types of the given namespaces (any case) found in the assemblies.</summary>
        public void AddReflectionForAssemblyNamespacesAndTypes(Assembly[] assemblies, IntelliPromptNamespaceAndTypeFlags[] flags, StringCollection namespaces, StringCollection typeNamesToExclude, bool skipDuplicates)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Assembly a in assemblies)
            {
                Type[] types;
                try
                {
                    types = a.GetExportedTypes();
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (Type t in types)
                {
                    foreach (string ns in namespaces)
                    {
                        string tns = t.Namespace ?? string.Empty;
                        if (string.Equals(tns, ns, StringComparison.OrdinalIgnoreCase))
                        {
                            string name = t.Name.Split('`')[0];
                            if (!t.IsNested && (typeNamesToExclude == null || !typeNamesToExclude.Contains(name)) && (names.Add(name) || !skipDuplicates))
                                Add(new IntelliPromptMemberListItem(name, 26, (t.IsEnum ? "enum " : t.IsInterface ? "interface " : "class ") + t.FullName) { Tag = t });
                        }
                        else if (tns.StartsWith(ns + ".", StringComparison.OrdinalIgnoreCase))
                        {
                            string child = tns.Substring(ns.Length + 1).Split('.')[0];
                            if (names.Add(child) || !skipDuplicates)
                                Add(new IntelliPromptMemberListItem(child, 22, "namespace " + tns.Substring(0, ns.Length + 1 + child.Length)));
                        }
                    }
                }
            }
        }

        #endregion
    }

    /// <summary>A tip showing a call's overloads, with the parameter at the caret in bold.</summary>
    public class IntelliPromptParameterInfo
    {
        private readonly SyntaxEditor _editor;
        private readonly MarkupTip _tip = new MarkupTip();
        private int _selectedIndex;
        private bool _visible;

        internal IntelliPromptParameterInfo(SyntaxEditor editor)
        {
            _editor = editor;
            Info = new List<string>();
            ParameterDelimiterCharacter = ',';
            CloseDelimiterCharacter = ')';
        }

        public List<string> Info { get; private set; }
        public char ParameterDelimiterCharacter { get; set; }
        public char CloseDelimiterCharacter { get; set; }
        public TextRange ValidTextRange { get; set; }
        public int ParameterIndex { get; private set; }
        public bool Visible { get { return _visible; } }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (_selectedIndex == value)
                    return;
                _selectedIndex = value;
                if (_visible)
                {
                    Paint();
                    _editor.RaiseParameterSelectedIndexChanged();
                }
            }
        }

        public void Show(int offset)
        {
            if (Info.Count == 0)
                return;
            ValidTextRange = new TextRange(offset, _editor.Document.Length);
            _selectedIndex = Math.Max(0, Math.Min(_selectedIndex, Info.Count - 1));
            ParameterIndex = CountParameters();
            _visible = true;
            Paint();
        }

        public void Hide()
        {
            _visible = false;
            _tip.Hide();
        }

        /// <summary>Counts the delimiters before the caret at the call's own depth.</summary>
        public void UpdateParameterIndex()
        {
            int index = CountParameters();
            if (index == ParameterIndex)
                return;
            ParameterIndex = index;
            _editor.RaiseParameterIndexChanged();
        }

        private int CountParameters()
        {
            string text = _editor.Document.Text;
            int depth = 0, count = 0, caret = Math.Min(_editor.Caret.Offset, text.Length);
            for (int i = ValidTextRange.FirstOffset; i < caret; i++)
            {
                char c = text[i];
                if (c == '(' || c == '[' || c == '{') depth++;
                else if (c == ')' || c == ']' || c == '}') depth--;
                else if (c == ParameterDelimiterCharacter && depth == 0) count++;
            }
            return count;
        }

        private void Paint()
        {
            EditorView view = _editor.SelectedView;
            Rectangle r = view.GetCharacterBounds(view.OffsetToPosition(ValidTextRange.FirstOffset));
            string text = Info[_selectedIndex];
            if (Info.Count > 1)
                text = (_selectedIndex + 1) + " of " + Info.Count + "  " + text;
            _tip.ShowAt(view, text, view.PointToScreen(new Point(Math.Max(0, r.Left), r.Bottom + 2)));
        }

        internal void AfterCharTyped(char c)
        {
            if (!_visible)
                return;
            if (c == CloseDelimiterCharacter && CountDepth() < 0)
                Hide();
            else
                UpdateParameterIndex();
        }

        private int CountDepth()
        {
            string text = _editor.Document.Text;
            int depth = 0, caret = Math.Min(_editor.Caret.Offset, text.Length);
            for (int i = ValidTextRange.FirstOffset; i < caret; i++)
            {
                if (text[i] == '(' || text[i] == '[' || text[i] == '{') depth++;
                else if (text[i] == ')' || text[i] == ']' || text[i] == '}') depth--;
            }
            return depth;
        }

        internal void CaretMoved()
        {
            if (!_visible)
                return;
            int caret = _editor.Caret.Offset;
            if (caret < ValidTextRange.FirstOffset || caret > ValidTextRange.LastOffset)
                Hide();
        }

        internal bool ProcessKey(Keys keyData)
        {
            if (!_visible)
                return false;
            if (keyData == Keys.Escape)
            {
                Hide();
                return true;
            }
            if ((keyData == Keys.Up || keyData == Keys.Down) && Info.Count > 1)
            {
                SelectedIndex = (_selectedIndex + (keyData == Keys.Up ? Info.Count - 1 : 1)) % Info.Count;
                return true;
            }
            return false;
        }
    }

    /// <summary>A tip window painting the small markup: &lt;b&gt;/&lt;bb&gt; bold, &lt;i&gt; italic, &lt;br&gt; new line; other tags are dropped.</summary>
    internal class MarkupTip : PopupForm
    {
        private static readonly Regex s_tags = new Regex(@"<(/?)(\w+)\s*/?>");
        private List<KeyValuePair<string, FontStyle>[]> _lines = new List<KeyValuePair<string, FontStyle>[]>();

        public MarkupTip()
        {
            BackColor = SystemColors.Info;
            ForeColor = SystemColors.InfoText;
            Font = SystemFonts.DefaultFont;
            // Disabled, so showing it under Mono does not take the focus (which closes the member list).
            Enabled = false;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }

        public void ShowAt(Control owner, string markup, Point screen)
        {
            Parse(markup);
            int w = 0, h = 4;
            using (Graphics g = CreateGraphics())
            {
                foreach (var line in _lines)
                {
                    int lw = 0;
                    foreach (var run in line)
                        lw += TextRenderer.MeasureText(g, run.Key, FontOf(run.Value), Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
                    w = Math.Max(w, lw);
                    h += Font.Height + 1;
                }
            }
            Size = new Size(Math.Min(w + 8, 800), Math.Min(h + 2, 600));
            Invalidate();
            ShowAt(owner, screen);
        }

        public void Show(Control owner, string markup, Point client)
        {
            ShowAt(owner, markup, owner.PointToScreen(client));
        }

        private Font FontOf(FontStyle style)
        {
            return style == FontStyle.Regular ? Font : new Font(Font, style);
        }

        private void Parse(string markup)
        {
            _lines = new List<KeyValuePair<string, FontStyle>[]>();
            var current = new List<KeyValuePair<string, FontStyle>>();
            int bold = 0, italic = 0, pos = 0;
            markup = (markup ?? string.Empty).Replace("\r\n", "\n");
            foreach (Match m in s_tags.Matches(markup + "<end>"))
            {
                string text = WebUtility.HtmlDecode(markup.Substring(pos, Math.Min(m.Index, markup.Length) - pos));
                string[] parts = text.Split('\n');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0)
                    {
                        _lines.Add(current.ToArray());
                        current.Clear();
                    }
                    if (parts[i].Length > 0)
                        current.Add(new KeyValuePair<string, FontStyle>(parts[i], (bold > 0 ? FontStyle.Bold : 0) | (italic > 0 ? FontStyle.Italic : 0)));
                }
                pos = Math.Min(m.Index + m.Length, markup.Length);
                string tag = m.Groups[2].Value.ToLowerInvariant();
                int d = m.Groups[1].Value == "/" ? -1 : 1;
                if (tag == "b" || tag == "bb") bold = Math.Max(0, bold + d);
                else if (tag == "i") italic = Math.Max(0, italic + d);
                else if (tag == "br" && d > 0)
                {
                    _lines.Add(current.ToArray());
                    current.Clear();
                }
            }
            _lines.Add(current.ToArray());
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            e.Graphics.DrawRectangle(SystemPens.ControlDark, 0, 0, Width - 1, Height - 1);
            int y = 3;
            foreach (var line in _lines)
            {
                int x = 4;
                foreach (var run in line)
                {
                    Font f = FontOf(run.Value);
                    TextRenderer.DrawText(e.Graphics, run.Key, f, new Point(x, y), ForeColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                    x += TextRenderer.MeasureText(e.Graphics, run.Key, f, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
                }
                y += Font.Height + 1;
            }
        }
    }
}
