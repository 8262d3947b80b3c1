/*
 * An abstract editor control built on the Actipro SyntaxEditor adds file loading with encoding
 * detection, saving (including a temp-file path for untitled buffers), find/replace state shared
 * by every instance, bookmarks, split-view navigation and events around loading, saving, read-only
 * and property changes. Loading runs LoadFile into _LoadFile, which raises LoadingFile, detects
 * the encoding and skips the preamble, lets the subclass choose parsing and fill the document,
 * then sets Filename (raising PropertyChanged) and raises LoadedFile. Every save path ends in
 * SaveContentToFile, which stops the attached FileSystemWatcher from raising events while it
 * writes over the current file. Subclasses supply the language and the comment commands, and may
 * override the load and parsing hooks.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Drawing.Printing;
using ActiproSoftware.SyntaxEditor;
using System.ComponentModel;
using System.Drawing;

using FenreRix.Engine.Shared;


namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// Derived editors supply language-specific behaviour; everything else here works on the
    /// inherited Document and SelectedView.
    /// </summary>
    public abstract class PGSyntaxEditor : ActiproSoftware.SyntaxEditor.SyntaxEditor, IPGSyntaxEditor
    {
        /// <summary>
        /// Set once Dispose(true) starts, before the watcher is disposed; nothing in this class
        /// reads it.
        /// </summary>
        protected bool _isDisposing = false;
        /// <summary>
        /// The editor owns this watcher: the FileWatcher setter disposes it when a different one is
        /// assigned, and Dispose disposes it.
        /// </summary>
        private System.IO.FileSystemWatcher _fileWatcherReference = null;

        /// <summary>
        /// Only this event lacks an empty default handler, so OnReadOnlyChanged checks it for null
        /// before raising it.
        /// </summary>
        public event EventHandler  ReadOnlyChanged;
        /// <summary>
        /// The empty delegate means PropertyChanged, SavingFile and SavedFile can be raised without
        /// a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public event EventHandler<SaveFileEventArgs>  SavingFile = delegate { };
        public event EventHandler<SaveFileEventArgs> SavedFile = delegate { };
        /// <summary>
        /// These two are raised through Utils.InvokeEx rather than invoked directly.
        /// </summary>
        public event EventHandler<LoadFileEventArgs> LoadingFile;
        public event EventHandler<LoadFileEventArgs> LoadedFile;

        /// <summary>
        /// Static, so the search text, case and whole-word settings are shared by every editor and
        /// by the dialogs that get this instance.
        /// </summary>
        private static ActiproSoftware.SyntaxEditor.FindReplaceOptions s_fro = new ActiproSoftware.SyntaxEditor.FindReplaceOptions();
        /// <summary>
        /// Scratch copy for quick find: QuickFind sets SearchUp here per call, which leaves the
        /// direction stored in s_fro as the dialog set it.
        /// </summary>
        private static ActiproSoftware.SyntaxEditor.FindReplaceOptions s_fast_fro = new ActiproSoftware.SyntaxEditor.FindReplaceOptions();
        /// <summary>
        /// One modeless dialog shared by every editor; it is created on the first
        /// ShowFindTextForm(Form) call.
        /// </summary>
        private static FindReplaceForm s_findReplaceForm;


        protected abstract void LoadLanguage();
        public abstract SupportedLanguage SupportedLanguage { get; }
        public abstract void CommentSelection();
        public abstract void UnCommentSelection();


        /// <summary>
        /// Each call makes a new Document with line modification marking on, so any text already
        /// loaded is replaced; the control then fills its parent.
        /// </summary>
        protected virtual void InitializeComponent()
        {
            this.Document = new ActiproSoftware.SyntaxEditor.Document();
            this.Document.LineModificationMarkingEnabled = true;
            this.AllowDrop = true;
            this.Dock = DockStyle.Fill;
            this.Location = new System.Drawing.Point(0, 0);
            this.Size = new System.Drawing.Size(976, 649);
        }

        /// <summary>
        /// Hook called by _LoadFile after encoding detection but before the content loads, so an
        /// override can set ParsingEnabled from the file name; the base does nothing.
        /// </summary>
        protected virtual void UpdateParsingEnabled(string filename)
        {            
        }

        /// <summary>
        /// The stream is already past any byte-order mark when this runs, so the document reads
        /// only the text in the detected encoding.
        /// </summary>
        protected virtual void InternalLoadFile(string filename, Stream fileStream, System.Text.Encoding encoding)
        {
            Document.LoadFile(fileStream, encoding);
        }

        /// <summary>
        /// The getter reports lexical parsing only, but the setter switches outlining with it: on
        /// gives automatic outlining, off removes it.
        /// </summary>
        protected bool ParsingEnabled
        {
            get { return this.Document.LexicalParsingEnabled; }
            set 
            {
                Document.Outlining.Mode = value ? OutliningMode.Automatic : OutliningMode.None;                
                Document.LexicalParsingEnabled = value; 
            }
        }

        /// <summary>
        /// Never returns null: a null or empty document name reads as an empty string.
        /// </summary>
        public string Filename
        {
            get
            {
                if(!string.IsNullOrEmpty(this.Document.Filename))                
                    return Document.Filename;                

                return string.Empty;
            } 
            protected set
            {
                // The comparison uses the raw document name, and the event carries the old name
                // (null turned into empty) and the new one.
                if (Document.Filename != value)
                {
                    string oldFilename = string.IsNullOrEmpty(this.Document.Filename) ? string.Empty : this.Document.Filename;
                    Document.Filename = value;
                    OnPropertyChanged(new ValueChangedEventArgs<string>("Filename", oldFilename, Document.Filename));
                }
            }
        }
        /// <summary>
        /// Set by AssignTempName and reset to empty by ClearTempFile; empty whenever the document
        /// has a real name or has never been saved.
        /// </summary>
        public string TempFileName { get; private set; }

        /// <summary>
        /// Real file name if there is one, otherwise the temp name; SaveFile(encoding, bool) writes
        /// to this path.
        /// </summary>
        public string ActualFileName
        {
            get { return string.IsNullOrEmpty(Filename) ? TempFileName : Filename; }
        }

        /// <summary>
        /// Does nothing once a real name or a temp name exists, so repeated saves of an untitled
        /// buffer reuse the same temp path.
        /// </summary>
        public void AssignTempName()
        {
            if (string.IsNullOrEmpty(ActualFileName))
            {
                TempFileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Utils.CorrectFilename(Guid.NewGuid().ToString() + ".ps1")); // to convert '-'
            }
        }

        /// <summary>
        /// Deleting the temp file is best effort: any exception is logged and swallowed, and the
        /// name is cleared either way.
        /// </summary>
        public void ClearTempFile()
        {
            if (!string.IsNullOrEmpty(TempFileName))
            {   
                // cleanup temp file
                try
                {
                    File.Delete(TempFileName);
                }                
                catch (Exception exc)
                {
                    Logger.StaticLogError(exc);
                }                

            }
            TempFileName = string.Empty;
        }

        public string Title { get; set; }

        /// <summary>
        /// The getter reads under the document's SyncRoot and expects Document to be set.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                lock (this.Document.SyncRoot)
                {
                    return this.Document.ReadOnly;
                }
            }
            set
            {
                // The setter ignores a missing document, and it changes the flag under the lock
                // and raises ReadOnlyChanged outside it, only when the value really changed.
                if (this.Document != null)
                {
                    bool raiseEvent = false;
                    lock (this.Document.SyncRoot)
                    {
                        if (this.Document.ReadOnly != value)
                        {
                            this.Document.ReadOnly = value;
                            raiseEvent = true;
                        }
                    }
                    if (raiseEvent)
                        OnReadOnlyChanged(System.EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Assigning a different watcher disposes the previous one; assigning null disposes it too,
        /// and assigning the same instance keeps it alive.
        /// </summary>
        public FileSystemWatcher FileWatcher
        {
            get { return _fileWatcherReference; }
            set
            {
                if (_fileWatcherReference != null && _fileWatcherReference != value)
                {
                    _fileWatcherReference.Dispose();
                }
                _fileWatcherReference = value;
            }
        }

        public bool LineNumbering
        {
            get { return this.LineNumberMarginVisible; }
            set { this.LineNumberMarginVisible = value; }
        }

        public bool HorizontalSplit
        {
            get { return this.HasHorizontalSplit; }
            set { this.HasHorizontalSplit = value; }
        }

        public bool VerticalSplit
        {
            get { return this.HasVerticalSplit; }
            set { this.HasVerticalSplit = value; }
        }


        public bool CanUndo
        {
            get { return Document.UndoRedo.CanUndo; }
        }

        public bool CanRedo
        {
            get { return Document.UndoRedo.CanRedo; }
        }

        public void Undo()
        {
            Document.UndoRedo.Undo();
        }

        public void Redo()
        {
            Document.UndoRedo.Redo();
        }


        /// <summary>
        /// Only Word wrapping reads as true; any other wrap type on the control reads as false, and
        /// setting false selects None.
        /// </summary>
        public bool WordWrapping
        {
            get { return this.WordWrap == ActiproSoftware.SyntaxEditor.WordWrapType.Word; }
            set { this.WordWrap = value ? ActiproSoftware.SyntaxEditor.WordWrapType.Word : ActiproSoftware.SyntaxEditor.WordWrapType.None; }
        }


        public void IncreaseIndent()
        {
            SelectedView.Indent();
        }

        public void DecreaseIndent()
        {
            SelectedView.Outdent();
        }

        public void ConvertSpacesToTabs()
        {
            SelectedView.ConvertSpacesToTabs();
        }

        public void ConvertTabsToSpaces()
        {
            SelectedView.ConvertTabsToSpaces();
        }


        public void TrimTrailingWhitespace()
        {
            Document.TrimTrailingWhitespace();
        }



        /// <summary>
        /// The four Find methods pass direction and source to QuickFind: "Selected" takes the
        /// search text from the selection or the caret word, the others reuse the last search text.
        /// </summary>
        public void FindNext()
        {
            QuickFind(true, false);
        }

        public void FindNextSelected()
        {
            QuickFind(true, true);
        }

        public void FindPrevious()
        {
            QuickFind(false, false);
        }

        public void FindPreviousSelected()
        {
            QuickFind(false, true);
        }

        public void PreviousBookMark()
        {
            // Bookmark navigation uses the selected split view, so each pane moves its own caret.
            SelectedView.GotoPreviousLineIndicator(BookmarkLineIndicator.DefaultName);
        }

        public void NextBookMark()
        {
            SelectedView.GotoNextLineIndicator(BookmarkLineIndicator.DefaultName);
        }

        public void ClearBookMarks()
        {
            Document.LineIndicators.Clear(BookmarkLineIndicator.DefaultName);
        }

        /// <summary>
        /// Checks the current line of the selected view and, when it has no bookmark, adds one at
        /// the caret's line, so calling it twice on a line removes what the first call added.
        /// </summary>
        public void ToggleBookMark()
        {
            if (SelectedView.CurrentDocumentLine.LineIndicators.Contains(BookmarkLineIndicator.DefaultName))
            {
                SelectedView.CurrentDocumentLine.LineIndicators.Clear(BookmarkLineIndicator.DefaultName);
            }
            else
            {
                Document.LineIndicators.Add(new BookmarkLineIndicator(), Caret.DocumentPosition.Line);
            }
        }

        public void CopySelectionToClipboard()
        {
            SelectedView.CopyToClipboard();
        }

        public void CutSelectionToClipboard()
        {
            SelectedView.CutToClipboard();
        }

        public void PasteFromClipboard()
        {
            SelectedView.PasteFromClipboard();
        }


        /// <summary>
        /// The dialog is owned by the form that hosts this control.
        /// </summary>
        public void GoToLine()
        {
            ShowGoToLineForm(this.FindForm());
        }

        /// <summary>
        /// PrintSettings.PrintDocument is attached to the dialog, so the pages, range and printer
        /// picked there are used by the Print call below; cancelling returns without printing.
        /// </summary>
        public void Print()
        {
            using (PrintDialog pd = new PrintDialog())
            {
                pd.Document = PrintSettings.PrintDocument;
                pd.AllowSomePages = true;
                pd.AllowSelection = true;
                // The page range defaults to the whole document by setting its end to the total
                // page count.
                pd.PrinterSettings.ToPage = PrintSettings.TotalPageCount;
                pd.UseEXDialog = true;

                if (pd.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                    return;
            }

            PrintSettings.PrintDocument.Print();
        }


        private void OnReadOnlyChanged(EventArgs eventArgs)
        {
            if (ReadOnlyChanged != null)
                ReadOnlyChanged(this, eventArgs);
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            this.PropertyChanged(this, e);
        }

        protected virtual void OnSavingFile(SaveFileEventArgs e)
        {
            this.SavingFile(this, e);
        }
        protected virtual void OnSavedFile(SaveFileEventArgs e)
        {
            this.SavedFile(this, e);
        }

        protected virtual void OnLoadingFile(LoadFileEventArgs e)
        {
            Utils.InvokeEx<LoadFileEventArgs>(LoadingFile, this, e);
        }

        protected virtual void OnLoadedFile(LoadFileEventArgs e)
        {
            Utils.InvokeEx<LoadFileEventArgs>(LoadedFile, this, e);
        }


        /// <summary>
        /// With bSelected the selection is used or, if empty, the trimmed word at the caret, and it
        /// is stored in s_fro so later FindNext/FindPrevious and the dialog reuse it. Without it
        /// the last stored text is used, and nothing happens before any search text exists.
        /// Example: caret in "foo", no selection, FindNextSelected searches "foo" downward; a later
        /// FindPrevious searches "foo" upward.
        /// </summary>
        public void QuickFind(bool bNext, bool bSelected)
        {
            if (bSelected)
            {
                string str = SelectedView.SelectedText;
                if (string.IsNullOrEmpty(str))
                {
                    str = SelectedView.GetCurrentWordText();

                    // Trimming drops whitespace the caret-word lookup returns, and a word of only
                    // whitespace becomes empty, so no search runs.
                    str = str.Trim();

                }

                if (!string.IsNullOrEmpty(str))
                {
                    s_fro.FindText = str;

                    s_fast_fro.FindText = s_fro.FindText;
                    s_fast_fro.MatchCase = s_fro.MatchCase;
                    s_fast_fro.MatchWholeWord = s_fro.MatchWholeWord;
                    s_fast_fro.SearchHiddenText = s_fro.SearchHiddenText;
                    s_fast_fro.SearchInSelection = s_fro.SearchInSelection;
                    s_fast_fro.SearchType = s_fro.SearchType;
                    // Direction is the only setting that differs from s_fro; the others are copied
                    // on each call so changes made in the dialog are picked up.
                    s_fast_fro.SearchUp = !bNext;

                    FindReplaceForm.find_withoutform(this, s_fast_fro);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(s_fro.FindText))
                {
                    s_fast_fro.FindText = s_fro.FindText;
                    s_fast_fro.MatchCase = s_fro.MatchCase;
                    s_fast_fro.MatchWholeWord = s_fro.MatchWholeWord;
                    s_fast_fro.SearchHiddenText = s_fro.SearchHiddenText;
                    s_fast_fro.SearchInSelection = s_fro.SearchInSelection;
                    s_fast_fro.SearchType = s_fro.SearchType;
                    s_fast_fro.SearchUp = !bNext;

                    FindReplaceForm.find_withoutform(this, s_fast_fro);
                }

            }
        }

        /// <summary>
        /// Null until ShowFindTextForm(Form) has been called.
        /// </summary>
        public static FindReplaceForm findReplaceForm
        {
            get
            {
                return s_findReplaceForm;
            }
        }

        /// <summary>
        /// Modal variant: a fresh dialog each call, disposed when it closes; it shares s_fro, so
        /// its search text and options outlive it.
        /// </summary>
        public void ShowFindTextForm()
        {
            // A non-empty selection becomes the search text first; otherwise the last search text
            // stays.
            if (!string.IsNullOrEmpty(SelectedView.SelectedText))
            {
                s_fro.FindText = SelectedView.SelectedText;
            }
            using (FindReplaceForm findReplaceForm = new FindReplaceForm(this, s_fro))
            {
                findReplaceForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Modeless variant: the dialog is built once, with the editor that first calls this, and
        /// reused by later calls; only its owner is reassigned. An open dialog is brought forward
        /// rather than shown twice.
        /// </summary>
        public void ShowFindTextForm(Form owner)
        {
            if (!string.IsNullOrEmpty(SelectedView.SelectedText))
            {
                s_fro.FindText = SelectedView.SelectedText;
            }
            if (s_findReplaceForm == null)
                s_findReplaceForm = new FindReplaceForm(this, s_fro);
            s_findReplaceForm.Owner = owner;

            if (s_findReplaceForm.Visible)
                s_findReplaceForm.Activate();
            else
                s_findReplaceForm.Show();
        }

        /// <summary>
        /// Static, since it sets process-wide resource strings of the Actipro library, mapping each
        /// built-in dialog key to this application's localized resource.
        /// </summary>
        public static void SetResourceStringsForBuiltinDialoges()
        {
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_FindButton_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_FindButton_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_FindWhatLabel_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_FindWhatLabel_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_MarkAllButton_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_MarkAllButton_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_MarkWithCheckBox_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_MarkWithCheckBox_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_MatchCaseCheckBox_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_MatchCaseCheckBox_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_MatchWholeWordCheckBox_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_MatchWholeWordCheckBox_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("General_CloseButton_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_General_CloseButton_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_ReplaceButton_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_ReplaceButton_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_ReplaceAllButton_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_ReplaceAllButton_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_ReplaceWithLabel_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_ReplaceWithLabel_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_SearchHiddenTextCheckBox_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_SearchHiddenTextCheckBox_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_SearchTypeCheckBox_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_SearchTypeCheckBox_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_SearchInSelectionCheckBox_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_SearchInSelectionCheckBox_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_SearchTypeDropDownList_Item_RegularExpressions", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_SearchTypeDropDownList_Item_RegularExpressions);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_SearchTypeDropDownList_Item_Wildcards", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_SearchTypeDropDownList_Item_Wildcards);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_SearchUpCheckBox_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_SearchUpCheckBox_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_Error_Message", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_Error_Message);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_NotFound_Message", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_NotFound_Message);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_OccurrencesReplaced_Message", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_OccurrencesReplaced_Message);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_PastSearchStartOffset_Message", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_PastSearchStartOffset_Message);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_SingleCharacter", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_SingleCharacter);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_ZeroOrMore", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_ZeroOrMore);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_OneOrMore", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_OneOrMore);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_BeginningOfLine", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_BeginningOfLine);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_EndOfLine", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_EndOfLine);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_Group", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_Group);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_WordBoundary", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_WordBoundary);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_Whitespace", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_Whitespace);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_LineBreak", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_LineBreak);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_OneCharacterInSet", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_OneCharacterInSet);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_OneCharacterNotInSet", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_OneCharacterNotInSet);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_Or", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_Or);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_RegularExpression_CharacterEscape", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_RegularExpression_CharacterEscape);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_Wildcard_ZeroOrMore", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_Wildcard_ZeroOrMore);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_Wildcard_AnySingleCharacter", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_Wildcard_AnySingleCharacter);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_Wildcard_AnySingleDigit", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_Wildcard_AnySingleDigit);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_Wildcard_OneCharacterInSet", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_Wildcard_OneCharacterInSet);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("FindReplaceForm_Wildcard_OneCharacterNotInSet", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_FindReplaceForm_Wildcard_OneCharacterNotInSet);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("GoToLineForm_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_GoToLineForm_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("GoToLineForm_LineNumberLabel_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_GoToLineForm_LineNumberLabel_Text);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("GoToLineForm_InvalidLineNumber_Message", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_GoToLineForm_InvalidLineNumber_Message);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("GoToLineForm_InvalidNumber_Message", FenreRix.ScriptEditor.Shared.Properties.Resources.DLG_DESC_GoToLineForm_InvalidNumber_Message);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("General_OkButton_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.BUTTON_OK);
            ActiproSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.Resources.SetCustomString("General_CancelButton_Text", FenreRix.ScriptEditor.Shared.Properties.Resources.BUTTON_CANCEL);

            // Forms created later read the new strings themselves; the shared modeless dialog may
            // already exist, so it is told to refresh its text.
            if (s_findReplaceForm != null)
            {
                s_findReplaceForm.UpdateStringResources();
            }
        }


        /// <summary>
        /// Opens the file for reading, disposes the stream afterwards, and returns the encoding
        /// found in it.
        /// </summary>
        public System.Text.Encoding LoadFile(string filename)
        {
            using (Stream fileStream = File.OpenRead(filename))
            {
                return _LoadFile(filename, fileStream);
            }
        }

        /// <summary>
        /// With a null stream the file is opened and closed here; a stream the caller passes is
        /// read but not disposed, so the caller still owns it.
        /// </summary>
        public System.Text.Encoding LoadFile(string filename, Stream fileStream)
        {
            if (fileStream == null)
            {
                using (Stream f = File.OpenRead(filename))
                {
                    return _LoadFile(filename, f);
                }
            }
            else
            {
                return _LoadFile(filename, fileStream);
            }
        }

        /// <summary>
        /// Saves in place: a buffer with no name gets a temp path first, and Filename is not
        /// changed, so an untitled document stays untitled. Both events carry the written path and
        /// the real name, which is empty for an untitled buffer.
        /// </summary>
        public void SaveFile(System.Text.Encoding encoding, bool bResetModified)
        {
            AssignTempName();            
            OnSavingFile(new SaveFileEventArgs(ActualFileName, Filename));
            SaveContentToFile(ActualFileName, encoding);
            // Passing false keeps the modified flag, for a save that should not count as the
            // user's save.
            if (bResetModified)
                Document.Modified = false;
            OnSavedFile(new SaveFileEventArgs(ActualFileName, Filename));
        }

        /// <summary>
        /// Save As overload that always clears the modified flag.
        /// </summary>
        public void SaveFile(string filename, System.Text.Encoding encoding)
        {
            SaveFile(filename, encoding, true);
        }

        /// <summary>
        /// Save As: the events receive the new name and the previous one. Filename changes only
        /// after the write succeeds, so if SaveContentToFile throws, the name is kept and SavedFile
        /// is not raised.
        /// </summary>
        public void SaveFile(string filename, System.Text.Encoding encoding, bool bResetModified)
        {
            string oldFilename = this.Filename;
            OnSavingFile(new SaveFileEventArgs(filename, oldFilename));

            SaveContentToFile(filename, encoding);
            this.Filename = filename;

            if (bResetModified)
                Document.Modified = false;

            OnSavedFile(new SaveFileEventArgs(this.Filename, oldFilename));

            // Once the document has a real name its temp file is no longer needed and is deleted.
            ClearTempFile();
        }


        /// <summary>
        /// CRLF line endings unless a caller picks another terminator.
        /// </summary>
        private void SaveContentToFile(string fileName, Encoding encoding)
        {
            SaveContentToFile(fileName, encoding, LineTerminator.CarriageReturnNewline);            
        }

        /// <summary>
        /// The write runs under an impersonation of the current Windows identity, undone when the
        /// using block ends.
        /// </summary>
        private void SaveContentToFile(string fileName, Encoding encoding, LineTerminator lineTerminator)
        {
            using (System.Security.Principal.WindowsImpersonationContext impersonationContext = System.Security.Principal.WindowsIdentity.GetCurrent().Impersonate())
            {
                    // Only a write to the file the document already has is hidden from the
                    // watcher; writes to other paths leave it untouched.
                    bool bSaveSameFile = FenreRix.Engine.Shared.ScriptUtils.IsEqualsPath(fileName, Filename);

                    bool bEnableRaisingEvents = true;

                try
                {
                    // To prevent modified file on check that file 
                    if (_fileWatcherReference != null)
                    {
                        if (bSaveSameFile)
                        {
                            // The earlier state is saved so the finally block restores it, instead
                            // of turning events on for a watcher that was already paused.
                            bEnableRaisingEvents = _fileWatcherReference.EnableRaisingEvents;
                            _fileWatcherReference.EnableRaisingEvents = false;
                        }
                    }

                    // If this throws, the finally block still restores the watcher before the
                    // exception leaves.
                    Document.SaveFile(fileName, encoding, lineTerminator);

                }
                finally
                {                    
                    if (_fileWatcherReference != null)
                    {                       
                        if (bSaveSameFile)
                        {

                            _fileWatcherReference.EnableRaisingEvents = bEnableRaisingEvents;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a copy without changing Filename, the modified flag or the temp name, and without
        /// raising save events.
        /// </summary>
        public void ExportFileAs(string fileName, Encoding encoding)
        {            
            SaveContentToFile(fileName, encoding, LineTerminator.CarriageReturnNewline);
        }

        public void ExportFileAs(string fileName, Encoding encoding, LineTerminator lineTerminator)
        {
            SaveContentToFile(fileName, encoding, lineTerminator);
        }

        /// <summary>
        /// Order matters: encoding detection moves the stream past the preamble before the subclass
        /// loads from it, and Filename is set only after the content is in, so PropertyChanged
        /// listeners see the loaded text. If any step throws, LoadedFile is not raised.
        /// </summary>
        protected System.Text.Encoding _LoadFile(string filename, Stream fileStream)
        {
            OnLoadingFile(new LoadFileEventArgs(filename));

            // Extension method on Stream that returns the detected encoding and leaves the
            // position just after the byte-order mark.
            System.Text.Encoding encoding = fileStream.GetFileEncodingAndSetPositionAfterPreamble();
            UpdateParsingEnabled(filename);
            InternalLoadFile(filename, fileStream, encoding);
            Filename = filename;
            OnLoadedFile(new LoadFileEventArgs(filename));

            return encoding;
        }

        /// <summary>
        /// Maps a view's position to a slot. With more than two views (the four-way split) the
        /// slots are 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right; e.g. count 4, X 300, Y
        /// 0 gives 1. With one or two views the view at the origin is 0 and any other is 1.
        /// </summary>
        public static int GetIndexForEditorView(int count, Rectangle Bounds)
        {
            int SelectedViewIndex = 0;
            // "Four Split Layout": count == 4
            if (count > 2)
            {
                if (Bounds.X == 0)
                {
                    if (Bounds.Y == 0)                    
                        SelectedViewIndex = 0;                    
                    else
                        SelectedViewIndex = 2;
                }
                else
                {   // X != 0
                    if( Bounds.Y == 0)
                        SelectedViewIndex = 1;                      
                    else
                        SelectedViewIndex = 3;                    
                }
            }
            else
            {   // NormalLayout(normal, horizontal or vertical split): count == 1 or 2
                if (Bounds.X == 0 && Bounds.Y == 0)
                    SelectedViewIndex = 0;                
                else 
                    SelectedViewIndex = 1;                
            }

            return SelectedViewIndex;
        }

        /// <summary>
        /// The index must match a view that exists, so for the layouts above it lies between 0 and
        /// Views.Count - 1; the view is found by recomputing each view's slot from its bounds.
        /// </summary>
        public void SelectedViewByIndex(int SelectedViewIndex)
        {
            // Views is filtered to EditorView items before the search.
            var selectedView = Utils.EnsureOfType<ActiproSoftware.SyntaxEditor.EditorView>(this.Views).FirstOrDefault(x =>
            {
                return PGSyntaxEditor.GetIndexForEditorView(this.Views.Count, x.Bounds) == SelectedViewIndex;
            });
            selectedView.Focus();
        }

        /// <summary>
        /// With a single view there is nothing to move to.
        /// </summary>
        public void SelectNextView()
        {
            if (this.Views.Count <= 1)
                return; // no anothe view

            int SelectedViewIndex = PGSyntaxEditor.GetIndexForEditorView(this.Views.Count, this.SelectedView.Bounds);

            // Wraps past the last slot: with 4 views, slot 3 gives 4, equal to the count, so focus
            // returns to slot 0.
            SelectedViewIndex = SelectedViewIndex + 1;
            if (SelectedViewIndex == this.Views.Count)
                SelectedViewIndex = 0;

            SelectedViewByIndex(SelectedViewIndex);
        }

        /// <summary>
        /// Mirror of SelectNextView: slot 0 wraps to the last slot, e.g. 3 with four views.
        /// </summary>
        public void SelectPreviousView()
        {
            if (this.Views.Count <= 1)
                return; // no anothe view

            int SelectedViewIndex = PGSyntaxEditor.GetIndexForEditorView(this.Views.Count, this.SelectedView.Bounds);

            if (SelectedViewIndex == 0)
                SelectedViewIndex = this.Views.Count - 1;
            else
                SelectedViewIndex--;

            SelectedViewByIndex(SelectedViewIndex);
        }

        /// <summary>
        /// Cleanup runs only for an explicit dispose of a control not yet disposed; the owned
        /// watcher is disposed and the context menu detached before the base releases the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                _isDisposing = true;

                if (_fileWatcherReference != null)
                {
                    _fileWatcherReference.Dispose();
                }

                this.ContextMenuStrip = null;
            }
            base.Dispose(disposing);
        }
    }


}
