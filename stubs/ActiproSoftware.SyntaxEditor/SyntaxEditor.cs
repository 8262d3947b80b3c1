// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// the editor control. It holds the document and one to four views (split), routes the
// views' keyboard and mouse input through its events and On... methods, and does the
// default editing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor.Commands;
using ActiproSoftware.WinUICore.Commands;

namespace ActiproSoftware.SyntaxEditor
{
    public enum WordWrapType
    {
        None,
        Word,
        Character
    }

    public enum SyntaxEditorSplitType
    {
        None,
        DualHorizontal,
        DualVertical,
        FourWay
    }

    public enum ScrollBarType
    {
        None = 0,
        Horizontal = 1,
        Vertical = 2,
        Both = 3,
        ForcedHorizontal = 4,
        ForcedVertical = 6,
        ForcedBoth = 7
    }

    public enum SyntaxEditorHitTestTarget
    {
        None,
        IndicatorMargin,
        LineNumberMargin,
        OutliningMargin,
        Text
    }

    public class SelectionEventArgs : EventArgs
    {
        public SelectionEventArgs(Selection selection)
        {
            Selection = selection;
        }

        public Selection Selection { get; private set; }
    }

    public delegate void SelectionEventHandler(object sender, SelectionEventArgs e);

    public class KeyTypingEventArgs : CancelEventArgs
    {
        public KeyTypingEventArgs(char keyChar)
        {
            KeyChar = keyChar;
        }

        public char KeyChar { get; private set; }
    }

    public class TriggerEventArgs : EventArgs
    {
        public TriggerEventArgs(Trigger trigger)
        {
            Trigger = trigger;
        }

        public Trigger Trigger { get; private set; }
    }

    /// <summary>The caret of the selected view.</summary>
    public class Caret
    {
        private readonly SyntaxEditor _editor;

        internal Caret(SyntaxEditor editor)
        {
            _editor = editor;
        }

        public int Offset
        {
            get { return _editor.SelectedView.Selection.EndOffset; }
            set { _editor.SelectedView.Selection.SelectRange(value, 0); }
        }

        public DocumentPosition DocumentPosition
        {
            get { return _editor.Document.OffsetToPosition(Offset); }
            set { Offset = _editor.Document.PositionToOffset(value); }
        }

        /// <summary>The caret's line and column as shown to the user: one-based, tabs expanded.</summary>
        public DocumentPosition DisplayDocumentPosition
        {
            get
            {
                EditPosition p = _editor.SelectedView.OffsetToPosition(Offset);
                return new DocumentPosition(p.Line + 1, p.Character + 1);
            }
        }

        public byte InsertWidth { get; set; }
        public byte OverwriteWidth { get; set; }
    }

    public class EditorViewCollection : IEnumerable
    {
        internal readonly List<EditorView> List = new List<EditorView>();

        public int Count { get { return List.Count; } }
        public EditorView this[int index] { get { return List[index]; } }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }
    }

    public class SyntaxEditor : Control
    {
        // Display flags the SDK reads and sets; the stand-in does not draw whitespace glyphs or
        // allow virtual space.
        public bool VirtualSpaceAtLineEndEnabled { get; set; }
        public bool WhitespaceSpacesVisible { get; set; }
        public bool WhitespaceTabsVisible { get; set; }
        public bool WordWrapGlyphVisible { get; set; }

        private Document _document;
        private EditorView _selectedView;
        private bool _hasHorizontalSplit, _hasVerticalSplit;
        private SyntaxEditorSplitType _splitType = SyntaxEditorSplitType.FourWay;
        private WordWrapType _wordWrap;
        private bool _lineNumberMarginVisible;
        private Font _lineNumberMarginFont;
        private static ImageList s_reflectionImageList;

        public SyntaxEditor()
        {
            Views = new EditorViewCollection();
            Caret = new Caret(this);
            CommandLinks = new CommandLinkCollection();
            IntelliPrompt = new IntelliPrompt(this);
            PrintSettings = new PrintSettings(this);
            IndicatorMarginVisible = true;
            IndicatorMarginWidth = 16;
            SelectionMarginWidth = 4;
            BracketHighlightingVisible = true;
            Font = new Font(FontFamily.GenericMonospace, 10f);
            Document = new Document();
            LayoutViews();
        }

        #region Events and On... methods

        public event DocumentModificationEventHandler DocumentPreTextChanging;
        public event DocumentModificationEventHandler DocumentTextChanging;
        public event DocumentModificationEventHandler DocumentTextChanged;
        public event SelectionEventHandler SelectionChanged;
        public event EventHandler<TriggerEventArgs> TriggerActivated;
        public event EventHandler<KeyTypingEventArgs> KeyTyping;
        public event EventHandler<EditorViewMouseEventArgs> ViewMouseDown;
        public event EventHandler<EditorViewMouseEventArgs> ViewMouseHover;
        public event CancelEventHandler IntelliPromptMemberListClosed;
        public event EventHandler IntelliPromptParameterInfoParameterIndexChanged;
        public event EventHandler IntelliPromptParameterInfoSelectedIndexChanged;

        protected virtual void OnDocumentPreTextChanging(DocumentModificationEventArgs e)
        {
            DocumentPreTextChanging?.Invoke(this, e);
        }

        protected virtual void OnDocumentTextChanging(DocumentModificationEventArgs e)
        {
            DocumentTextChanging?.Invoke(this, e);
        }

        protected virtual void OnDocumentTextChanged(DocumentModificationEventArgs e)
        {
            DocumentTextChanged?.Invoke(this, e);
        }

        protected virtual void OnSelectionChanged(SelectionEventArgs e)
        {
            SelectionChanged?.Invoke(this, e);
        }

        protected virtual void OnTriggerActivated(TriggerEventArgs e)
        {
            TriggerActivated?.Invoke(this, e);
        }

        protected virtual void OnKeyTyping(KeyTypingEventArgs e)
        {
            KeyTyping?.Invoke(this, e);
        }

        protected virtual void OnViewMouseDown(EditorViewMouseEventArgs e)
        {
            ViewMouseDown?.Invoke(this, e);
        }

        protected virtual void OnViewMouseHover(EditorViewMouseEventArgs e)
        {
            ViewMouseHover?.Invoke(this, e);
        }

        protected virtual void OnIntelliPromptMemberListClosed(CancelEventArgs e)
        {
            IntelliPromptMemberListClosed?.Invoke(this, e);
        }

        protected virtual void OnIntelliPromptParameterInfoParameterIndexChanged(EventArgs e)
        {
            IntelliPromptParameterInfoParameterIndexChanged?.Invoke(this, e);
        }

        protected virtual void OnIntelliPromptParameterInfoSelectedIndexChanged(EventArgs e)
        {
            IntelliPromptParameterInfoSelectedIndexChanged?.Invoke(this, e);
        }

        internal void RaiseMemberListClosed(CancelEventArgs e)
        {
            OnIntelliPromptMemberListClosed(e);
        }

        internal void RaiseParameterIndexChanged()
        {
            OnIntelliPromptParameterInfoParameterIndexChanged(EventArgs.Empty);
        }

        internal void RaiseParameterSelectedIndexChanged()
        {
            OnIntelliPromptParameterInfoSelectedIndexChanged(EventArgs.Empty);
        }

        internal void RaiseSelectionChanged(EditorView view)
        {
            if (view == _selectedView)
                OnSelectionChanged(new SelectionEventArgs(view.Selection));
        }

        #endregion

        #region Properties

        public Document Document
        {
            get { return _document; }
            set
            {
                if (_document != null)
                {
                    _document.TextChanging -= Document_TextChanging;
                    _document.TextChanged -= Document_TextChanged;
                    _document.Invalidated -= Document_Invalidated;
                    _document.CaretHint -= Document_CaretHint;
                }
                _document = value ?? new Document();
                _document.TextChanging += Document_TextChanging;
                _document.TextChanged += Document_TextChanged;
                _document.Invalidated += Document_Invalidated;
                _document.CaretHint += Document_CaretHint;
                foreach (EditorView v in Views)
                    v.Selection.SelectRange(0, 0);
                Document_Invalidated(this, EventArgs.Empty);
            }
        }

        public override string Text
        {
            get { return _document == null ? string.Empty : _document.Text; }
            set { _document.Text = value; }
        }

        public EditorViewCollection Views { get; private set; }

        public EditorView SelectedView
        {
            get { return _selectedView; }
            internal set { _selectedView = value; }
        }

        public Caret Caret { get; private set; }
        public IntelliPrompt IntelliPrompt { get; private set; }
        public CommandLinkCollection CommandLinks { get; private set; }
        public PrintSettings PrintSettings { get; private set; }
        public bool IndicatorMarginVisible { get; set; }
        public bool UserMarginVisible { get; set; }
        public bool BracketHighlightingVisible { get; set; }
        public bool BracketHighlightingInclusive { get; set; }
        public int MinimumDisplayLineHeight { get; set; }
        public ScrollBarType ScrollBarType { get; set; }
        public int TabSize { get { return 4; } }
        public VisualStudio2005SyntaxEditorRenderer Renderer { get; set; }
        public VisualStudio2005SyntaxEditorRenderer RendererResolved { get { return Renderer ?? (Renderer = new VisualStudio2005SyntaxEditorRenderer()); } }
        public int IndicatorMarginWidth { get; set; }
        public int SelectionMarginWidth { get; set; }
        public int CharacterWidth { get { return SelectedView.CharacterWidth; } }

        public bool LineNumberMarginVisible
        {
            get { return _lineNumberMarginVisible; }
            set
            {
                _lineNumberMarginVisible = value;
                RefreshViews();
            }
        }

        public Font LineNumberMarginFont
        {
            get { return _lineNumberMarginFont ?? Font; }
            set
            {
                _lineNumberMarginFont = value;
                RefreshViews();
            }
        }

        public WordWrapType WordWrap
        {
            get { return _wordWrap; }
            set
            {
                _wordWrap = value;
                RefreshViews();
            }
        }

        public SyntaxEditorSplitType SplitType
        {
            get { return _splitType; }
            set
            {
                _splitType = value;
                if (value == SyntaxEditorSplitType.None)
                    _hasHorizontalSplit = _hasVerticalSplit = false;
                LayoutViews();
            }
        }

        /// <summary>Two views one above the other.</summary>
        public bool HasHorizontalSplit
        {
            get { return _hasHorizontalSplit; }
            set
            {
                _hasHorizontalSplit = value && _splitType != SyntaxEditorSplitType.None;
                LayoutViews();
            }
        }

        /// <summary>Two views side by side.</summary>
        public bool HasVerticalSplit
        {
            get { return _hasVerticalSplit; }
            set
            {
                _hasVerticalSplit = value && _splitType != SyntaxEditorSplitType.None;
                LayoutViews();
            }
        }

        /// <summary>Small images for the member list, one per index the callers use.</summary>
        public static ImageList ReflectionImageList
        {
            // Each image here is a plain colored square made on first use, whereas the real
            // control's list holds the member-type icons shown in its member list.
            get
            {
                if (s_reflectionImageList == null)
                {
                    s_reflectionImageList = new ImageList { ImageSize = new Size(16, 16) };
                    for (int i = 0; i < 64; i++)
                    {
                        var bmp = new Bitmap(16, 16);
                        using (Graphics g = Graphics.FromImage(bmp))
                        using (var b = new SolidBrush(Color.FromArgb(255, 60 + (i * 53) % 160, 60 + (i * 97) % 160, 60 + (i * 31) % 160)))
                        {
                            g.FillRectangle(b, 3, 3, 10, 10);
                        }
                        s_reflectionImageList.Images.Add(bmp);
                    }
                }
                return s_reflectionImageList;
            }
        }

        #endregion

        #region Views

        private void LayoutViews()
        {
            if (Views == null)
                return;
            int wanted = (_hasHorizontalSplit ? 2 : 1) * (_hasVerticalSplit ? 2 : 1);
            while (Views.Count < wanted)
            {
                var v = new EditorView(this);
                if (Views.Count > 0)
                    v.Selection.SelectRange(Views[0].Selection.EndOffset, 0);
                Views.List.Add(v);
                Controls.Add(v);
            }
            while (Views.Count > wanted)
            {
                EditorView v = Views.List[Views.Count - 1];
                Views.List.Remove(v);
                Controls.Remove(v);
                v.Dispose();
            }
            if (_selectedView == null || !Views.List.Contains(_selectedView))
                _selectedView = Views[0];
            PlaceViews();
        }

        private void PlaceViews()
        {
            if (Views == null || Views.Count == 0)
                return;
            int cols = _hasVerticalSplit ? 2 : 1, rows = _hasHorizontalSplit ? 2 : 1;
            int w = ClientSize.Width / cols, h = ClientSize.Height / rows;
            for (int i = 0; i < Views.Count; i++)
            {
                int c = i % cols, r = i / cols;
                Views[i].Bounds = new Rectangle(c * w, r * h, c == cols - 1 ? ClientSize.Width - c * w : w - 2, r == rows - 1 ? ClientSize.Height - r * h : h - 2);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            PlaceViews();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            RefreshViews();
        }

        internal void RefreshViews()
        {
            if (Views == null)
                return;
            foreach (EditorView v in Views)
                v.RefreshLayout();
        }

        /// <summary>
        /// The editor has the focus when its view has it, as the real control, which takes the
        /// focus itself, reports it.
        /// </summary>
        public override bool Focused
        {
            get { return base.Focused || _selectedView != null && _selectedView.Focused; }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            if (_selectedView != null && !_selectedView.Focused)
                _selectedView.Focus();
        }

        internal void ViewGotFocus(EditorView view)
        {
            _selectedView = view;
            OnGotFocus(EventArgs.Empty);
        }

        internal void ViewLostFocus(EditorView view)
        {
            OnLostFocus(EventArgs.Empty);
        }

        private void Document_TextChanging(object sender, DocumentModificationEventArgs e)
        {
            OnDocumentPreTextChanging(e);
            if (!e.Cancel)
                OnDocumentTextChanging(e);
        }

        private void Document_TextChanged(object sender, DocumentModificationEventArgs e)
        {
            DocumentModification m = e.Modification;
            foreach (EditorView v in Views)
                v.Selection.Shift(m.StartOffset, m.DeletionEndOffset, m.InsertedText.Length - m.DeletedText.Length);
            RefreshViews();
            OnDocumentTextChanged(e);
            OnTextChanged(EventArgs.Empty);
        }

        private void Document_Invalidated(object sender, EventArgs e)
        {
            RefreshViews();
        }

        private void Document_CaretHint(int offset)
        {
            Caret.Offset = offset;
            SelectedView?.ScrollToCaret();
        }

        #endregion

        #region Input routed from the views

        internal void RouteKeyDown(KeyEventArgs e)
        {
            OnKeyDown(e);
        }

        internal void RouteKeyPress(KeyPressEventArgs e)
        {
            OnKeyPress(e);
            if (!e.Handled && (!char.IsControl(e.KeyChar) || e.KeyChar == '\t') && !ModifierKeys.HasFlag(Keys.Control))
            {
                if (e.KeyChar != '\t')
                    TypeCharacter(e.KeyChar);
                e.Handled = true;
            }
        }

        internal void RouteMouseMove(MouseEventArgs e)
        {
            OnMouseMove(e);
        }

        internal void RouteViewMouseDown(EditorViewMouseEventArgs e)
        {
            OnViewMouseDown(e);
        }

        internal void RouteViewMouseHover(EditorViewMouseEventArgs e)
        {
            OnViewMouseHover(e);
        }

        /// <summary>The KeyDown event is raised first; what its handlers leave is done here.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || SelectedView == null)
                return;
            if (IntelliPrompt.ProcessKey(e.KeyData))
            {
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            foreach (CommandLink link in CommandLinks)
            {
                if (link.KeyBinding != null && link.KeyBinding.Matches(e.KeyData))
                {
                    link.Command.Execute(new EditCommandContext(this));
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }
            }
            if (SelectedView.ProcessEditKey(e.KeyData))
                e.Handled = e.SuppressKeyPress = true;
        }

        /// <summary>Types one character: KeyTyping, the text, then member list, parameter info and triggers.</summary>
        internal void TypeCharacter(char c)
        {
            if (Document.ReadOnly)
                return;
            var typing = new KeyTypingEventArgs(c);
            OnKeyTyping(typing);
            if (typing.Cancel)
                return;
            IntelliPrompt.MemberList.BeforeCharTyped(c);
            SelectedView.ReplaceSelectedText(DocumentModificationType.Typing, c.ToString());
            IntelliPrompt.AfterCharTyped(c);
            CheckTriggers();
        }

        private void CheckTriggers()
        {
            int caret = Caret.Offset;
            foreach (Trigger t in Document.Language.Triggers)
            {
                if (string.IsNullOrEmpty(t.Text) || caret < t.Text.Length || Document.GetSubstring(caret - t.Text.Length, t.Text.Length) != t.Text)
                    continue;
                if (t.ValidLexicalStates.Count > 0)
                {
                    int at = caret - t.Text.Length;
                    IToken token = Document.Tokens.Count == 0 ? null : Document.Tokens[Document.Tokens.IndexOf(at)];
                    string state = token != null && token.LexicalState != null ? token.LexicalState.Key : null;
                    if (state == null || !t.ValidLexicalStates.Contains(state))
                        continue;
                }
                OnTriggerActivated(new TriggerEventArgs(t));
                return;
            }
        }

        #endregion

        /// <summary>Asks for a line number and moves the caret to it.</summary>
        public void ShowGoToLineForm(IWin32Window owner)
        {
            using (var form = new GoToLineForm(Document.Lines.Count, Caret.DocumentPosition.Line + 1))
            {
                if (form.ShowDialog(owner) == DialogResult.OK)
                    SelectedView.GoToLine(form.LineNumber - 1);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                IntelliPrompt.Dispose();
            base.Dispose(disposing);
        }
    }
}
