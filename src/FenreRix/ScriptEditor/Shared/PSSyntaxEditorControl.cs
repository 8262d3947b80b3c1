/*
 * Hosts a PowerShell script editor on top of PGSyntaxEditor. It installs the PowerShell dynamic
 * language and keeps the parse and a background syntax check up to date as the text changes. It
 * fills IntelliPrompt member lists, parameter info and hover tooltips from the shared static
 * PSCommandISense data and from reflection. It also shows debugger state (breakpoints, the current
 * statement and parse errors) as keyed span indicator layers in the document. Input flows from
 * key, trigger and mouse handlers into ProcessCtrlSpaceAutoComplete or OnTriggerActivated, then
 * into the PopulateMemberListWith helpers, and ends in ISenseList or IntelliPrompt. Debugger and
 * timer callbacks arrive on other threads and are marshalled to the UI thread before they touch
 * indicator layers. Initialize must run after construction so the language is loaded and parsing
 * is enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor;
using ActiproSoftware.SyntaxEditor.Addons.Dynamic;
using ActiproSoftware.WinUICore.Commands;
using FenreRix.Engine.Shell;
using FenreRix.Engine.Shell.Host;
using FenreRix.Engine.Shared;
using FenreRix.PSLanguage;
using FenreRix.ScriptEditor.Shared.Debugger;
using FenreRix.ScriptEditor.Shared.Editor.Intellisense;
using FenreRix.ScriptEditor.Shared.Editor.Selection;
using FenreRix.ScriptEditor.Shared.Properties;
using FenreRix.UI.Controls.Base;
using FenreRix.VersionInfo;
using Clipboard = FenreRix.UI.Controls.Base.Utils;

namespace FenreRix.ScriptEditor.Shared {
    /// <summary>
    /// Editor control for PowerShell scripts that forwards every ILocker member to the owned
    /// PSSyntaxEditorLocker. Completion caches live in the static PSCommandISense, so whatever one
    /// instance caches is seen by every other instance in the process.
    /// </summary>
    public class PSSyntaxEditorControl : PGSyntaxEditor, ILocker, IComponent, IDisposable {
        #region Static Routed Fields

        /// <summary>
        /// Serves both as the layer key and as the indicator key for external breakpoints. Their
        /// indicators carry a List&lt;Guid&gt; in Tag, while the internal "Breakpoint" layer stores
        /// a single Guid per indicator.
        /// </summary>
        public const string ExternalBreakpointKey = "ExternalBreakpoint";

        /// <summary>
        /// Static backing delegate for HelpRequested, so a subscriber receives context-help
        /// requests from every editor instance, not only one.
        /// </summary>
        private static HelpRequestedHandler helpRequested;

        #endregion. Routed Fields

        #region enums

        /// <summary>
        /// DirtyStrong is 3, which includes bit 1 of DirtyLight, so a flag test for DirtyLight is
        /// true for both values.
        /// </summary>
        public enum ParseStatus {
                None = 0,

                DirtyLight = 1,

                DirtyStrong = 3,
            }

        /// <summary>
        /// Chooses which reflection path ShowNetClassMethodArgsISense takes; numbering starts at 1,
        /// so Constructor is 2 and InstanseMethod is 3.
        /// </summary>
        private enum ShowNetClassMethodArgsISenseType {
            StaticMethod = 1, Constructor, InstanseMethod
        }

        /// <summary>
        /// Positions in the image list assigned to the member list in InitializeComponent; every
        /// member-list item created in this class picks its icon by one of these values.
        /// </summary>
        private enum ImageIndex {
            Declaration = 15,
            Operator = 20,
            Drive = 22,
            Type = 26,
            Enum = 50,
            Keyword = 51,
            Property = 54
        }

        private delegate void SetLayerDelegate(string layerKey, int lineIndex);

        #endregion enums

        #region private fields

        /// <summary>
        /// Target of every explicit ILocker member at the end of the class; created once in the
        /// constructor and never replaced.
        /// </summary>
        PSSyntaxEditorLocker _locker;

        /// <summary>
        /// Gates the syntax-check timer in OnDocumentTextChanged; UpdateParsingEnabled keeps it
        /// equal to ParsingEnabled.
        /// </summary>
        private bool _autoSyntaxCheck;
        /// <summary>
        /// When set, Tab opens completion instead of inserting a tab (see OnKeyDown).
        /// </summary>
        private bool _tabCompleteMode;
        /// <summary>
        /// When set, clicks in the indicator margin toggle breakpoints or move the caret instead of
        /// falling through to text handling.
        /// </summary>
        private bool _setBreakPointsOnIndicatorMarginClick;
        private FileSystemWatcher _fileWatcherReference = null;
        /// <summary>
        /// Completion list owned by this editor; LostFocus aborts it only when neither the editor
        /// nor the list holds focus.
        /// </summary>
        private ISenseList _isenseList = null;
        /// <summary>
        /// Fixed at construction; when false, _selectionManager stays null and every use of it is
        /// guarded by this flag.
        /// </summary>
        private readonly bool _enableHighlighting;
        private SelectionManager _selectionManager;
        /// <summary>
        /// One-shot timer, created on the first text change and re-armed on later ones. Its
        /// callback runs on a thread-pool thread, not the UI thread.
        /// </summary>
        private System.Threading.Timer _autoSyntaxCheckTimer;
        /// <summary>
        /// Shared by all instances; filled once from the editor's reflection image list the first
        /// time any instance initializes.
        /// </summary>
        private static ImageList s_imageList;
        private bool _suppressOnMouseHoverTooltips;
        /// <summary>
        /// Holds the bare file name of the last non-empty Filename; clearing Filename leaves the
        /// old value in place.
        /// </summary>
        private string _title = String.Empty;

        #endregion private fields

        /// <summary>
        /// Passing enableHighlighting as false turns off double-click token highlighting and leaves
        /// _selectionManager null. InitializeComponent runs first, before the handlers, ISenseList
        /// and locker exist.
        /// </summary>
        public PSSyntaxEditorControl(bool enableHighlighting = true) {
            InitializeComponent();

            FontChanged += PSSyntaxEditorControl_FontChanged;
            GotFocus += PSSyntaxEditorControl_GotFocus;
            LostFocus += PSSyntaxEditorControl_LostFocus;

            // ISenseList needs the editor instance to position and fill itself.
            _isenseList = new ISenseList(this);

            SetResourceStringsForBuiltinDialoges();

            _locker = new PSSyntaxEditorLocker(this);

            // Sets ReadOnly to true and back, so the final assignment is a real change from true
            // to false rather than a repeat of the current value.
            ReadOnly = true;
            ReadOnly = false;

            //add Ctrl-F6/Ctrl-Shift-F6 (companion to F6/Shift-F6) since Ctrl-Tab/Ctrl-Shift-Tab used for switching tabs
            CommandLinks.Add(new CommandLink(new SelectNextView(), new KeyBinding(ActiproSoftware.WinUICore.Input.ModifierKeys.Control, Keys.F6)));
            // Ctrl+Shift+F6 goes to the previous view, paired with Ctrl+F6 for the next view on
            // the line above.
            CommandLinks.Add(new CommandLink(new SelectPreviousView(), new KeyBinding(ActiproSoftware.WinUICore.Input.ModifierKeys.ControlShift, Keys.F6)));

            _enableHighlighting = enableHighlighting;
            // Only with highlighting on is there a selection manager to clear or update on mouse
            // events.
            if (_enableHighlighting) {
                _selectionManager = new SelectionManager(this);
            }
        }

        /// <summary>
        /// Called from the constructor before any field set later there exists, so it only touches
        /// base-class and static state.
        /// </summary>
        protected override void InitializeComponent() {
            base.InitializeComponent();

            UserMarginVisible = false;

            MinimumDisplayLineHeight = 1;
            BracketHighlightingVisible = true;

            ReadOnly = false;
            Script = null;
            TabIndex = 17;
            WordWrapping = false;
            IndicatorMarginBreakPointsOnClick = true;
            IsDirtyParsing = true;
            IsMarkable = true;

            if (s_imageList == null) {
                s_imageList = SyntaxEditor.ReflectionImageList;
            }

            IntelliPrompt.MemberList.ImageList = s_imageList;

            IntelliPrompt.MemberList.CaseSensitiveMatch = false;
            IntelliPrompt.MemberList.MatchBasedOnItemPreText = true;
        }

        /// <summary>
        /// Installs the PowerShell dynamic language into Document. The Language property casts
        /// Document.Language, so it is usable only after this has run.
        /// </summary>
        protected override void LoadLanguage() {
            PowerShellDynamicSyntaxLanguage.InitDocWithSyntax(Document);
        }

        public override SupportedLanguage SupportedLanguage {
            get { return SupportedLanguage.PowerShellScripts; }
        }

        #region Public Methods

        /// <summary>
        /// With forcePSCommandFactoryInit true, the shared command, type and WMI class data is
        /// reloaded even if it is already initialized; with false, it is loaded only the first
        /// time. The parameterless overload always forces the reload.
        /// </summary>
        public void Initialize(bool forcePSCommandFactoryInit) {
            if (forcePSCommandFactoryInit) {
                PSCommandISense.Initialize(MonadCommandFactory.AllCommands, MonadCommandFactory.LoadedTypes, MonadCommandFactory.WMIClasses);
            } else if (!PSCommandISense.Initialized) {
                PSCommandISense.Initialize(MonadCommandFactory.AllCommands, MonadCommandFactory.LoadedTypes, MonadCommandFactory.WMIClasses);
            }

            // Parsing is switched on before the language is loaded; UpdateParsingEnabled may later
            // switch it off by file extension.
            ParsingEnabled = true;
            LoadLanguage();
            // Lets '-' be typed without closing the member list, so hyphenated names such as
            // cmdlet verbs and parameters can be filtered by typing.
            IntelliPrompt.MemberList.AllowedCharacters.Add('-');
            BracketHighlightingInclusive = true;
            // Raised after the language is in place so provider-dependent data is refreshed
            // against it.
            PSCommandISense.InvokePSProviderItemsChanged();
        }

        public void Initialize() {
            // Always forces the shared command data to reload, which costs more than
            // Initialize(false) when another editor has already loaded it.
            Initialize(true);
        }

        #endregion

        #region Public Properties

        public bool IsMarkable { get; set; }

        /// <summary>
        /// Keeps the line-number margin font equal to the control font whenever the font changes.
        /// </summary>
        protected void PSSyntaxEditorControl_FontChanged(object sender, EventArgs e) {
            LineNumberMarginFont = Font;
        }

        /// <summary>
        /// is a full parse of the text required 
        /// </summary>
        public bool IsDirtyParsing { get; set; }

        #endregion

        #region Методы

        /// <summary>
        /// Debugger ScriptResumed event handler update UI after script debug state changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void Debugger_ScriptResumed(object sender, TypedEventArgs<SEPosition> e) {
            // Raised on the runspace's thread; the mark is cleared on the UI thread.
            if (InvokeRequired) {
                // Invoke is synchronous, so the debugger's thread waits until the UI thread has
                // cleared the mark.
                Invoke(new EventHandler<TypedEventArgs<SEPosition>>(Debugger_ScriptResumed), sender, e);
                return;
            }
            // Clears the current-statement mark on resume, using the same line correction as
            // suspend, for positions in this document only.
            if (!_isDisposing && e.Value.Document == Document && e.Value.Line >= 0 && e.Value.Offset >= 0 &&
                e.Value.Offset <= Document.Length) { // Set for CUrrentStatement Indicator
                // Receives the end line from CorrectLine, which needs an out argument; only the
                // corrected begin line is used below.
                int endBPLine; // Fix position & line to show CurrentStatement - when setting BP at CMD Line

                // with Backquote Line.
                if (PSSyntaxEditorScriptPreprocessor.IsOffsetBreakPointAllowed(e.Value.Document, e.Value.Offset,
                    out var beginLine, out var endLine)) {
                    // CorrectLine moves the line past a leading backtick continuation line, so the
                    // line cleared here is the same one that ScriptSuspended marked.
                    CorrectLine(e, beginLine, endLine, out var newBeginLine, out endBPLine);
                    ClearCurrentLineIndicator(newBeginLine);
                }
            }
        }

        /// <summary>
        /// Debugger ScriptSuspended event handler update UI after script debug state changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void Debugger_ScriptSuspended(object sender, TypedEventArgs<SEPosition> e) {
            // Raised on the runspace's thread; the mark is set on the UI thread.
            if (InvokeRequired) {
                // Synchronous hand-off to the UI thread; the debugger's thread blocks until the
                // mark is set and the line is scrolled into view.
                Invoke(new EventHandler<TypedEventArgs<SEPosition>>(Debugger_ScriptSuspended), sender, e);
                return;
            }

            // The position must belong to this document, lie within its text, and be an offset at
            // which a breakpoint is allowed; the last check also yields the statement's begin and
            // end offsets.
            if (!_isDisposing && e.Value.Document == Document && e.Value.Offset >= 0 && e.Value.Offset <= Document.Length &&
                PSSyntaxEditorScriptPreprocessor.IsOffsetBreakPointAllowed(e.Value.Document, e.Value.Offset, out var beginLine, out var endLine) // Set for CUrrentStatement Indicator
            ) {
                // Fix position & line to show CurrentStatement - when setting BP at CMD Line  with Backquote Line.
                beginLine = CorrectLine(e, beginLine, endLine, out var newBeginLine, out var newEndLine);

                // Both ends are scrolled into view so a multi-line statement is shown.
                // EnsureLineVisible also calls GoToLine, so the caret ends on the end line.
                EnsureLineVisible(newBeginLine);
                EnsureLineVisible(newEndLine);

                // The indicator spans the statement's offsets, not the whole line, and is added
                // only if the corrected begin line is not empty.
                SetCurrentLineIndicator(newBeginLine, beginLine, endLine);
            }
        }

        private int CorrectLine(TypedEventArgs<SEPosition> e, int beginOffset, int endOffset, out int lineIndex,
            out int endBPLine) {
            lineIndex = e.Value.Line;
            // The statement's last line; the correction applies only when it differs from the
            // reported line.
            endBPLine = Document.OffsetToPosition(endOffset).Line;
            if (lineIndex != endBPLine &&
                PSSyntaxEditorScriptPreprocessor.IsBackTickLine(Document, beginOffset)) {
                // Jumps to the offset just after the current line's end, i.e. the start of the
                // continued line.
                beginOffset = Document.Lines[lineIndex].EndOffset + 1;
                ++lineIndex;
            }

            return beginOffset; // return begin debug/BreakPoint current line 
        }

        /// <summary>
        /// Debugger ScriptStarted event handler update UI after script debug state changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void Debugger_ScriptStarted(object sender, EventArgs e) {
            //PS object cache from any previous run are cleared
            if (Language != null)
                Language.ClearExpandPropertyCache();
        }

        /// <summary>
        /// Debugger ScriptFailed event handler update UI after script debug state failed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void Debugger_ScriptFailed(object sender, PipelineStateInfoEventArgs e) {
            if (!_isDisposing) {
                // The sender must be a ScriptDebuggerBase, because its State is read directly.
                var dbg = sender as ScriptDebuggerBase;

                // When the debugger is stopped at a break, the editor is left as it is; otherwise
                // editing is re-enabled and the failing line is shown.
                if (dbg.State != ShellExecutingState.Break) {
                    ReadOnly = false;

                    // Bounds check on the reported line, because MarkErrorText indexes
                    // Document.Lines with it directly.
                    if (e.LineNumber >= 0 && e.LineNumber < Document.Lines.Count) {
                        EnsureLineVisible(e.LineNumber);
                        try {
                            // Marking errors are swallowed so the failure handler itself never
                            // throws back into the debugger.
                            MarkErrorText(e);
                        }
                        catch {}
                    }
                }
            }
        }

        /// <summary>
        /// Debugger ScriptCompleted event handler update UI after script debug state completed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void Debugger_ScriptCompleted(object sender, EventArgs e) {
            // Raised on the pipeline's thread; the mark is cleared on the UI thread.
            if (InvokeRequired) {
                // BeginInvoke is asynchronous, unlike the other debugger handlers, so the
                // pipeline's thread does not wait; this is why disposal is checked again once the
                // call runs.
                BeginInvoke(new EventHandler(Debugger_ScriptCompleted), sender, e);
                return;
            }

            if (!IsDisposed && !_isDisposing) {
                ReadOnly = false;
                // Clears every current-statement mark in the document, whatever line it is on.
                var la = Document.SpanIndicatorLayers["Current statement"];
                if (la != null)
                    la.Clear("Current statement");
            }
        }

        /// <summary>
        /// Exports the current document text to a file as HTML, giving full formatting control.
        /// </summary>
        /// <param name="path">The path to export the document to.</param>
        /// <param name="exportType">The amount of formatting to include.</param>
        /// <param name="lineTerminator">The line terminator to use.</param>
        public void ExportFileAsHtml(string path, HtmlExportType exportType,
            LineTerminator lineTerminator) {
            // Exports with no explicit title.
            ExportFileAsHtml(path, exportType, lineTerminator, null);
        }

        /// <summary>
        /// Exports the current document text to a file as HTML, giving full formatting control (and title).
        /// </summary>
        /// <param name="path">The absolute path to export the document to.</param>
        /// <param name="exportType">The amount of formatting to include.</param>
        /// <param name="lineTerminator">The line terminator to use.</param>
        /// <param name="title">Use this to explicitly specify a title for the document.  The title is only output for <see cref="F:ActiproSoftware.SyntaxEditor.HtmlExportType.IncludeAll" />.</param>
        public void ExportFileAsHtml(string path, HtmlExportType exportType,
            LineTerminator lineTerminator, string title) {
            Document.SaveFileAsHtml(path, exportType, lineTerminator, title);
        }

        /// <summary>
        /// Exports the current document text to a file as RTF.
        /// </summary>
        /// <param name="path">The path to export the document to.</param>
        /// <param name="font">The font to use for formatting.</param>
        /// <param name="lineTerminator">The line terminator to use.</param>
        public void ExportFileAsRtf(string path, Font font, LineTerminator lineTerminator) {
            Document.SaveFileAsRtf(path, font, lineTerminator);
        }

        /// <summary>
        /// Property cahge event handler for <see cref="PSSyntaxEditorControl.Filename"/> property 
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e) {
            // Filename changes update the title and parsing settings before the event is passed on
            // to the base class.
            if (String.Equals(e.PropertyName, "Filename"))
                OnFileNameChanged();
            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// Loads the specified file into the control.
        /// </summary>
        /// <param name="filename">The path to open.</param>
        /// <param name="fileStream">The stream to read from.</param>
        /// <param name="encoding">The <see cref="Encoding" /> of the document.</param>
        protected override void InternalLoadFile(string filename, Stream fileStream,
            Encoding encoding) {
            base.InternalLoadFile(filename, fileStream, encoding);
            // A freshly loaded file has just been parsed by the base load, so no full reparse is
            // pending.
            IsDirtyParsing = false;

            // Collapses #region blocks in the loaded file. It calls the recursive overload
            // directly, so, unlike the public overload, the root node is not forced open first.
            CloseAllRegionOutlining(Document.Outlining.RootNode);
        }

        /// <summary>
        /// Expands the root node first so that only nested "RegionBlock" nodes end up collapsed,
        /// then collapses those at every depth.
        /// </summary>
        public void CloseAllRegionOutlining() {
            OutliningNode node = Document.Outlining.RootNode;
            if (node != null) {
                node.Expanded = true;
            }

            CloseAllRegionOutlining(node);
        }

        /// <summary>
        /// Depth-first: each "RegionBlock" node at any depth is collapsed, and the walk still
        /// descends into collapsed nodes, so nested regions are closed too. A null root does
        /// nothing.
        /// </summary>
        private void CloseAllRegionOutlining(OutliningNode root) {
            if (root == null) return;
            foreach (OutliningNode node in root) {
                if (node.ParseData.Key == "RegionBlock") {
                    node.Expanded = false;
                }
                CloseAllRegionOutlining(node);
            }
        }

        /// <summary>
        /// Imports various code snippets and replaces current editor text.
        /// </summary>
        public void InsertSnippet() {
            InsertSnippet(null);
        }

        /// <summary>
        /// Read-only editors ignore the request. A null or empty branch uses the snippet root;
        /// otherwise the branch is a subfolder, e.g. "VBScript" gives PGSnippetPath\VBScript. Any
        /// failure, such as a missing folder, is swallowed.
        /// </summary>
        public void InsertSnippet(string snippetsBranch) {
            if (!ReadOnly) {
                try {
                    var root = PSSyntaxEditorSnippetProvider.CreateSnippetFolder(
                        String.IsNullOrEmpty(snippetsBranch)
                            ? ProductFolder.PGSnippetPath
                            : Path.Combine(ProductFolder.PGSnippetPath, snippetsBranch));

                    // The popup inserts at the caret and offers only expansion snippets.
                    IntelliPrompt.CodeSnippets.ShowInsertSnippetPopup(Caret.Offset, Resources.PROMPT_SNIPP_INSERT, root,
                        CodeSnippetTypes.Expansion);
                }
                catch {}
            }
        }

        /// <summary>
        /// Raise the PSContextHelpEvent with the word under cursor if has any
        /// </summary>
        public bool RaisePSContextHelpForIdetifiers() {
            // Returns false when nobody listens to HelpRequested or when no word covers the caret.
            if (helpRequested != null) {
                var ts = Document.GetTextStream(Caret.Offset);
                // When the caret sits on a line terminator or at the document end, the stream is
                // read one character back, so the line taken is the one the caret follows.
                if (Caret.Offset > 0) {
                    if (ts.Token.Key == "LineTerminatorToken" || ts.Token.Key == "DocumentEndToken") {
                        ts = Document.GetTextStream(Caret.Offset - 1);
                    }
                }

                var lineText = ts.DocumentLine.Text;
                // Zero-based caret column in the line, compared against Regex match indexes, which
                // are also zero-based.
                var carretPosInLine = Caret.Offset - ts.DocumentLine.StartOffset;

                // Matches words of two or more letters, digits or hyphens, ignoring case, so
                // hyphenated command names match as one word.
                MatchCollection mc = Regex.Matches(ts.DocumentLine.Text, "[a-z0-9][a-z0-9-]+", RegexOptions.IgnoreCase);
                foreach (Match m in mc) {
                    // Both ends are inclusive, so a caret just after the last character still
                    // counts. Example: on "Get-Item $x" with the caret at column 8, the match
                    // "Get-Item" has Index 0 and Length 8; 8 <= 8 holds, so help is raised for
                    // "Get-Item".
                    if (carretPosInLine >= m.Index && carretPosInLine <= m.Index + m.Length) {
                        helpRequested.Invoke(this, m.Value);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Raise the PSContextHelpEvent with the command that currntly is pointed by cursor 
        /// </summary>
        public bool RaisePSContextHelp() {
            // Resolves a command name in three steps: the token at the caret, then the token just
            // before it, then the nearest preceding cmdlet as found by the language. Returns false
            // when no subscriber exists or nothing resolves.
            if (helpRequested != null) {
                var ts = Document.GetTextStream(Caret.Offset);
                if (Caret.Offset > 0) {
                    if (ts.Token.Key == "LineTerminatorToken" || ts.Token.Key == "DocumentEndToken") {
                        ts = Document.GetTextStream(Caret.Offset - 1);
                    }
                }

                IToken token;

                var key = ts.Token.Key;

                // A cmdlet or reserved word at the caret is used directly in the else branch
                // below.
                if (key != "CmdletToken" && key != "ReservedWordToken") {
                    StringCollection cmdletParams;
                    // ReadTokenReverse steps the stream one token back; if that token is a cmdlet
                    // or reserved word, it is the help subject.
                    if (ts.ReadTokenReverse() != null) {
                        if (ts.Token.Key == "ReservedWordToken" || ts.Token.Key == "CmdletToken") {
                            token = ts.Token;
                            helpRequested.Invoke(this, Document.GetTokenText(token));
                            return true;
                        }
                    }

                    // Falls back to the language's search for the cmdlet whose arguments contain
                    // this offset, e.g. a caret inside "-Path" of "Get-ChildItem -Path" yields
                    // Get-ChildItem.
                    token = Language.GetPreviousCmdletToken(ts.Offset, out cmdletParams);

                    if (token != null) {
                        helpRequested.Invoke(this, Document.GetTokenText(token));
                        return true;
                    }
                }
                else {
                    helpRequested.Invoke(this, Document.GetTokenText(ts.Token));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears the dirty flag after parsing, so a later non-forced call returns at once until
        /// the text is marked dirty again.
        /// </summary>
        public void ReparseText(bool bForce, bool bLightParsing) {
            _ReparseText(bForce, bLightParsing);
            IsDirtyParsing = false;
        }

        /// <summary>
        /// Light parsing only re-tokenizes, and only for the PowerShell dynamic language. Any other
        /// case, including a light request under another language, falls through to a full
        /// Document.Reparse.
        /// </summary>
        public void _ReparseText(bool bForce, bool bLightParsing) {
            using (new GlobalTimeLogger("_ReparseText")) {
                // Read as (not dirty and not forced) or no document; a null Document returns even
                // when bForce is set.
                if (!IsDirtyParsing && !bForce || Document == null) {
                    return;
                }

                if (Document.Language is PowerShellDynamicSyntaxLanguage) {
                    Language.ClearNetMethodPathCache(); //Workaround - Hashtable does not rebuild in timely manner (issue may be related to setting HashtableResetOnTextChange="false" in xml file). This call will force to clear hash table dirrectly

                    if (bLightParsing) {
                        //try light parsing cases first
                        ((PowerShellDynamicSyntaxLanguage) Document.Language).UpdateTokens(Document.Tokens);
                        // The early return leaves the timing scope, so only light parsing is
                        // timed; the heavy reparse below runs outside the logger.
                        return;
                    }
                }
            }

            //Heavy parsing
            Document.Reparse();
        }

        /// <summary>
        /// Adds to and removes from the static delegate, so subscriptions outlive any one editor
        /// until removed.
        /// </summary>
        public static event HelpRequestedHandler HelpRequested {
            add { helpRequested += value; }
            remove { helpRequested -= value; }
        }

        /// <summary>
        /// Gets the text of the document as HTML.
        /// </summary>
        /// <returns>The text as HTML.</returns>
        public string TextAsHtml {
            get {
                // HTML with CSS classes and CRLF line ends; GetHTMLTitle supplies the title.
                return Document.GetTextAsHtml(HtmlExportType.IncludeCssClasses,
                    LineTerminator.CarriageReturnNewline, GetHTMLTitle());
            }
        }

        /// <summary>
        /// Gets the text of the document as RTF.
        /// </summary>
        /// <returns>The text as RTF.</returns>
        public string TextAsRtf {
            get {
                // Uses the control's current Font and CRLF line ends.
                return Document.GetTextAsRtf(Font, LineTerminator.CarriageReturnNewline);
            }
        }

        /// <summary>
        /// Shows the ISense memberlist
        /// </summary>
        public void ShowISense() {
            // Does nothing on a read-only editor; the same check is repeated inside
            // ProcessCtrlSpaceAutoComplete.
            if (!ReadOnly)
                ProcessCtrlSpaceAutoComplete();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Script text of the document 
        /// </summary>
        public MonadScriptBlock Script {
            get {
                // Empty text maps to null rather than an empty script block, and a null assignment
                // maps back to empty text.
                return string.IsNullOrEmpty(Text)
                    ? null
                    : new MonadScriptBlock(Text);
            }
            // The string cast relies on MonadScriptBlock's explicit conversion to string.
            set { Text = value == null ? string.Empty : (string)value; }
        }

        /// <summary>
        /// Collects, from the tokens of this document, the variables that the shared variable table
        /// knows about. The key is the display name and the value the shared PSObject. A variable
        /// written several times appears once, and the result is empty when the shared table is
        /// null.
        /// </summary>
        public IDictionary<string, PSObject> LocalVariables {
            get {
                var localVariables = new Dictionary<string, PSObject>();
                var allVariables = PSCommandISense.PSVariables;

                if (allVariables != null) {
                    foreach (IToken token in Document.Tokens) {
                        if (token.Key == "VariableToken" || token.Key == "PSAutoVars") {
                            var variableName = Document.GetTokenText(token);
                            var displayVariableName = PowerShellDynamicSyntaxLanguage.GetDisplayNameVariable(variableName);
                            // The display name is taken before normalizing; the normalized name is
                            // the key into the shared table, and the display name is the key into
                            // the result.
                            variableName = PowerShellDynamicSyntaxLanguage.GetNormalizedVariableName(variableName);
                            if (allVariables.ContainsKey(variableName) && !localVariables.ContainsKey(displayVariableName)) {
                                localVariables.Add(displayVariableName, allVariables[variableName]);
                            }
                        }
                    }
                }

                return localVariables;
            }
        }

        /// <summary>
        /// turns automatic syntax checking on or off
        /// </summary>
        public bool AutoCheckSyntax {
            get { return _autoSyntaxCheck; }
            // Turning checking off disposes any pending timer so no check runs later; turning it
            // on starts nothing until the next text change.
            set {
                _autoSyntaxCheck = value;
                if (!_autoSyntaxCheck && _autoSyntaxCheckTimer != null) {
                    _autoSyntaxCheckTimer.Dispose();
                    _autoSyntaxCheckTimer = null;
                }
            }
        }

        /// <summary>
        /// turns power shell tab - complete mode on or off
        /// </summary>
        public bool TabCompleteMode {
            get { return _tabCompleteMode; }
            set { _tabCompleteMode = value; }
        }

        public bool IndicatorMarginBreakPointsOnClick {
            get { return _setBreakPointsOnIndicatorMarginClick; }
            set { _setBreakPointsOnIndicatorMarginClick = value; }
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// Comments the selection.
        /// </summary>
        public override void CommentSelection() {
            // Uses the PowerShell line comment character on each selected line.
            SelectedView.CommentLines("#");
        }

        /// <summary>
        /// Uncomments the selection.
        /// </summary>
        public override void UnCommentSelection() {
            SelectedView.UncommentLines("#");
        }

        /// <summary>
        /// Suppresses token tooltips only; the syntax-error tooltip in OnViewMouseHover is still
        /// shown.
        /// </summary>
        public bool SuppressOnMouseHoverTooltips {
            get { return _suppressOnMouseHoverTooltips; }
            set { _suppressOnMouseHoverTooltips = value; }
        }

        /// <summary>
        /// Copy Selection as HTML
        /// </summary>
        public void CopyAsHTML() {
            // With no selection, the whole document is copied as full HTML; a selection is
            // exported alone and wrapped in <pre>.
            string html = string.Empty;

            if (SelectedView.Selection.Length > 0) {
                html = "<pre>" + Document.GetSubstringAsHtml(HtmlExportType.ExportSelection, SelectedView.Selection.FirstOffset,
                            SelectedView.Selection.Length, LineTerminator.CarriageReturnNewline,
                            GetHTMLTitle()) + "</pre>";
            }
            else {
                html = TextAsHtml;
            }

            // Clipboard is an alias for Utils in this file, so this is Utils.SetClipboardText.
            Clipboard.SetClipboardText(html);
        }


        /// <summary>
        /// Copy Selection as RTF
        /// </summary>
        public void CopyAsRTF() {
            // Same rule as CopyAsHTML: the selection if there is one, otherwise the whole
            // document, as RTF in the control font.
            string rtf = string.Empty;

            if (SelectedView.Selection.Length > 0) {
                rtf = Document.GetSubstringAsRtf(Font, SelectedView.Selection.FirstOffset, SelectedView.Selection.Length, LineTerminator.CarriageReturnNewline);
            }
            else {
                rtf = TextAsRtf;
            }

            Clipboard.SetClipboardText(rtf);
        }

        #endregion

        #region static routine

        /// <summary>
        /// Wraps the raw runspace so the shared provider completion data can be read through
        /// IMonadHostRunspace.
        /// </summary>
        public static void InitializeProviderISense(Runspace rs) {
            IMonadHostRunspace mhr = new MonadHostRunspace(rs);
            PSCommandISense.InitializeProviderISense(mhr);
        }

        /// <summary>
        /// Reloads the shared command data, attaches the debugger manager as a variables source,
        /// then initializes providers. The shell must implement IMonadHostRunspace or the cast
        /// throws InvalidCastException.
        /// </summary>
        public static void InitializeProviderISense(IShellPart shell, IVariablesProvider debuggerManager) {
            PSCommandISense.Initialize(MonadCommandFactory.AllCommands, MonadCommandFactory.LoadedTypes, MonadCommandFactory.WMIClasses);
            PSCommandISense.InitializeWithDebuggerManager(debuggerManager);
            PSCommandISense.InitializeProviderISense((IMonadHostRunspace)shell);
        }

        /// <summary>
        /// Refresh configured icons list to init host specifics 
        /// </summary>
        public void SyntaxLanguageChanged() {
            // Lets the language refresh its configuration, such as its icons, after the host has
            // changed.
            Language.OnChanged();
        }

        private string GetHTMLTitle() {
            // The format string from VersionInfo is filled with a fixed application name.
            string appTitle = string.Format(VersionInfo.Version.ScriptEditorWindowTitle, "PowerGUI");
            // An empty Title gives the untitled resource name; otherwise only the file-name part
            // of Title is used.
            return (String.IsNullOrEmpty(this.Title)) ? Resources.FILENAME_Untitled + " - " + appTitle : Path.GetFileName(this.Title) + " - " + appTitle;
        }

        private void OnFileNameChanged() {
            // The title is updated only for a non-empty name; parsing is re-evaluated either way,
            // and an empty name turns parsing on.
            if (!string.IsNullOrEmpty(this.Filename)) {
                _title = Path.GetFileName(this.Filename);
            }
            UpdateParsingEnabled(Filename);
        }

        protected override void UpdateParsingEnabled(string filename) {
            // Empty names enable parsing; otherwise the extension is compared in lower case.
            // Example: "Build.PS1" gives ".ps1" and parsing stays on, while "notes.txt" turns it
            // off. Turning it off also disables AutoCheckSyntax, which disposes the timer.
            ParsingEnabled = String.IsNullOrEmpty(filename) || (new[] {".ps1", ".psd1", ".psm1"}.Contains(Path.GetExtension(filename).ToLower()));
            AutoCheckSyntax = ParsingEnabled;
        }

        #endregion. static routine

        #region internal fields

        internal int LastOffset {
            // End offset of the last line; Document must have at least one line.
            get { return Document.Lines[Document.Lines.Count - 1].EndOffset; }
        }

        protected override void OnDocumentTextChanging(DocumentModificationEventArgs e) {
            if (e.Modification.Type == DocumentModificationType.Typing && e.Modification.InsertedText.Contains("`")) {
                var pattern = e.Modification.InsertedText;
            }
            base.OnDocumentTextChanging(e);
        }

        #endregion internal fields

        #region Disposing

        protected override void Dispose(bool disposing) {
            // Managed resources are released only on an explicit Dispose, before the base class
            // tears down the document.
            if (disposing && _selectionManager != null) {
                _selectionManager.Close();
            }
            if (disposing && _autoSyntaxCheckTimer != null) {
                _autoSyntaxCheckTimer.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override void OnDocumentTextChanged(DocumentModificationEventArgs e) {
            // Any edit removes the old error mark at once; a new one appears only after the next
            // check finds an error.
            ClearSyntaxErrorIndicator();
            if (_autoSyntaxCheck) {
                if (_autoSyntaxCheckTimer != null) {
                    // One-shot re-arm: each edit pushes the check to 1000 ms after the latest
                    // change. Typing at t = 0, 400 and 900 ms runs a single check near 1900 ms.
                    _autoSyntaxCheckTimer.Change(1000, Timeout.Infinite);
                }
                else {
                    // Created on the first edit with checking on; Timeout.Infinite keeps it from
                    // repeating.
                    _autoSyntaxCheckTimer = new System.Threading.Timer(AutoCheckSyntaxM, null, 1000, Timeout.Infinite);
                }
            }
            base.OnDocumentTextChanged(e);
        }

        internal void ClearSyntaxErrorIndicator() {
            // Removes only the indicators under the "Syntax error" key; other layers are
            // untouched.
            var la = Document.SpanIndicatorLayers["Syntax error"];
            if (la != null)
                la.Clear("Syntax error");
        }

        #endregion Disposing

        #region internal members

        internal ISenseList ISenseList {
            get { return _isenseList; }
        }

        /// <summary>
        /// Runs on the timer thread. Any parse failure is turned into a syntax-error indicator,
        /// marked on the UI thread. Every other exception is swallowed so the timer thread never
        /// throws.
        /// </summary>
        private void AutoCheckSyntaxM(object o) {
            try {
                if (Document != null) {
                    // Parses the current Text without running it; any parse error arrives as a
                    // RuntimeException.
                    PSSyntaxEditorScriptPreprocessor.CheckScript(Text);
                }
            }
            catch (RuntimeException poShEr) {
                int lineNum = 1, lineOff = 1;
                if (poShEr.ErrorRecord.InvocationInfo != null) {
                    lineNum = poShEr.ErrorRecord.InvocationInfo.ScriptLineNumber;
                    lineOff = poShEr.ErrorRecord.InvocationInfo.OffsetInLine;
                }

                // The message is built from two resource formats joined, filled with line, offset,
                // message, a newline and an empty string.
                string sErr = String.Format(Resources.SCRIPT_PARSE_ERROR_MSG + Resources.SCRIPT_ERROR_MSG_LINE,
                        lineNum, lineOff, poShEr.Message, "\n", string.Empty);

                var eParse = new PipelineStateInfoEventArgs(sErr, string.Empty, lineNum - 1, lineOff);
                try {
                    // MarkErrorText marshals itself to the UI thread; a failure there is swallowed
                    // so the timer thread never throws.
                    MarkErrorText(eParse);
                }
                catch {}
            }
            catch {}
        }

        #region ToggleBreakpoint

        /// <summary>
        ///  Uses as placeholder for the incoming ToggleBreakpoint event (raises up from syntax editor)
        /// </summary>
        public event ToggleBreakpointEventHandler ToggleBreakpoint;

        /// <summary>
        /// Copies the delegate first so a handler removed between the null check and the call
        /// cannot cause a null invocation.
        /// </summary>
        protected virtual void OnToggleBreakpoint(ToggleBreakpointEventArgs eventArgs) {
            var handler = ToggleBreakpoint;
            if (handler != null) {
                handler(this, eventArgs);
            }
        }

        #endregion ToggleBreakpoint

        public void CreateEmptyTempFile() {
            // The base assigns TempFileName; a file is created only while the document has no
            // Filename.
            AssignTempName();
            if (String.IsNullOrEmpty(Filename)) {
                try {
                    // An existing temp file is left as it is; otherwise an empty file is created
                    // and closed at once under the current Windows identity. All failures are
                    // ignored.
                    if (!File.Exists(TempFileName)) {
                        var ctxId = WindowsIdentity.GetCurrent();
                        using (ctxId.Impersonate()) {
                            using (var item = File.Create(TempFileName)) { }
                        }
                    }
                }
                catch (Exception) {}
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// handler for the views mouse down events
        /// </summary>
        /// <param name="e">The <see cref="ActiproSoftware.SyntaxEditor.EditorViewMouseEventArgs"/> instance containing the event data.</param>
        protected override void OnViewMouseDown(EditorViewMouseEventArgs e) {
            // Any click clears the double-click token highlight before anything else runs.
            if (_enableHighlighting) {
                _selectionManager.Clear();
            }
            // Margin clicks are taken over only when margin toggling is on; every other click goes
            // to the text branch.
            if (_setBreakPointsOnIndicatorMarginClick &&
                e.HitTestResult.Target == SyntaxEditorHitTestTarget.IndicatorMargin) {
                switch (e.Button) {
                    case MouseButtons.Left: {
                            // The breakpoint is requested at the start offset of the clicked
                            // display line; subscribers decide whether to add or remove it.
                            var eventArgs = new ToggleBreakpointEventArgs(this, e.HitTestResult.DisplayLine.StartOffset, true);
                            OnToggleBreakpoint(eventArgs);
                            break;
                        }
                    case MouseButtons.Right: {
                            // A right click in the margin moves the caret to column 0 of the
                            // clicked document line.
                            var docPos = new DocumentPosition(e.HitTestResult.DisplayLine.DocumentLineIndex, 0);
                            Caret.Offset = Document.PositionToOffset(docPos);
                            break;
                        }
                }
            }
            else {
                // Select a whole line by a triple-click action, highlight a token by a double click
                if (e.HitTestResult.Target == SyntaxEditorHitTestTarget.Text &&
                    e.Button == MouseButtons.Left) {
                    // Triple click selects the whole line, and Cancel stops the base class from
                    // changing the selection again.
                    if (e.Clicks == 3 && e.HitTestResult.DocumentLine != null) {
                        SelectedView.Selection.SelectRange(e.HitTestResult.DocumentLine.TextRange);
                        e.Cancel = true;
                    }
                    else if (_enableHighlighting && e.Clicks == 2 && e.HitTestResult.Token != null) {
                        // A double click on a token asks the selection manager to highlight it.
                        _selectionManager.UpdateSelection(e.HitTestResult.Token);
                    }
                }
            }

            base.OnViewMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            // Dragging with the left button drops any token highlight, since a new selection is
            // being made.
            if (_enableHighlighting && e.Button == MouseButtons.Left) {
                _selectionManager.Clear();
            }

            base.OnMouseMove(e);
        }

        protected override void OnTriggerActivated(TriggerEventArgs e) {
            // A trigger is ignored while a member list is already open, so it does not rebuild the
            // list under the user.
            if (IntelliPrompt.MemberList.Visible) {
                return;
            }

            IntelliPrompt.MemberList.Clear();
            IntelliPrompt.MemberList.MatchBasedOnItemPreText = true;
            IISenseCompleter isc = null; //inherit classes all CTRL + SPACE isens

            var ts = Document.GetTextStream(Caret.Offset);
            // Each trigger fills IntelliPrompt.MemberList or shows its own completer. Cases that
            // break fall to ISenseList.Show below, and cases that return skip both that and the
            // base handler.
            switch (e.Trigger.Key) {
                case "FilePathTrigger":
                case "FilePathTriggerBack":
                    isc = new PathCompleter(this, null);
                    // If no path matches, the case breaks and an empty list is shown below.
                    if (!((PathCompleter) isc).MatchPath())
                        break;
                    isc.Show();
                    return;
                case "CmdLetTrigger":
                    // Handles a '-' that follows a parameter start, operator or identifier token.
                    if (ts.PeekTokenReverse() != null && ts.PeekTokenReverse().Key != null && (ts.PeekTokenReverse().Key == "CmdletParamTokenStart" || ts.PeekTokenReverse().Key == "OperatorToken" || ts.PeekTokenReverse().Key == "IdentifierToken")) {
                        // An operator token other than a bare '-' lists operators without any
                        // prefix filter.
                        if (ts.Token.Key == "OperatorToken" && ts.TokenText != "-") {
                            PopulateMemberListWithOperators(String.Empty);
                        }
                        else {
                            StringCollection paramsNames = null;
                            StringCollection curParamsNames;
                            IToken lastCmdletToken = null;
                            var curCmdletToken = Language.GetPreviousCmdletToken(Caret.Offset - 1, out curParamsNames);
                            // Walks back from cmdlet to cmdlet until none is found, so
                            // lastCmdletToken ends as the earliest one in the chain and
                            // paramsNames holds that cmdlet's typed parameters.
                            while (curCmdletToken != null) {
                                lastCmdletToken = curCmdletToken;
                                paramsNames = curParamsNames;
                                curCmdletToken = Language.GetPreviousCmdletToken(curCmdletToken.StartOffset - 1, out curParamsNames);
                            }

                            if (lastCmdletToken != null) {
                                var cmdletName = Document.GetTokenText(lastCmdletToken);
                                PopulateMemberListWithCmdletsParams(cmdletName, paramsNames, String.Empty);
                                // The list is anchored at the token just before the caret, so
                                // typed text after '-' filters it.
                                ts = Document.GetTextStream(Caret.Offset - 1);
                                ISenseList.Show(ts.Token.StartOffset, ts.Token.Length);
                                return;
                            }
                            //need to check if we in switch, that uses switch insted of parameter
                            else if (ts.GoToPreviousToken() && IsSwitchStatementBehind(ts.Token.StartOffset)) {
                                PopulateMemberListWithSwitchOptions(String.Empty);
                            } else {
                                PopulateMemberListWithOperators("-");
                            }
                        }
                    }
                    else if (ts.PeekTokenReverse() != null && ts.PeekTokenReverse().Key == "CmdletTokenStart") {
                        // Steps back onto the start of the command name so CommandletsCompleter
                        // filters on the text already typed.
                        ts.ReadTokenReverse();
                        isc = new CommandletsCompleter(this, ts.TokenText, true);
                        isc.Show();
                        return; 
                    }
                    break;
                case "MethodParamsTrigger":
                    // Steps back over the '(' and any whitespace to reach the method name token.
                    ts.GoToPreviousToken();
                    ts.GoToPreviousNonWhitespaceToken();

                    if (ts.TokenText == "@") {
                        ts.GoToPreviousNonWhitespaceToken(); //some static methods can be splatted
                    }

                    // A method with a parent token is a member access: a static call on a type, a
                    // call on a variable, or a call on another expression. A token without a
                    // parent may be a constructor call.
                    if (ts.Token.ParentToken != null) {
                        if (ts.Token.Key == "NetClassStaticMethod") {
                            var type = Language.GetNetType(ts.Token);

                            if (ts.Token.ParentToken == null) {
                                break;
                            }

                            // The parent of a static method token holds the type text used as the
                            // signature.
                            var signature = Document.GetTokenText(ts.Token.ParentToken);
                            ShowNetClassMethodArgsISense(signature, ShowNetClassMethodArgsISenseType.StaticMethod, ts);
                        }
                        else if (ts.Token.ParentToken.Key == "VariableToken" || ts.Token.ParentToken.Key == "PSAutoVars") {
                            string strVarName = Document.GetTokenText(ts.Token.ParentToken);
                            strVarName = PowerShellDynamicSyntaxLanguage.GetNormalizedVariableName(strVarName);
                            // The variable's type comes from the shared table; an unknown variable
                            // or a null type shows nothing.
                            if (PSCommandISense.PSVariablesTypes.ContainsKey(strVarName)) {
                                var type = PSCommandISense.PSVariablesTypes[strVarName];
                                if (type == null)
                                    break;
                                ShowNetClassMethodArgsISense(type.FullName, ShowNetClassMethodArgsISenseType.InstanseMethod, ts);
                            }
                        }
                        else {
                            var type = Language.GetNetType(ts.Token.ParentToken);
                            if (type == null)
                                break;
                            ShowNetClassMethodArgsISense(type.FullName, ShowNetClassMethodArgsISenseType.InstanseMethod, ts);
                        }
                    }
                    else if (ts.Token.Key == "Dotted") {
                        string signature;

                        // A dotted name with no parent is used as a constructor signature,
                        // lower-cased.
                        signature = ts.TokenText.ToLower();
                        ShowNetClassMethodArgsISense(signature, ShowNetClassMethodArgsISenseType.Constructor, ts);
                    }
                    break;
                case "StaticVariableTrigger":
                    // Looks two tokens back from the caret: a "function" keyword lists functions,
                    // and a variable naming a drive starts drive-variable completion.
                    if (ts.GoToPreviousToken(2)) {
                        if (ts.Token.Key == "ReservedWordToken" || ts.Token.Key == "VariableToken") {
                            if (ts.TokenText.ToLower() == "function") {
                                PopulateMemberListWithFunctions(String.Empty);
                            } else {
                                var driveName = ts.TokenText;
                                // Strips "${" or "$", e.g. "$env" and "${env" both give "env",
                                // then checks it against the known drives.
                                driveName = driveName.StartsWith("${") ? driveName.Substring(2) : driveName.Substring(1);
                                if (PSCommandISense.PSDrives.ContainsKey(driveName)) {
                                    isc = new CompoundVariablesISenseCompleter(this, ts.TokenText);
                                    isc.CompleteWord(ts.Token.StartOffset, ts.TokenText.Length);
                                    break;
                                }
                            }
                        }
                    }

                    // The stream is not reset between the two checks, so this step looks two
                    // tokens further back from where the first one left it.
                    if (ts.GoToPreviousToken(2)) {
                        if (ts.Token.Key == "NetClassStatic") {
                            var netClassSignature = ts.TokenText.ToLower();
                            PopulateMemberListWithMethods(netClassSignature, IntelliPromptTypeMemberFlags.Static);
                        }
                        else if (ts.Token.Key == "CloseSquareBraceToken" &&
                                 ts.ReadTokenReverse().Key == "OpenSquareBraceToken" && ts.ReadTokenReverse().Key == "NetClassStatic") {
                            // Static members of arrays are listed for a type followed by "[]".
                            PopulateMemberListWithMethods("system.array", IntelliPromptTypeMemberFlags.Static);
                        }
                    }
                    break;

                case "MemberListTrigger":
                    var memberListCompleter = new MemberListCompleter(this);
                    memberListCompleter.Show();
                    break;
                case "VariableTrigger":
                    var variableCompleter = new VariableCompleter(this, "$", true);
                    variableCompleter.Show();
                    break;
                case "CmdLetParamValueTrigger":
                case "ParameterSetTrigger":
                    bool bTokenFound = false;
                    bool bColonNotation = false;
                    var previousToken = ts.PeekTokenReverse();
                    // Colon notation ("-Name:") needs two steps back, past the ':' to the
                    // parameter token; space notation takes the previous non-whitespace token.
                    if (previousToken != null && Document.GetTokenText(previousToken) == ":") {
                        if (ts.GoToPreviousToken()) {
                            bTokenFound = ts.GoToPreviousToken();
                            bColonNotation = true;
                        }
                    }
                    else {
                        bTokenFound = ts.GoToPreviousNonWhitespaceToken();
                    }
                    if (bTokenFound && ts.Token.Key == "CmdletParamToken") {
                        StringCollection paramsNames, paramValues;
                        // Also yields the parameter names and values typed so far for the cmdlet
                        // before the caret.
                        IToken lastCmdletToken = Language.GetPreviousCmdletToken(Caret.Offset - 1, out paramsNames, out paramValues);

                        if (lastCmdletToken != null) {
                            bool bCompletionDone = false;
                            var cmdletName = Document.GetTokenText(lastCmdletToken).ToLower();
                            // Get-WmiObject, by its name or gwmi alias, gets class and namespace
                            // lists keyed on the first entry of the returned parameter names.
                            if (cmdletName == "get-wmiobject" || cmdletName == "gwmi") {
                                if (paramsNames.Count > 0) {
                                    switch (paramsNames[0].ToLower()) {
                                        case "-class":
                                            string tmpNamespace = string.Empty;
                                            int indParam = 0;
                                            // Finds the value of -Namespace, if typed, so classes
                                            // are listed from that namespace; an empty string is
                                            // passed when it is absent.
                                            foreach (string curParam in paramsNames) {
                                                if (String.Equals(curParam, "-namespace", StringComparison.InvariantCultureIgnoreCase)) {
                                                    tmpNamespace = paramValues[indParam];
                                                }
                                                ++indParam;
                                            }
                                            // Listing WMI classes can be slow, so the wait cursor
                                            // is shown around the call.
                                            Cursor = Cursors.WaitCursor;
                                            IntelliPrompt.MemberList.AddRange(PSCommandISense.GetWMIClassesItems(tmpNamespace));
                                            Cursor = Cursors.Default;
                                            bCompletionDone = true;
                                            break;

                                        case "-namespace":
                                            IntelliPrompt.MemberList.AddRange(PSCommandISense.GetWMINameSpaceItems());
                                            bCompletionDone = true;
                                            break;
                                    }
                                }
                            }

                            // Everything else falls back to enum or boolean values for the
                            // parameter's type.
                            if (!bCompletionDone && paramsNames.Count > 0) {
                                PopulateMemberListWithEnumValues(cmdletName, paramsNames[0].ToLower(), bColonNotation);
                            }
                        }
                    }
                    break;
            }

            // Shown even when the case added nothing.
            ISenseList.Show();

            base.OnTriggerActivated(e);
        }

        protected override void OnViewMouseHover(EditorViewMouseEventArgs e) {
            // A token from a stale parse may end past the current text; such tokens and suppressed
            // tooltips skip the token section.
            if (e.HitTestResult.Token != null && !_suppressOnMouseHoverTooltips && e.HitTestResult.Token.EndOffset <= Document.Text.Length) {
                var text = Document.GetTokenText(e.HitTestResult.Token);

                switch (e.HitTestResult.Token.ID) {
                    case (int) TokenId.Name: {
                            var strFnName = Document.GetTokenText(e.HitTestResult.Token);
                            // Declared functions get a one-line signature built from their
                            // argument text.
                            var fdd = Language.GetDeclaredFunctionData(strFnName);
                            if (fdd != null) {
                                e.ToolTipText = "Function " + strFnName + "(" + fdd.ArgumentsLine + ")";
                            }
                        }
                        break;
                    case (int) TokenId.Cmdlet: {
                            MonadCommandInfo cmdletInfo = GetMonadCommandInfoByToken(e.HitTestResult.Token);
                            if (cmdletInfo != null)
                                e.ToolTipText = CommandletsCompleter.GetCmdletHelpTooltip(cmdletInfo);
                        }
                        break;
                    case (int) TokenId.CmdletParam: {
                            // A parameter token's parent is its cmdlet; the parameter is resolved
                            // on that cmdlet from the lower-cased text.
                            if (e.HitTestResult.Token.ParentToken != null) {
                                var cmdletName = Document.GetTokenText(e.HitTestResult.Token.ParentToken);
                                var paramName = text.ToLower();
                                var param = PowerShellDynamicSyntaxLanguage.GetParam(PSCommandISense.GetCommand(cmdletName), paramName);
                                if (param != null)
                                    e.ToolTipText = GetCmdletParamHelpTooltip(param);
                            }
                        }
                        break;
                    case (int) TokenId.DotNetType:
                    case (int) TokenId.Type:
                    case (int) TokenId.BuiltinType: {
                            // Type tokens are resolved from their lower-cased text; an unknown
                            // type gets no tooltip.
                            var type = MemberListPopulator.GetTypeBySignature(text.ToLower());
                            if (type != null)
                                e.ToolTipText = GetDotNetMemberToolTip(type);
                        }
                        break;
                    case (int) TokenId.NetClassStatic: {
                            if (e.HitTestResult.Token.ParentToken != null) {
                                var signature = Document.GetTokenText(e.HitTestResult.Token.ParentToken).ToLower();
                                var type = MemberListPopulator.GetTypeBySignature(signature);
                                // Uses the parent token's text as the type and shows the first
                                // matching static member.
                                InitMemberToolTip(type, BindingFlags.Static, e);
                            }
                        }
                        break;
                    case (int) TokenId.PSMethod:
                    case (int) TokenId.NetClassMethod: {
                            // Members on a live object are described from its PSObject enumerator.
                            // PSMethod tokens read Methods; NetClassMethod tokens read Properties.
                            var psObjEnumerator = Language.GetPSObjectEnumeratorFromToken(Document, e.HitTestResult.Token.ParentToken);
                            if (psObjEnumerator != null) {
                                if (e.HitTestResult.Token.ID == (int) TokenId.PSMethod) {
                                    if (psObjEnumerator.Methods.ContainsKey(text)) {
                                        e.ToolTipText = MemberListCompleter.GetTooltipFromPSMethodInfo(psObjEnumerator.Methods[text]);
                                    }
                                }
                                else {
                                    if (psObjEnumerator.Properties.ContainsKey(text)) {
                                        e.ToolTipText = MemberListCompleter.GetTooltipFromPSPropertyInfo(psObjEnumerator.Properties[text]);
                                    }
                                }
                            }
                            else {
                                // Without a live object, the member is looked up on the token's
                                // static .NET type as an instance member.
                                var type = Language.GetNetType(e.HitTestResult.Token);
                                InitMemberToolTip(type, BindingFlags.Instance, e);
                            }
                        }
                        break;
                    case (int) TokenId.Operator: {
                            e.ToolTipText = GetOperatorToolTip(text);
                        }
                        break;
                    case (int) TokenId.Drive:
                    case (int) TokenId.Variable: {
                            var varName = PowerShellDynamicSyntaxLanguage.GetNormalizedVariableName(text);
                            
                            var psVariable = PSCommandISense.GetPSVariable(varName);

                            if (psVariable != null) {
                                string varType, varValue;
                                try {
                                    // Reading the value can throw; the tooltip then shows the
                                    // exception type and message in place of the value.
                                    var psObjEnumerator = PSObjectEnumerator.AsPSObjectEnumerator(psVariable.Value);

                                    varType = (psObjEnumerator.Type != null) ? psObjEnumerator.Type.FullName : "null";
                                    varValue = psObjEnumerator.ToString();
                                }
                                catch (Exception ex) {
                                    varType = string.Empty;
                                    varValue = string.Format(Resources.TLTIP_VALUE_ERROR_MSG,
                                        IntelliPrompt.EscapeMarkupText(ex.GetType().Name),
                                        IntelliPrompt.EscapeMarkupText(ex.Message));
                                }
                                var varName2 = "$" + psVariable.Name;
                                e.ToolTipText = string.Format("<b>{0}</b>", Resources.TLTIP_NAME) + IntelliPrompt.EscapeMarkupText(varName2) + "<br></br>";
                                e.ToolTipText += string.Format("<b>{0}</b> ", Resources.TLTIP_TYPE) + IntelliPrompt.EscapeMarkupText(varType) + "<br></br>";
                                // Long values are cut to 2048 characters followed by "...", so the
                                // tooltip stays a bounded size.
                                if (varValue.Length>2048) {
                                    varValue = varValue.Substring(0,2048)+"...";
                                }
                                e.ToolTipText += string.Format("<b>{0}</b>", Resources.TLTIP_VALUE) + IntelliPrompt.EscapeMarkupText(varValue);
                            }

                            // A built-in automatic variable description wins; otherwise the
                            // variable's own Description is appended, if any.
                            var varToolTip = GetAutoVariableToolTip(text);
                            if (String.IsNullOrEmpty(varToolTip) && psVariable != null) {
                                varToolTip = psVariable.Description;
                            }
                            if (!String.IsNullOrEmpty(varToolTip)) {
                                e.ToolTipText += string.Format("<br></br>{0}", varToolTip);
                            }
                        }
                        break;
                }
            }

            // A hover over the syntax-error character replaces any token tooltip with the error
            // message.
            if (e.HitTestResult.Target == SyntaxEditorHitTestTarget.Text) {
                var errIndicLayer = Document.SpanIndicatorLayers["Syntax error"];

                if (errIndicLayer != null) {
                    var currPos = new TextRange(e.HitTestResult.Offset, e.HitTestResult.Offset + 1);

                    if (errIndicLayer.OverlapsWith(currPos)) {
                        // MarkErrorText clears the layer before adding, so it holds at most one
                        // indicator and index 0 is that error.
                        e.ToolTipText = errIndicLayer[0].Tag.ToString();
                    }
                }
            }

            base.OnViewMouseHover(e);
        }

        /// <summary>
        /// Looks up the word under the mouse on the type, ignoring case, including inherited static
        /// members; only the first match is described, and a null type leaves the tooltip unset.
        /// </summary>
        private void InitMemberToolTip(Type type, BindingFlags flags, EditorViewMouseEventArgs e) {
            if (type != null) {
                var name = Document.GetWordText(e.HitTestResult.Offset);
                var memberInfos = type.GetMember(name,
                    flags | BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                foreach (var memberInfo in memberInfos) {
                    e.ToolTipText = GetNetMemberTooltip(memberInfo, flags);
                    break;
                }
            }
        }

        /// <summary>
        /// Handler for editor's Key Down event
        /// </summary>
        /// <param name="e"></param>
        protected override void OnKeyDown(KeyEventArgs e) {
            // Check for F3 
            if (e.KeyCode == Keys.F3) {
                // F3 searches forward, Ctrl+F3 forward for the selection, Shift+F3 backward, and
                // Ctrl+Shift+F3 backward for the selection.
                if (e.Modifiers == Keys.None) {
                    FindNext();
                }
                else if (e.Modifiers == Keys.Control) {
                    FindNextSelected();
                }
                else if (e.Modifiers == Keys.Shift) {
                    FindPrevious();
                }
                else if (e.Modifiers == (Keys.Shift | Keys.Control)) {
                    FindPreviousSelected();
                }
            }

            // Ctrl without Alt: keys listed with only a break are left to the base handler
            // unchanged.
            if (e.Control && !e.Alt) //check forctrl+X, ctrl+c, ctrl+v
            {
                switch (e.KeyCode) {
                    case Keys.Z:
                    case Keys.Y:
                    case Keys.X:
                    case Keys.V: {
                            break;
                        }
                    case Keys.C: {
                            // With nothing selected, Ctrl+C returns before base.OnKeyDown, so the
                            // base never sees the key press.
                            if (string.IsNullOrEmpty(SelectedView.SelectedText)) {
                                return;
                            }
                            break;
                        }
                    case Keys.Space: {
                            ProcessCtrlSpaceAutoComplete();
                            break;
                        }
                    case Keys.I: {
                            InsertSnippet();
                            break;
                        }
                    case Keys.B: {
                            // Ctrl+B opens the snippet popup on the "VBScript" branch of the
                            // snippet folder.
                            InsertSnippet("VBScript");
                            break;
                        }
                    case Keys.F:
                    case Keys.H: {
                            ShowFindTextForm();
                            break;
                        }
                    case Keys.D:
                    case Keys.E:
                    case Keys.G: {
                            break;
                        }
                }
            }
            else if (e.KeyCode == Keys.F1) {
                RaisePSContextHelp();
            }
            else if (e.KeyCode == Keys.Tab) {
                // In tab-complete mode Tab opens completion, and SuppressKeyPress stops a tab
                // character from being inserted; when the list is already open, Tab goes to the
                // base.
                if (_tabCompleteMode) {
                    if (!IntelliPrompt.MemberList.Visible) {
                        ProcessCtrlSpaceAutoComplete();
                        e.SuppressKeyPress = true;
                    }
                }
                else {
                    // In normal mode, if the caret is inside a field of the active code snippet
                    // while a virtual list selection is showing, the list is aborted before the
                    // base sees Tab.
                    if (IntelliPrompt.MemberList.Visible && IntelliPrompt.MemberList.IsSelectionVirtual) {
                        if (IntelliPrompt.CodeSnippets.ActiveCodeSnippet != null) {
                            foreach (CodeSnippetDeclaration curSnippetDeclaration in IntelliPrompt.CodeSnippets.ActiveCodeSnippet.Declarations) {
                                if (TextRangeContains(IntelliPrompt.CodeSnippets.GetTextRangeForDeclaration(curSnippetDeclaration.ID), Caret.Offset)) {
                                    IntelliPrompt.MemberList.Abort();
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            base.OnKeyDown(e);
        }

        private bool TextRangeContains(TextRange tr, int val) {
            // Start is exclusive and LastOffset inclusive: with StartOffset 10 and LastOffset 14,
            // offsets 11 to 14 count but 10 does not.
            return tr.StartOffset < val && tr.LastOffset >= val;
        }

        /// <summary>
        /// Handler for editor's Key Typing event
        /// </summary>
        /// <param name="e"></param>
        protected override void OnKeyTyping(KeyTypingEventArgs e) {
            // Typing ']' may expand a short type name into its bracketed full name and closes any
            // parameter info popup.
            if (e.KeyChar == ']') {
                CompleteWordWithSquareBrackets();
                if (IntelliPrompt.ParameterInfo.Visible) {
                    IntelliPrompt.ParameterInfo.Hide();
                }
            }
        }

        protected override void OnIntelliPromptMemberListClosed(CancelEventArgs e) {
            if (Caret.Offset == 0) {
                return;
            }
            var ts = Document.GetTextStream(Caret.Offset - 1);
            // If the chosen item is the same cmdlet name apart from case, the token is overtyped
            // with the item's casing, e.g. "get-childitem" becomes "Get-ChildItem".
            if (ts.Token.Key == "CmdletToken" &&
                String.Equals(Document.GetTokenText(ts.Token), IntelliPrompt.MemberList.SelectedItem.Text, StringComparison.InvariantCultureIgnoreCase)
            ) {
                Document.ReplaceText(DocumentModificationType.Overtype, ts.Token.TextRange,
                    IntelliPrompt.MemberList.SelectedItem.Text);
            }
            base.OnIntelliPromptMemberListClosed(e);

            // After a completion ending in ':' (such as a drive prefix), completion opens again
            // for the part that follows, unless the close was cancelled.
            if (ts.TokenText == ":" && !e.Cancel)
                ProcessCtrlSpaceAutoComplete();
        }

        protected override void OnIntelliPromptParameterInfoParameterIndexChanged(EventArgs e) {
            // Re-highlights the current parameter, then shows the popup again at the caret; Show
            // may change ValidTextRange, so the range is saved and restored around it.
            HighlightCurParamInNetMethodISense(IntelliPrompt.ParameterInfo.ParameterIndex);

            var validTextRange = IntelliPrompt.ParameterInfo.ValidTextRange;
            IntelliPrompt.ParameterInfo.Show(Caret.Offset);
            IntelliPrompt.ParameterInfo.ValidTextRange = validTextRange;

            base.OnIntelliPromptParameterInfoParameterIndexChanged(e);
        }

        protected override void OnIntelliPromptParameterInfoSelectedIndexChanged(EventArgs e) {
            // Recomputes the parameter index after switching overloads, so the highlight follows
            // the newly shown signature.
            IntelliPrompt.ParameterInfo.UpdateParameterIndex();
        }

        private void PSSyntaxEditorControl_LostFocus(object sender, EventArgs e) {
            // The list is aborted only when focus left both the editor and the list itself, so
            // clicking into the list keeps it open.
            if (!ContainsFocus && _isenseList.Visible && !_isenseList.ContainsFocus)
                _isenseList.Abort();

            // FocusChanged is static, so its listeners hear focus changes of every editor
            // instance.
            if (FocusChanged != null)
                FocusChanged();
        }

        private void PSSyntaxEditorControl_GotFocus(object sender, EventArgs e) {
            if (FocusChanged != null)
                FocusChanged();
        }

        #endregion Event handlers

        /// <summary>
        /// Reset rendering listed command description string to show it on the Monad Command tab UI
        /// </summary>
        public static void ResetISenseStringsFromResource() {
            PSCommandISense.SetISenseStringsFromResource();
        }

        #region Other Methods

        public PowerShellDynamicSyntaxLanguage Language {
            // Casts the document language, so the property is null before LoadLanguage and throws
            // InvalidCastException if another language is installed.
            get { return (PowerShellDynamicSyntaxLanguage) Document.Language; }
        }

        public static event Action FocusChanged;

        /// <summary>
        /// Screen rectangle around the selected characters. Columns and lines are scanned
        /// separately, so the box spans the leftmost to rightmost column and the top to bottom
        /// line; the cost grows with the selection length.
        /// </summary>
        internal Rectangle SelectionBounds {
            get {
                var screen = Screen.GetBounds(this);
                EditPosition min = SelectedView.Selection.StartEditPosition;
                EditPosition max = SelectedView.Selection.EndEditPosition;
                EditPosition min2 = SelectedView.Selection.StartEditPosition;
                EditPosition max2 = SelectedView.Selection.EndEditPosition;

                // Visits every offset in the selection, tracking the extreme character column and
                // the extreme line apart.
                for (var i = SelectedView.Selection.FirstOffset; i <= SelectedView.Selection.LastOffset; ++i) {
                    var position = SelectedView.OffsetToPosition(i);
                    if (position.Character < min.Character) min = position;
                    if (position.Character > max.Character) max = position;

                    if (position.Line < min2.Line) min2 = position;
                    if (position.Line > max2.Line) max2 = position;
                }

                // Width runs from the left edge of the leftmost character to the right edge of the
                // rightmost one; height runs from the top line's Y to the bottom line's Bottom.
                return new Rectangle(SelectedView.GetCharacterBounds(min).X,
                    SelectedView.GetCharacterBounds(min2).Y,
                    SelectedView.GetCharacterBounds(max).Right - SelectedView.GetCharacterBounds(min).X,
                    SelectedView.GetCharacterBounds(max2).Bottom - SelectedView.GetCharacterBounds(min2).Y);
            }
        }

        #endregion

        #region ILocker implementation

        public PSSyntaxEditorLocker Locker {
            get { return _locker; }
        }


        /// <summary>
        /// Explicit ILocker members are reachable only through the interface, and each forwards to
        /// _locker unchanged, including event subscriptions.
        /// </summary>
        void ILocker.BeginLockDown(Guid id) {
            ((ILocker)_locker).BeginLockDown(id);
        }

        bool ILocker.Enabled {
            get { return ((ILocker)_locker).Enabled; }
            set { ((ILocker)_locker).Enabled = value; }
        }

        event EventHandler<LockerEventArgs> ILocker.EnabledChanged {
            add { ((ILocker)_locker).EnabledChanged += value; }
            remove { ((ILocker)_locker).EnabledChanged -= value; }
        }

        Guid ILocker.Id {
            get { return ((ILocker)_locker).Id; }
        }

        event EventHandler<LockerEventArgs> ILocker.LocationChanged {
            add { ((ILocker)_locker).LocationChanged += value; }
            remove { ((ILocker)_locker).LocationChanged -= value; }
        }

        object ILocker.LockingObject {
            get { return ((ILocker)_locker).LockingObject; }
        }

        bool ILocker.Visible {
            get { return ((ILocker)_locker).Visible; }
            set { ((ILocker)_locker).Visible = value; }
        }

        event EventHandler<LockerEventArgs> ILocker.VisibleChanged {
            add { ((ILocker)_locker).VisibleChanged += value; }
            remove { ((ILocker)_locker).VisibleChanged -= value; }
        }

        #endregion ILocker implementation

        /// <summary>
        /// Orders parameter infos by Position: equal positions compare as 0, "named" sorts after
        /// any other value, and the rest use string comparison. Example: "0", "named", "1" sort as
        /// "0", "1", "named"; "10" sorts before "2" because strings are compared, not numbers.
        /// </summary>
        private class MonCommandComparer : IComparer {
            public int Compare(object x, object y) {
                if (((MonadCommandParameterInfo)x).Position == ((MonadCommandParameterInfo)y).Position) {
                    return 0;
                }
                if (((MonadCommandParameterInfo)x).Position == "named") {
                    return 1;
                }
                if (((MonadCommandParameterInfo)y).Position == "named") {
                    return -1;
                }
                return string.Compare(((MonadCommandParameterInfo)x).Position, ((MonadCommandParameterInfo)y).Position);
            }
        }

        #region ISenseThings
        private void PopulateMemberListWithCmdletsParams(string curTokenText) {
            StringCollection typedCmdletParams;
            // Finds the cmdlet before the caret together with the parameter names already typed
            // for it.
            IToken token = Language.GetPreviousCmdletToken(Caret.Offset - 1, out typedCmdletParams);
            if (token != null) {
                string cmdletName = Document.GetTokenText(token);
                // The parameter being typed is removed from the typed list so it does not hide
                // itself, e.g. "-na" must not filter out "-Name"; the removal uses the lower-cased
                // text.
                if (typedCmdletParams.Contains(curTokenText.ToLower())) {
                    typedCmdletParams.Remove(curTokenText.ToLower());
                }
                PopulateMemberListWithCmdletsParams(cmdletName, typedCmdletParams, curTokenText);
            }
        }
        /// <summary>
        /// Lists each parameter of the command as "-Name" with its help tooltip. Parameters already
        /// typed are skipped, and an empty startText lists all; a command not in the shared data
        /// adds nothing.
        /// </summary>
        private void PopulateMemberListWithCmdletsParams(string sMonadCmd, StringCollection typedCmdletParams, string startText) {
            var foCmdlet = PSCommandISense.GetCommand(sMonadCmd);
            if (foCmdlet != null) {
                foreach (MonadCommandParameterInfo mcpi in foCmdlet.Parameters) {
                    string paramText = "-" + mcpi.Name;
                    if (!ContainsTypedParameter(foCmdlet, typedCmdletParams, paramText)) {
                        // A case-insensitive prefix match on the full "-Name" text, e.g. "-co"
                        // matches "-ComputerName".
                        if (String.IsNullOrEmpty(startText) || paramText.StartsWith(startText, StringComparison.InvariantCultureIgnoreCase)) {
                            var helpTooltip = GetCmdletParamHelpTooltip(mcpi);
                            var mnli = new IntelliPromptMemberListItem(paramText, (int)ImageIndex.Property, helpTooltip);
                            IntelliPrompt.MemberList.Add(mnli);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when a typed parameter is a prefix of paramText and both resolve to the same
        /// parameter object. When GetParam returns null for both, they compare equal as well.
        /// </summary>
        private bool ContainsTypedParameter(MonadCommandInfo commandInfo, StringCollection typedCmdletParams, string paramText) {
            foreach (string curTypedParam in typedCmdletParams) {
                if (paramText.StartsWith(curTypedParam, StringComparison.InvariantCultureIgnoreCase)) {
                    //Typed parameter is full substring of currect parameter but is currect parameter is it?
                    //Pay our attention on case, when typed parameter is full substring of currect parameter
                    //but they are DIFFERENT parameters, e.g. "get-service -co"

                    var currParInfo = PowerShellDynamicSyntaxLanguage.GetParam(commandInfo, curTypedParam);
                    var paramInfo = PowerShellDynamicSyntaxLanguage.GetParam(commandInfo, paramText);
                    if (currParInfo == paramInfo) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Offers $true and $false for boolean parameters, and for switch parameters only in colon
        /// notation; enum parameters list their member names. Unresolved parameters or types add
        /// nothing.
        /// </summary>
        private void PopulateMemberListWithEnumValues(string sMonadCmd, string strParamName, bool bColonNotation) {
            var foCmdlet = PSCommandISense.GetCommand(sMonadCmd);
            var foParameter = PowerShellDynamicSyntaxLanguage.GetParam(foCmdlet, strParamName);
            if (foParameter != null) {
                var tReturnType = MonadCommandParameter.FindType(foParameter.Type);
                if (tReturnType != null && (tReturnType == typeof(bool) || (bColonNotation && tReturnType == typeof(SwitchParameter)))) {
                    var arrBoolValues = new IntelliPromptMemberListItem[2];
                    arrBoolValues[0] = new IntelliPromptMemberListItem("$true", (int)ImageIndex.Enum);
                    arrBoolValues[1] = new IntelliPromptMemberListItem("$false", (int)ImageIndex.Enum);
                    IntelliPrompt.MemberList.AddRange(arrBoolValues);
                }
                else if (tReturnType != null && tReturnType.IsEnum) {
                    // The public static fields of an enum type are exactly its named members.
                    var EnumNames = tReturnType.GetFields(BindingFlags.Public | BindingFlags.Static);
                    if (EnumNames != null) {
                        foreach (var fi in EnumNames) {
                            var mnli = new IntelliPromptMemberListItem(fi.Name, (int)ImageIndex.Enum, string.Empty);
                            IntelliPrompt.MemberList.Add(mnli);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills static or instance methods of a type, with a shared per-signature cache. On a
        /// miss, reflection fills the list, and every item then in the list with a MemberInfo Tag
        /// is described and cached. Callers therefore start from a cleared list. An unresolved type
        /// caches nothing, so the lookup repeats on later calls.
        /// </summary>
        private void PopulateMemberListWithMethods(string netClassSignature, IntelliPromptTypeMemberFlags instanceType) {
            if (PSCommandISense.StaticMembersCache.ContainsKey(netClassSignature)) {
                foreach (var item in PSCommandISense.StaticMembersCache[netClassSignature]) {
                    IntelliPrompt.MemberList.Add(item);
                }
            }
            else {
                var typ = MemberListPopulator.GetTypeBySignature(netClassSignature);
                if (typ != null) {
                    IntelliPrompt.MemberList.AddReflectionForTypeMembers(typ,
                        IntelliPromptTypeMemberFlags.Method | IntelliPromptTypeMemberFlags.Public |
                        instanceType);

                    PSCommandISense.StaticMembersCache[netClassSignature] = new List<IntelliPromptMemberListItem>();
                    foreach (IntelliPromptMemberListItem it in IntelliPrompt.MemberList) {
                        var memberInfo = (MemberInfo)it.Tag;
                        if (memberInfo != null) {
                            // Descriptions use the same binding kind as the listing, so overload
                            // counts include only static or only instance methods.
                            it.Description = GetNetMemberTooltip(memberInfo,
                                instanceType == IntelliPromptTypeMemberFlags.Static
                                    ? BindingFlags.Static
                                    : BindingFlags.Instance);
                            PSCommandISense.StaticMembersCache[netClassSignature].Add(it);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills .NET namespaces and types for a namespace prefix, cached in the shared instance
        /// cache under its lower-cased name.
        /// </summary>
        private void PopulateMemberListWithDotnetMembers(string namespaceToList) {
            namespaceToList = namespaceToList.ToLower();

            if (PSCommandISense.InstanceMembersCache.ContainsKey(namespaceToList)) {
                foreach (var item in PSCommandISense.InstanceMembersCache[namespaceToList]) {
                    IntelliPrompt.MemberList.Add(item);
                }
            }
            else {
                var namespacesToInclude = new StringCollection();
                // The empty prefix also takes the "system" namespace. A short name such as "text"
                // is tried as "System.text" and as "text", while "system.io" is taken as typed.
                if (namespaceToList == string.Empty) {
                    namespacesToInclude.Add("system");
                }
                else if (!namespaceToList.StartsWith("system.", StringComparison.InvariantCulture) && namespaceToList != "system") {
                    namespacesToInclude.Add("System." + namespaceToList);
                }

                namespacesToInclude.Add(namespaceToList);

                var enabledAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                var membersToInclude = new IntelliPromptNamespaceAndTypeFlags[enabledAssemblies.Length];

                for (var i = 0; i < membersToInclude.Length; i++) {
                    membersToInclude[i] = IntelliPromptNamespaceAndTypeFlags.PublicAccess | IntelliPromptNamespaceAndTypeFlags.StaticKeyword | IntelliPromptNamespaceAndTypeFlags.AlwaysUseFriendlyTypeName;
                }

                // Reflection over every loaded assembly can throw on some assemblies; any failure
                // is ignored and whatever was added is kept.
                try {
                    IntelliPrompt.MemberList.AddReflectionForAssemblyNamespacesAndTypes(enabledAssemblies, membersToInclude, namespacesToInclude, null, true);
                }
                catch (Exception) {}
                    
                //Нам нужно вбить ВСЕ типы, отображаемые в саджесте, чтобы затем отсеять из них def types
                // и добавить по нужному нам правилу.
                if (string.IsNullOrEmpty(namespaceToList)) {
                    var typesInList = new List<string>();
                    foreach (IntelliPromptMemberListItem curItem in IntelliPrompt.MemberList) {
                        typesInList.Add(curItem.Text.ToLower());
                    }

                    foreach (string curTypeText in PSCommandISense.ShortTypes) {
                        var type = PSCommandISense.LoadedTypes[curTypeText];
                        if (!typesInList.Contains(curTypeText.ToLower()) && type != null) {
                            IntelliPrompt.MemberList.Add(new IntelliPromptMemberListItem(curTypeText, (int)ImageIndex.Type, "class " + type.FullName));
                        }
                    }
                }
                
                // Убираем невидимые (.NEt) типы

                var newMemberList = new List<IntelliPromptMemberListItem>();

                // RemoveAt(i--) steps the index back so the item that slides into slot i is not
                // skipped.
                for (var i = 0; i < IntelliPrompt.MemberList.Count; i++) {
                    var item = IntelliPrompt.MemberList[i];
                    if (item.Tag is Type) {
                        var type = (Type)item.Tag;
                        
                        if (!type.IsVisible) {
                            IntelliPrompt.MemberList.RemoveAt(i--);

                            item = null;
                        }
                    }

                    if (item != null) {
                        // Items without a description get one from GetDotNetMemberToolTip, which
                        // handles both types and namespaces.
                        if (item.Description == null) {
                            item.Description = GetDotNetMemberToolTip(item.Tag);
                        }

                        newMemberList.Add(item);
                    }
                }

                // Stores only the items that survived filtering; Add is reached only on a cache
                // miss, so the key is new.
                PSCommandISense.InstanceMembersCache.Add(namespaceToList.ToLower(), newMemberList);
            }
        }

        /// <summary>
        /// An empty or blank prefix lists every operator; otherwise the name must start with it,
        /// ignoring case.
        /// </summary>
        private void PopulateMemberListWithOperators(string opStartTyped) {
            IntelliPrompt.MemberList.MatchBasedOnItemPreText = true;
            foreach (string curOpName in PSCommandISense.Operators.AllKeys) {
                if (opStartTyped.Trim().Length == 0 || curOpName.StartsWith(opStartTyped, StringComparison.InvariantCultureIgnoreCase)) {
                    var mnli = new IntelliPromptMemberListItem(curOpName, (int)ImageIndex.Operator, PSCommandISense.Operators.Get(curOpName));
                    // When only "-" is typed, the pre-text is the name without its first
                    // character, so the list completes after the dash already in the text.
                    if (String.Equals(opStartTyped, "-")) {
                        mnli.AutoCompletePreText = curOpName.Substring(1);
                    }
                    IntelliPrompt.MemberList.Add(mnli);
                }
            }
        }

        /// <summary>
        /// Inits monlist in case we inside switch statement
        /// </summary>
        private void PopulateMemberListWithSwitchOptions(string startTypedText) {
            IntelliPrompt.MemberList.MatchBasedOnItemPreText = true;
            foreach (string curOp in Language.SwitchOptionNames) {
                if (startTypedText.Trim().Length == 0 || curOp.StartsWith(startTypedText, StringComparison.InvariantCultureIgnoreCase)) {
                    var mnli = new IntelliPromptMemberListItem(curOp, (int)ImageIndex.Keyword);
                    if (String.IsNullOrEmpty(startTypedText)) {
                        mnli.AutoCompletePreText = curOp.Substring(1);
                    }
                    IntelliPrompt.MemberList.Add(mnli);
                }
            }
        }
        #endregion

        #region MonadISenseTooltips
        private static string GetDotNetMemberToolTip(object liTag) {
            var strMemberInfo = "";

            // Non-type tags are treated as namespace names, e.g. "System.IO" gives "namespace
            // System.IO".
            if (!(liTag is Type)) {
                strMemberInfo = string.Format("namespace {0}", liTag.ToString());
            }
            else {
                var type = (Type)liTag;

                // Enum is tested before value type because enums are value types too; delegate is
                // tested before the class fallback.
                if (type.IsEnum) {
                    strMemberInfo = "enum";
                }
                else if (type.IsInterface) {
                    strMemberInfo = "interface";
                }
                else if (type.IsValueType) {
                    strMemberInfo = "struct";
                }
                else if (type.IsSubclassOf(typeof(Delegate))) {
                    strMemberInfo = "delegate";
                }
                else {
                    strMemberInfo = "class";
                }

                // Example: typeof(DayOfWeek) gives "enum System.DayOfWeek".
                strMemberInfo += string.Format(" {0}", type.FullName);
            }
            return strMemberInfo;
        }

        private static string GetNetMemberTooltip(MemberInfo memberInfo, BindingFlags instanceType) {
            string tooltip = String.Empty;

            switch (memberInfo.MemberType) {
                case MemberTypes.Method: {
                        var mi = (MethodInfo)memberInfo;
                        // Counts public methods of the same name on the declaring type, ignoring
                        // case and using the same static or instance binding; the count includes
                        // the method itself.
                        var methods = mi.DeclaringType.GetMethods(BindingFlags.Public | instanceType);

                        var hasOverloads = 0;
                        foreach (var curMI in methods) {
                            if (String.Equals(curMI.Name, memberInfo.Name, StringComparison.InvariantCultureIgnoreCase)) {
                                hasOverloads++;
                            }
                        }

                        tooltip = mi.ReturnType.Name + " " +
                           memberInfo.DeclaringType.Name + "."
                           + mi.Name + "(";

                        var paramInfos = mi.GetParameters();

                        foreach (var paramInfo in paramInfos) {
                            tooltip = tooltip +
                                         paramInfo.ParameterType.Name + " " +
                                         paramInfo.Name + ", ";
                        }

                        // Trim removes the trailing space and TrimEnd removes the last comma,
                        // leaving e.g. "String String.Substring(Int32 startIndex)"; a method
                        // without parameters keeps just "(".
                        tooltip = tooltip.Trim();
                        tooltip = tooltip.TrimEnd(',');
                        tooltip += ")";

                        // A count of 2 means one other overload; 3 or more reports count - 1
                        // others, so 4 same-named methods report 3.
                        switch (hasOverloads) {
                            case 0:
                            case 1:
                                break;
                            case 2: {
                                    tooltip += Resources.TLTIP_METHOD_PLUS_OVERLOAD;
                                    break;
                                }
                            default: {
                                    tooltip += String.Format(Resources.TLTIP_METHOD_PLUS_OVERLOADS, hasOverloads - 1);
                                    break;
                                }
                        }
                        break;
                    }
                case MemberTypes.Field: {
                        var fi = (FieldInfo)memberInfo;
                        // Fields use the declaring type's full name and carry no type prefix,
                        // unlike methods, properties and events.
                        tooltip = memberInfo.DeclaringType.FullName + "." + fi.Name;
                        break;
                    }
                case MemberTypes.Property: {
                        var pi = (PropertyInfo)memberInfo;
                        tooltip = pi.PropertyType.Name + " " +memberInfo.DeclaringType.Name + "."
                           + pi.Name;
                        break;
                    }
                case MemberTypes.Event: {
                        var ei = (EventInfo)memberInfo;
                        tooltip = ei.EventHandlerType.Name + " " + ei.DeclaringType.Name + "."
                           + ei.Name;
                        break;
                    }
            }
            // Member types other than these four return an empty string; the text is escaped for
            // IntelliPrompt markup.
            return IntelliPrompt.EscapeMarkupText(tooltip);
        }

        /// <summary>
        /// Builds IntelliPrompt markup: bold "-Name &lt;Type&gt;", any aliases, the description
        /// (the shared common-parameter description wins), then Required, Position, pipeline input
        /// mode, and wildcard support for parameters that are not common parameters.
        /// </summary>
        private static string GetCmdletParamHelpTooltip(MonadCommandParameterInfo monadCommandParamInfo) {
            var sb = new StringBuilder(400);

            sb = sb.Append("<B>-").Append(IntelliPrompt.EscapeMarkupText(monadCommandParamInfo.Name)).Append("</B> &lt;");
            sb = sb.Append(IntelliPrompt.EscapeMarkupText(monadCommandParamInfo.Type)).Append("&gt;<BR/>");
            string strAliases = string.Join(", ", monadCommandParamInfo.Aliases.ToEnsureArray());
            if (!string.IsNullOrEmpty(strAliases)) {
                sb = sb.Append("<B>").Append(IntelliPrompt.EscapeMarkupText(Resources.CMDLET_PARAMS_TLTIP_ALIASES)).Append("</B> ").Append(
                    IntelliPrompt.EscapeMarkupText(strAliases)).Append("<BR/>");
            }
            if (PSCommandISense.CommonParamsDescriptions.Get(monadCommandParamInfo.Name) != null) {
                sb = sb.Append(IntelliPrompt.EscapeMarkupText(PSCommandISense.CommonParamsDescriptions.Get(monadCommandParamInfo.Name)));
            }
            else {
                sb = sb.Append(IntelliPrompt.EscapeMarkupText(monadCommandParamInfo.Description));
            }
            bool isCommonParam = MemberListPopulator.IsCmdletCommonParameter(monadCommandParamInfo.Name);

            sb = sb.Append("<BR/><BR/><B>").Append(IntelliPrompt.EscapeMarkupText(Resources.CMDLET_PARAMS_TLTIP_REQUIRED)).Append("</B> ");
            sb = sb.Append(monadCommandParamInfo.Required.ToString());
            sb = sb.Append(". <B>").Append(IntelliPrompt.EscapeMarkupText(Resources.CMDLET_PARAMS_TLTIP_POSITION)).Append("</B> ");
            sb = sb.Append(IntelliPrompt.EscapeMarkupText(monadCommandParamInfo.Position));
            sb = sb.Append(". <B>").Append(IntelliPrompt.EscapeMarkupText(Resources.CMDLET_PARAMS_TLTIP_ACCEPT_PIPELINE)).Append("</B> ");
            // Pipeline support is true if either mode is set, and the modes follow in parentheses.
            sb = sb.Append((monadCommandParamInfo.PipelineInputByValue || monadCommandParamInfo.PipelineInputByName).ToString());
            if (monadCommandParamInfo.PipelineInputByValue && monadCommandParamInfo.PipelineInputByName) {
                sb = sb.Append(" (ByValue, ByPropertyName)");
            }
            else if (monadCommandParamInfo.PipelineInputByValue) {
                sb = sb.Append(" (ByValue)");
            }
            else if (monadCommandParamInfo.PipelineInputByName) {
                sb = sb.Append(" (ByPropertyName)");
            }
            if (!isCommonParam) {
                sb = sb.Append(". <B>").Append(IntelliPrompt.EscapeMarkupText(Resources.CMDLET_PARAMS_TLTIP_ACCEPT_WILDCARD)).Append("</B> ");
                sb = sb.Append(monadCommandParamInfo.WildcardChars.ToString());
            }
            else {
                sb = sb.Append(".");
            }

            return sb.ToString();
        }

        private MonadCommandInfo GetMonadCommandInfoByToken(IToken token) {
            // Resolves the token's text in the shared command data; unknown names give null.
            return PSCommandISense.GetCommand(Document.GetTokenText(token));
        }
        #endregion

        #region ProcessCtrlSpaceAutoComplete
        internal void ProcessCtrlSpaceAutoComplete() {
            // Read-only or disabled editors never complete.
            if (ReadOnly || !Enabled) {
                return;
            }

            // Only one completion popup can be open at a time, so an open one is aborted before
            // rebuilding.
            if (IntelliPrompt.MemberList.Visible)
                IntelliPrompt.MemberList.Abort(); //not allow to open multiply isenses at the same time

            IntelliPrompt.MemberList.Clear();

            try {
                IISenseCompleter isc;

                var ts = Document.GetTextStream(Caret.Offset);

                if (ts.PeekTokenReverse() != null) {
                    switch (ts.Token.Key) {
                        case "LineTerminatorToken":
                        case "WhitespaceToken":
                        case "CmdDividers":
                        case "DocumentEndToken":
                        case "DefaultToken":
                        case "OpenParenthesisToken":
                        case "OpenCurlyBraceToken":
                        case "CloseCurlyBraceToken":
                        case "CloseParenthesisToken":
                        case "SingleQuoteStringEndToken":
                        case "DoubleQuoteStringEndToken":
                        case "CloseSquareBraceToken":
                            // When the caret sits at the start of a separator or closing token,
                            // the stream steps back to the token just typed. Example: in "Get-Ch|"
                            // followed by a space, the word "Get-Ch" is completed rather than the
                            // space.
                            if (ts.Token.StartOffset == Caret.Offset) {
                                ts.GoToPreviousToken();
                            }
                            break;
                    }
                }

                // A newline inside a string steps back to the string text before it; at the very
                // start there is nothing to complete.
                if (ts.Token.Key == "StringDefaultToken" && ts.TokenText.Equals("\n", StringComparison.InvariantCultureIgnoreCase)) {
                        // Inside strings (single and double quoted) files are not listed otherwise
                    if (!ts.GoToPreviousToken())
                        return;

                   //case: Test-Path "C:\temp\|"
                    //case: get-childitem -path C:\temp\d|, where d - any representative characters valid for path name
                }

                // Completes path for: "C:\temp\" | get-chindlitems

                WordPathMatchResult matchRes = new WordPathMatcher(this).Match(ts.Token.StartOffset);

                if (matchRes != null) {
                    isc = new PathCompleter(this, matchRes);
                    if (((PathCompleter)isc).MatchPath()) {
                        isc.CompleteWord(matchRes.WordStartOffset, matchRes.WordLenght);
                    }
                    return;
                }

                // Nothing is completed inside comments.
                if (ts.Token.LexicalState == Language.LexicalStates["Comment"]) {
                    return;
                }

                // Text of the token before the current one, used below to detect a drive prefix
                // such as "$env".
                var pret = ts.PeekTokenReverse() != null ? Document.GetSubstring(ts.PeekTokenReverse().TextRange) : "";

                // Two cases: a non-colon token right after "]::", or a ':' token right after "]:".
                // Both offsets below land on the last character of the type name. Example: in
                // "[math]::Ro", "Ro" starts at 8 and 8 - 4 = 4 is the "h" of "math".
                if (ts.TokenText != ":" && ts.Token.StartOffset > 3 && Document.GetSubstring(ts.Token.StartOffset - 3, 3) == "]::" ||
                    ts.TokenText == ":" && ts.Token.StartOffset > 2 && Document.GetSubstring(ts.Token.StartOffset - 2, 2) == "]:") {
                    if (ts.TokenText == ":") {
                        ts = Document.GetTextStream(ts.Token.StartOffset - 3);
                    }
                    else {
                        ts = Document.GetTextStream(ts.Token.StartOffset - 4);
                    }
                    if (ts.Token.Key == "NetClassStatic") {
                        var netClassSignature = ts.TokenText.ToLower();
                        PopulateMemberListWithMethods(netClassSignature, IntelliPromptTypeMemberFlags.Static);
                    }
                    else if (ts.Token.StartOffset > 2 && Document.GetSubstring(ts.Token.StartOffset - 1, 2) == "[]") {
                        PopulateMemberListWithMethods("system.array", IntelliPromptTypeMemberFlags.Static);
                    }
                    // Resets the stream to the caret so the word completion below uses the token
                    // being typed.
                    ts = Document.GetTextStream(Caret.Offset);
                }
                else {
                    // A ':' after "$name" or "${name" that names a known drive completes drive
                    // variables. Example: "$env:" strips to "env"; the range covers "$env" plus
                    // the colon.
                    if (ts.TokenText == ":" && pret.Length >= 2 &&
                        PSCommandISense.PSDrives.ContainsKey(pret.StartsWith("${")
                            ? pret.Substring(2) : pret.Substring(1))) {
                        isc = new CompoundVariablesISenseCompleter(this, Document.GetSubstring(ts.PeekTokenReverse().TextRange));
                        isc.CompleteWord(ts.PeekTokenReverse().StartOffset, ts.PeekTokenReverse().Length + 1);
                    }
                    else if (ts.TokenText.StartsWith("$") || (ts.TokenText.StartsWith("{") && ts.PeekCharacterReverse() == '$')) {
                        var column = ts.TokenText.IndexOf(":");
                        // A colon inside a variable token completes only what follows it. Example:
                        // "$env:Pa" has the colon at 4, so completion starts at StartOffset + 5
                        // over length 2, the "Pa".
                        if (column != -1) {
                            isc = new CompoundVariablesISenseCompleter(this, ts.TokenText);
                            isc.CompleteWord(ts.Token.StartOffset + column + 1, ts.Token.Length - column - 1);
                        }
                        else {
                            // Plain variables have their own completer and return at once.
                            isc = new VariableCompleter(this, ts.TokenText, false);
                            isc.CompleteWord(ts.Token.StartOffset, ts.Token.Length);
                            return;
                        }
                    }
                    else if (ts.TokenText.StartsWith("-")) {
                        // A dash word is a cmdlet parameter, a switch option after "switch", or
                        // otherwise an operator.
                        if (ts.Token.Key == "CmdletParamToken") {
                            PopulateMemberListWithCmdletsParams(ts.TokenText);
                        } else if (IsSwitchStatementBehind(ts.Token.StartOffset)) {
                            PopulateMemberListWithSwitchOptions(ts.TokenText);
                        }
                        else {
                            PopulateMemberListWithOperators(String.Empty);
                        }
                    }
                    else if (MemberListCompleter.CanComplete(this)) {
                        var mlc = new MemberListCompleter(this);
                        mlc.Complete();
                        return;
                    }
                }

                // With nothing specific found, the list is filled with types, commands, reserved
                // words, automatic and script variables, operators, functions, drives and
                // parameters.
                if (IntelliPrompt.MemberList.Count == 0) {
                    PopulateMemberListWithDotnetMembers(String.Empty);
                    isc = new CommandletsCompleter(this);
                    PopulateMemberListWithReservedWords();
                    PopulateMemberListWithAutoVars(String.Empty, false);
                    PopulateMemberListWithScriptVariables(String.Empty, false);
                    PopulateMemberListWithOperators(String.Empty);
                    PopulateMemberListWithFunctions(String.Empty);
                    PopulateMemberListWithPSDrives(String.Empty, false);
                    PopulateMemberListWithCmdletsParams(String.Empty);
                }

                if (IntelliPrompt.MemberList.Count > 0) {
                    // Matching switches from pre-text to the item text here, since the list now
                    // mixes many kinds of items.
                    IntelliPrompt.MemberList.MatchBasedOnItemPreText = false;
                    // A real word under the caret is completed in place; separators, '.', ':' and
                    // newlines just show the list.
                    if (ts.Token != null && !ts.Token.IsWhitespace && ts.Token.Length > 0 &&
                        ts.TokenText != "." && ts.TokenText != ":" && ts.TokenText != "\n") {
                        var found = ISenseList.CompleteWord(ts.Token.StartOffset, ts.Token.Length);
                        // When one item was matched and inserted and the inserted text ends in
                        // ':', completion runs again for what follows, e.g. after completing a
                        // drive prefix.
                        if (IntelliPrompt.MemberList.Count == 1) {
                            if (found) {
                                ts = Document.GetTextStream(Caret.Offset);
                                if (ts.ReadCharacterReverse() == ':')
                                    ProcessCtrlSpaceAutoComplete();
                            }
                        }
                    }
                    else
                        ISenseList.Show();
                }
            }
            catch {}
        }
        

        /// <summary>
        /// Populates the memberlist with reserved words.
        /// </summary>
        private void PopulateMemberListWithReservedWords() {
            // Reads the reserved-word group from the language's default lexical state and adds
            // each pattern as a keyword item; only the first such group is used.
            var lpgCol = ((DynamicLexicalState)Language.DefaultLexicalState).LexicalPatternGroups;
            foreach (LexicalPatternGroup curLpg in lpgCol) {
                if (curLpg.TokenKey == "ReservedWordToken") {
                    foreach (LexicalPattern curLp in curLpg) {
                        var mlItem = new IntelliPromptMemberListItem(curLp.Pattern, (int) ImageIndex.Keyword);
                        IntelliPrompt.MemberList.Add(mlItem);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Turns a type name just before the caret into a bracketed full name when ']' is typed.
        /// Example: if "stringbuilder" resolves to System.Text.StringBuilder, the text becomes
        /// "[Text.StringBuilder", since "System." is dropped when it was not typed. Short type
        /// names keep their text and only gain the '['.
        /// </summary>
        private void CompleteWordWithSquareBrackets() {
            if (Caret.Offset == 0) {
                return;
            }

            var origOffset = Caret.Offset;
            var ts = Document.GetTextStream(Caret.Offset - 1);
            IToken token = ts.Token;

            var tokenStart = token.StartOffset;
            var tokenEnd = token.EndOffset;

            var text = ts.TokenText;
            // A "[]" right after a name is folded into the signature, so "int[]" is resolved as an
            // array type.
            if (token.Key == "CloseSquareBraceToken" && ts.PeekTokenReverse() != null && ts.PeekTokenReverse().Key == "OpenSquareBraceToken") {
                ts.SeekToken(-2);
                token = ts.Token;
                tokenStart = token.StartOffset;
                text = ts.TokenText + "[]";
            }

            var typ = MemberListPopulator.GetTypeBySignature(text);
            if (typ != null) {
                if (typ.IsClass || typ.IsEnum || typ.IsAnsiClass)
                    if (typ.IsPublic) {
                        // Inserts '[' only when the name is not already preceded by one, and
                        // shifts the saved offsets by that one character.
                        if (token.StartOffset == 0 || Document.GetSubstring(token.StartOffset - 1, 1) != "[") {
                            Document.InsertText(DocumentModificationType.Insert, token.StartOffset, "[");
                            ++tokenStart;
                            ++tokenEnd;
                            ++origOffset;
                        }

                        if (!String.IsNullOrEmpty(typ.FullName)
                            && !PSCommandISense.ShortTypes.Contains(text.ToLower())) {
                            var fullTypeName = typ.FullName;

                            // Drops "System." only when the user did not type it, so
                            // "System.Text.StringBuilder" typed in full stays in full.
                            if (fullTypeName.StartsWith("system.", StringComparison.InvariantCultureIgnoreCase)
                                && !text.StartsWith("system.", StringComparison.InvariantCultureIgnoreCase)) {
                                fullTypeName = fullTypeName.Substring("system.".Length);
                            }

                            // The caret ends just after the replaced name.
                            origOffset = tokenStart + fullTypeName.Length;

                            Document.ReplaceText(DocumentModificationType.Insert, tokenStart,
                                tokenEnd - tokenStart,
                                fullTypeName);

                            tokenEnd = origOffset;
                        }

                        // The caret is placed at the end of the name, whether it was replaced or
                        // only bracketed.
                        Caret.Offset = tokenEnd;
                    }
            }
        }

        /// <summary>
        /// Fills parameter info for a constructor, static method or instance method of the resolved
        /// type, then shows it at the caret with the first overload selected and its first
        /// parameter highlighted. An unresolved type or an empty overload list shows nothing.
        /// </summary>
        private void ShowNetClassMethodArgsISense(string netClassSignature, ShowNetClassMethodArgsISenseType ISenseMethodType, TextStream ts) {
            var typ = MemberListPopulator.GetTypeBySignature(netClassSignature);
            if (typ != null) {
                IntelliPrompt.ParameterInfo.Info.Clear();
                // ',' moves to the next parameter and ')' closes the popup.
                IntelliPrompt.ParameterInfo.ParameterDelimiterCharacter = ',';
                IntelliPrompt.ParameterInfo.CloseDelimiterCharacter = ')';

                switch (ISenseMethodType) {
                    case ShowNetClassMethodArgsISenseType.Constructor:
                        FillISenseParametersInfoForSpecifiedTypeAndConstructor(typ);
                        break;
                    case ShowNetClassMethodArgsISenseType.StaticMethod:
                        FillISenseParametersInfoForSpecifiedTypeAndCurrentMethod(typ, BindingFlags.Static);
                        break;
                    case ShowNetClassMethodArgsISenseType.InstanseMethod:
                        FillISenseParametersInfoForSpecifiedTypeAndCurrentMethod(typ, BindingFlags.Instance);
                        break;
                }

                if (IntelliPrompt.ParameterInfo.Info.Count > 0) {
                    ts.Offset = Caret.Offset;
                    ts.GoToNextNonWhitespaceOrCommentToken();

                    IntelliPrompt.ParameterInfo.SelectedIndex = 0;
                    HighlightCurParamInNetMethodISense(0);

                    // The popup stays open while the caret is within 20 characters after the
                    // current caret position.
                    IntelliPrompt.ParameterInfo.ValidTextRange = new TextRange(Caret.Offset, Caret.Offset + 20);
                    IntelliPrompt.ParameterInfo.Show(Caret.Offset);
                }
            }
        }

        /// <summary>
        /// Steps back from the caret to the method name, as the trigger did. Callers reach this
        /// only when that token has a parent token.
        /// </summary>
        private void FillISenseParametersInfoForSpecifiedTypeAndCurrentMethod(Type specifType, BindingFlags instancingType) {
            var ts = Document.GetTextStream(Caret.Offset);
            ts.GoToPreviousToken();
            ts.GoToPreviousNonWhitespaceToken();

            if (ts.TokenText == "@") {
                ts.GoToPreviousNonWhitespaceToken(); //with 2.0 a splat of variables into a method call made possible ex: [double]::Parse(@strVariable, numberformat)
            }

            var currMethodName = ts.TokenText;
            MethodInfo[] currMethods = new MethodInfo[0];
            // For a variable, the live object's method table is used and nothing is reflected; an
            // unknown method name on it adds no overloads.
            if (ts.Token.ParentToken.ID == (int)TokenId.Variable) {
                var obj = Language.GetPSObjectEnumeratorFromToken(Document, ts.Token.ParentToken);
                var methods = obj != null ? obj.GetMethodsInfo() : null;
                if (methods != null && methods.ContainsKey(currMethodName)) {
                    currMethods = methods[currMethodName];
                    foreach (var curMethod in currMethods) {
                        AddMethodParameterInfo(curMethod);
                    }
                    return;
                }
            }
            else {
                // For a type, every public method of the given binding kind, inherited statics
                // included, whose name matches ignoring case becomes one overload.
                currMethods = specifType.GetMethods(instancingType | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                foreach (var curMethod in currMethods) {
                    if (String.Equals(curMethod.Name, currMethodName, StringComparison.InvariantCultureIgnoreCase)) {
                        AddMethodParameterInfo(curMethod);
                    }
                }
            }
        }

        /// <summary>
        /// Each parameter is wrapped in &lt;paramN&gt;&lt;bb&gt;...&lt;/bb&gt;&lt;/paramN&gt; with
        /// N counted from 0, so HighlightCurParamInNetMethodISense can find and restyle one by
        /// index. Example: "Int32 Parse(&lt;param0&gt;&lt;bb&gt;String
        /// s&lt;/bb&gt;&lt;/param0&gt;)".
        /// </summary>
        private void AddMethodParameterInfo(MethodInfo methodInfo) {
            string strMethodTooltip = string.Format("{0} {1}(", IntelliPrompt.EscapeMarkupText(methodInfo.ReturnType.Name), IntelliPrompt.EscapeMarkupText(methodInfo.Name));
            var paramInfos = methodInfo.GetParameters();
            int parCou = 0;
            foreach (var paramInfo in paramInfos) {
                strMethodTooltip += string.Format("<param{0}><bb>{1} {2}</bb></param{0}>, ", parCou.ToString(),
                    IntelliPrompt.EscapeMarkupText(paramInfo.ParameterType.Name),
                    IntelliPrompt.EscapeMarkupText(paramInfo.Name));
                ++parCou;
            }
            strMethodTooltip = strMethodTooltip.Trim();
            strMethodTooltip = strMethodTooltip.TrimEnd(',');
            strMethodTooltip += ")";
            IntelliPrompt.ParameterInfo.Info.Add(strMethodTooltip);
        }

        /// <summary>
        /// One entry per public constructor, titled with the type's full name and using the same
        /// parameter tags as methods.
        /// </summary>
        private void FillISenseParametersInfoForSpecifiedTypeAndConstructor(Type specifType) {
            var consInfos = specifType.GetConstructors();

            foreach (var consInfo in consInfos) {
                var strMethodTooltip = string.Empty;
                strMethodTooltip += specifType.FullName + "(";
                var paramInfos = consInfo.GetParameters();
                var parCou = 0;
                foreach (var paramInfo in paramInfos) {
                    strMethodTooltip += string.Format("<param{0}><bb>{1} {2}</bb></param{0}>, ", parCou.ToString(),
                        IntelliPrompt.EscapeMarkupText(paramInfo.ParameterType.Name),
                        IntelliPrompt.EscapeMarkupText(paramInfo.Name));
                    ++parCou;
                }
                strMethodTooltip = strMethodTooltip.Trim();
                strMethodTooltip = strMethodTooltip.TrimEnd(',');
                strMethodTooltip += ")";
                IntelliPrompt.ParameterInfo.Info.Add(strMethodTooltip);
            }
        }

        /// <summary>
        /// Rewrites the selected overload's text so that only the given parameter uses &lt;b&gt;.
        /// Existing &lt;b&gt; tags go back to &lt;bb&gt; first, then the chosen index switches from
        /// &lt;bb&gt; to &lt;b&gt;. Example with index 1: "&lt;param1&gt;&lt;bb&gt;Int32
        /// x&lt;/bb&gt;&lt;/param1&gt;" becomes "&lt;param1&gt;&lt;b&gt;Int32
        /// x&lt;/b&gt;&lt;/param1&gt;". Callers make sure Info is not empty.
        /// </summary>
        private void HighlightCurParamInNetMethodISense(int parameterIndex) {
            string currMethodString = IntelliPrompt.ParameterInfo.Info[IntelliPrompt.ParameterInfo.SelectedIndex];
            currMethodString = currMethodString.Replace("><b>", "><bb>");
            currMethodString = currMethodString.Replace("</b><", "</bb><");
            currMethodString = currMethodString.Replace(string.Format("</bb></param{0}>", parameterIndex),
                string.Format("</b></param{0}>", parameterIndex));
            currMethodString = currMethodString.Replace(string.Format("<param{0}><bb>", parameterIndex),
                string.Format("<param{0}><b>", parameterIndex));
            currMethodString = currMethodString.Replace(string.Format("</bb></param{0}>", parameterIndex),
                string.Format("</b></param{0}>", parameterIndex));
            IntelliPrompt.ParameterInfo.Info[IntelliPrompt.ParameterInfo.SelectedIndex] = currMethodString;
        }

        #region AutoVariables and Operators

        private static string GetAutoVariableToolTip(string variableText) {
            // Returns null for names that are not automatic variables.
            return PSCommandISense.AutoVariables.Get(variableText);
        }

        private static string GetOperatorToolTip(string opText) {
            // Returns null for text that is not a known operator.
            return PSCommandISense.Operators.Get(opText);
        }

        private void PopulateMemberListWithAutoVars(string varStartTyped, bool bWithoutDollar) {
            foreach (string curVarName in PSCommandISense.AutoVariables.AllKeys) {
                if (varStartTyped.Trim().Length == 0 || curVarName.StartsWith(varStartTyped, StringComparison.InvariantCultureIgnoreCase)) {
                    // With bWithoutDollar, the pre-text drops the name's first character, so the
                    // item completes text typed after that character.
                    var mnli = !bWithoutDollar
                        ? new IntelliPromptMemberListItem(curVarName, (int) ImageIndex.Keyword, PSCommandISense.AutoVariables.Get(curVarName))
                        : new IntelliPromptMemberListItem(curVarName,
                            (int) ImageIndex.Keyword, PSCommandISense.AutoVariables.Get(curVarName), curVarName.Substring(1), string.Empty);

                    IntelliPrompt.MemberList.Add(mnli);
                }
            }
        }

        private void PopulateMemberListWithPSDrives(string varStartTyped, bool bWithoutDollar) {
            var startText = varStartTyped;
            // Strips a leading "$" and then "{" from the typed text before matching.
            if (startText.StartsWith("$")) {
                startText = startText.Substring(1);
            }
            if (startText.StartsWith("{")) {
                startText = startText.Substring(1);
            }
            foreach (string curVarName in PSCommandISense.PSDrives.Keys) {
                // Matches when either text is a prefix of the other. Example: "${en" gives "en",
                // which matches "env"; "$env:Path" gives "env:Path", which starts with "env", so
                // that drive is listed too.
                if (startText.Trim().Length == 0 || curVarName.StartsWith(startText, StringComparison.InvariantCultureIgnoreCase) || startText.StartsWith(curVarName, StringComparison.InvariantCultureIgnoreCase)) {
                    var varMemberText = "$" + curVarName + ":";
                    var mnli = !bWithoutDollar
                        ? new IntelliPromptMemberListItem(varMemberText,(int) ImageIndex.Drive, "")
                        : new IntelliPromptMemberListItem(varMemberText,
                            (int) ImageIndex.Drive, "", varMemberText.Substring(1), string.Empty);

                    IntelliPrompt.MemberList.Add(mnli);
                }
            }
        }

        private void PopulateMemberListWithScriptVariables(string varStartTyped, bool bWithoutDollar) {
            foreach (string curVarName in Language.ScriptVariables) {
                if (varStartTyped.Trim().Length == 0 || curVarName.StartsWith(varStartTyped, StringComparison.InvariantCultureIgnoreCase)) {
                    // Script variables that are also automatic variables are skipped, since those
                    // are listed by PopulateMemberListWithAutoVars.
                    if (PSCommandISense.AutoVariables.GetValues(curVarName) == null) {
                        var mnli = !bWithoutDollar
                            ? new IntelliPromptMemberListItem(curVarName, (int) ImageIndex.Keyword, PSCommandISense.AutoVariables.Get(curVarName))
                            : new IntelliPromptMemberListItem(curVarName,
                                (int) ImageIndex.Keyword, PSCommandISense.AutoVariables.Get(curVarName), curVarName.Substring(1), string.Empty);

                        IntelliPrompt.MemberList.Add(mnli);
                    }
                }
            }
        }
        #endregion

        private void PopulateMemberListWithFunctions(string funcStartTyped) {
            foreach (string curFuncDeclaration in Language.DeclaredFunctions) {
                // The function whose name equals the typed text exactly is left out; other
                // declared functions are filtered by prefix.
                if (!String.Equals(curFuncDeclaration, funcStartTyped, StringComparison.InvariantCultureIgnoreCase)) {
                    if (funcStartTyped.Trim().Length == 0 || curFuncDeclaration.StartsWith(funcStartTyped, StringComparison.InvariantCultureIgnoreCase)) {
                        if (!ISenseList.Contains(curFuncDeclaration)) {
                            ISenseList.Add(new IntelliPromptMemberListItem(curFuncDeclaration, (int) ImageIndex.Declaration, PSCommandISense.AutoVariables.Get(curFuncDeclaration)));
                        }
                    }
                }
            }

            // Then known shared functions are added; the Contains checks keep a name declared in
            // the script from appearing twice.
            foreach (string curFuncName in PSCommandISense.Functions.Keys) {
                if (funcStartTyped.Length == 0 || curFuncName.StartsWith(funcStartTyped, StringComparison.InvariantCultureIgnoreCase)) {
                    if (!ISenseList.Contains(curFuncName)) {
                        ISenseList.Add(new IntelliPromptMemberListItem(curFuncName, (int) ImageIndex.Declaration));
                    }
                }
            }
        }
        #endregion

        #region BreakPoints operations

        private void SetText(string text) {
            if (!IsDisposed) {
                if (InvokeRequired) {
                    // Synchronous: the calling thread waits until the text is appended on a new
                    // line.
                    Invoke(new Action<string>(SetText), new object[] {text});
                }
                else {
                    Text = Text + '\n' + text;
                }
            }
        }

        private void EnsureLineVisible(int lineIndex) {
            if (!IsDisposed) {
                if (InvokeRequired) {
                    Invoke(new Action<int>(EnsureLineVisible), new object[] {lineIndex});
                }
                else {
                    // Out-of-range lines are ignored; otherwise the line is scrolled into view and
                    // the caret moves to it.
                    if (lineIndex < Document.Lines.Count && lineIndex>=0) {
                        SelectedView.EnsureVisible(Document.Lines[lineIndex].StartOffset, true);
                        SelectedView.GoToLine(lineIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Add BreakPoint indicator  in (startOffset, endOffset) borders with guid identifier 
        /// </summary>
        /// <param name="startOffset"></param>
        /// <param name="endOffset"></param>
        /// <param name="guid"></param>
        public SpanIndicator AddBreakPointIndicator(int startOffset, int endOffset, Guid guid) {
            // An empty or reversed range adds nothing and returns null.
            if (startOffset >= endOffset) {
                return null;
            }

            SpanIndicator spanIndicator = null;

            try {
                var trOffset = new TextRange(startOffset, endOffset);
                var layer = GetInternalBreakPointSpanIndicatorLayer();

                // A range overlapping an existing internal breakpoint is refused and null is
                // returned; any exception is logged and null is returned too.
                if (!layer.OverlapsWith(trOffset)) {
                    spanIndicator = layer.Add(new BreakpointSpanIndicator(), trOffset);
                    spanIndicator.Tag = guid;
                }
            }
            catch (Exception e) {
                Logger.StaticLogError(e);
            }

            return spanIndicator;
        }

        /// <summary>
        /// External breakpoints share one indicator per range: an indicator already found in the
        /// range gets the new guid appended; otherwise a new indicator with its own guid list is
        /// created.
        /// </summary>
        public SpanIndicator AddExternalBreakPointIndicator(int startOffset, int endOffset, Guid guid) {
            if (startOffset >= endOffset) {
                return null;
            }

            SpanIndicator spanIndicator = null;

            try {
                // FindSpanIndicator returns the indicator with the lowest start offset in the
                // range, so overlapping requests attach to that one.
                spanIndicator = FindSpanIndicator(ExternalBreakpointKey, startOffset, endOffset);

                if (spanIndicator == null) {
                    var trOffset = new TextRange(startOffset, endOffset);
                    var layer = GetExternalBreakPointSpanIndicatorLayer();

                    spanIndicator = layer.Add(new BreakpointSpanIndicator(), trOffset);
                    spanIndicator.Tag = new List<Guid>();
                }

                ((List<Guid>)spanIndicator.Tag).Add(guid);
            }
            catch (Exception e) {
                Logger.StaticLogError(e);
            }

            return spanIndicator;
        }

        public SpanIndicatorLayer GetInternalBreakPointSpanIndicatorLayer() {
            // Both breakpoint layers use display priority 200, below the current-statement layer's
            // 300.
            return GetSpanIndicatorLayer("Breakpoint", 200);
        }

        public SpanIndicatorLayer GetExternalBreakPointSpanIndicatorLayer() {
            return GetSpanIndicatorLayer(ExternalBreakpointKey, 200);
        }

        /// <summary>
        /// Creates and registers the layer on first use; displayPriority applies only at creation,
        /// and an existing layer keeps its own.
        /// </summary>
        public SpanIndicatorLayer GetSpanIndicatorLayer(string layerKey, int displayPriority) {
            var layer = Document.SpanIndicatorLayers[layerKey];

            if (layer == null) {
                layer = new SpanIndicatorLayer(layerKey, displayPriority);
                Document.SpanIndicatorLayers.Add(layer);
            }

            return layer;
        }

        /// <summary>
        /// Find BreakPoint indicator Guid in (startOffset, endOffset) borders
        /// </summary>
        /// <param name="startOffset"></param>
        /// <param name="endOffset"></param>
        public Guid FindInternalBreakPointIndicatorGuid(int startOffset, int endOffset) {
            var spanIndicator = FindSpanIndicator("Breakpoint", startOffset, endOffset);
            // Guid.Empty means no internal breakpoint overlaps the range.
            if (spanIndicator == null || spanIndicator.Tag == null) {
                return Guid.Empty;
            }

            return (Guid)spanIndicator.Tag;
        }

        public List<Guid> FindExternalBreakPointIndicatorGuids(int startOffset, int endOffset) {
            var spanIndicator = FindSpanIndicator(ExternalBreakpointKey, startOffset, endOffset);

            // Null, not an empty list, means no external breakpoint overlaps the range.
            if (spanIndicator == null || spanIndicator.Tag == null) {
                return null;
            }

            return spanIndicator.Tag as List<Guid>;
        }

        public List<Guid> FindAllBreakPointIndicatorGuids(int startOffset, int endOffset) {
            var result = new List<Guid>();
            // External guids come first, then internal ones; the result is an empty list when
            // nothing overlaps.
            var spanIndicatorList = FindSpanIndicators(ExternalBreakpointKey, startOffset, endOffset);

            if (spanIndicatorList != null) {
                foreach (var spanIndicator in spanIndicatorList) {
                    if (spanIndicator.Tag != null && spanIndicator.Tag is List<Guid>) {
                        result.AddRange((List<Guid>)spanIndicator.Tag);
                    }
                }
            }

            spanIndicatorList = FindSpanIndicators("Breakpoint", startOffset, endOffset);

            if (spanIndicatorList != null) {
                foreach (var spanIndicator in spanIndicatorList) {
                    if (spanIndicator.Tag != null && spanIndicator.Tag is Guid) {
                        result.Add((Guid)spanIndicator.Tag);
                    }
                }
            }

            return result;
        }

        private SpanIndicator FindSpanIndicator(string layerKey, int startOffset, int endOffset) {
            var layer = Document.SpanIndicatorLayers[layerKey];

            if (layer == null) {
                return null;
            }

            var textRange = new TextRange(startOffset, endOffset);
            // Of the indicators overlapping the range, the one with the smallest start offset
            // wins, and ties keep the earlier array entry. Example: starts 40, 12, 12 return the
            // first 12. A missing layer or no overlap returns null.
            SpanIndicator[] spanIndicatorArray = layer.GetIndicatorsForTextRange(textRange);

            if (spanIndicatorArray == null || spanIndicatorArray.Length == 0) {
                return null;
            }

            SpanIndicator spanIndicator = spanIndicatorArray[0];

            foreach (SpanIndicator spanIndicatorCur in spanIndicatorArray) {
                if (spanIndicator.TextRange.StartOffset > spanIndicatorCur.TextRange.StartOffset) {
                    spanIndicator = spanIndicatorCur;
                }
            }

            return spanIndicator;
        }

        private List<SpanIndicator> FindSpanIndicators(string layerKey, int startOffset, int endOffset) {
            var layer = Document.SpanIndicatorLayers[layerKey];

            if (layer == null) {
                return null;
            }

            var textRange = new TextRange(startOffset, endOffset);
            SpanIndicator[] spanIndicatorArray = layer.GetIndicatorsForTextRange(textRange);

            if (spanIndicatorArray == null || spanIndicatorArray.Length == 0) {
                return null;
            }

            // Null rather than an empty list when the layer is missing or nothing overlaps.
            return spanIndicatorArray.ToList();
        }

        /// <summary>
        /// Find BreakPoint indicator range in (startOffset, endOffset) borders
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="isInternal"></param>
        public SpanIndicator FindBreakPointIndicatorByGuid(Guid guid, bool isInternal) {
            // Internal breakpoints match by their single Guid tag, external ones by membership in
            // their guid list.
            if (isInternal) {
                return FindBreakPointIndicatorByGuid(guid);
            }
            else {
                return FindExternalBreakPointIndicatorByGuid(guid);
            }
        }

        /// <summary>
        /// Find BreakPoint indicator by  guid 
        /// </summary>
        protected SpanIndicator FindBreakPointIndicatorByGuid(Guid guid) {
            var layers = Document.SpanIndicatorLayers["Breakpoint"]?.Cast<SpanIndicator>();
            if (layers == null) {
                return null;
            }

            return layers.FirstOrDefault(it => it.Tag != null && (Guid)it.Tag == guid);
        }

        protected SpanIndicator FindExternalBreakPointIndicatorByGuid(Guid guid) {
            var layers = Document.SpanIndicatorLayers[ExternalBreakpointKey]?.Cast<SpanIndicator>();
            if (layers == null) {
                return null;
            }

            return layers.FirstOrDefault(
                    it => it.Tag != null && (it.Tag as List<Guid>) != null && (it.Tag as List<Guid>).Contains(guid));
        }

        /// <summary>
        /// Remove BreakPoint indicator for guid 
        /// </summary>
        public int RemoveBreakPointIndicator(Guid guid, bool isInternal) {
            if (isInternal) {
                return RemoveBreakPointIndicator(guid);
            }
            else {
                return RemoveExternalBreakPointIndicator(guid);
            }
        }

        /// <summary>
        /// Returns the removed indicator's start offset, or -1 when the layer or the guid is not
        /// found.
        /// </summary>
        protected int RemoveBreakPointIndicator(Guid guid) {
            var layer = Document.SpanIndicatorLayers["Breakpoint"];

            if (layer == null) {
                return -1;
            }

            SpanIndicator spanIndicator = FindBreakPointIndicatorByGuid(guid);

            if (spanIndicator == null) {
                return -1;
            }

            layer.Remove(spanIndicator);

            return spanIndicator.TextRange.StartOffset;
        }

        protected int RemoveExternalBreakPointIndicator(Guid guid) {
            var layer = Document.SpanIndicatorLayers[ExternalBreakpointKey];

            if (layer == null) {
                return -1;
            }

            SpanIndicator spanIndicator = FindExternalBreakPointIndicatorByGuid(guid);

            if (spanIndicator == null) {
                return -1;
            }

            // Removes only this guid; the indicator stays while other external breakpoints share
            // it. The start offset is returned either way.
            var list = spanIndicator.Tag as List<Guid>;
            list.Remove(guid);
            if (list.Count == 0) {
                layer.Remove(spanIndicator);
            }

            return spanIndicator.TextRange.StartOffset;
        }
        #endregion BreakPoints operations

        #region CurrentLine operations

        /// <summary>
        /// Set new Current line indicator 
        /// </summary>
        /// <param name="lineIndex"></param>
        /// <param name="startOffset"></param>
        /// <param name="endOffset"></param>
        private void SetCurrentLineIndicator(int lineIndex, int startOffset, int endOffset) {
            // Empty lines get no mark, and a line that already carries a current-statement
            // indicator is not marked twice.
            if (Document.Lines[lineIndex].TextRange.AbsoluteLength > 0) {
                //set new current line indicator
                SpanIndicatorLayer layer = Document.SpanIndicatorLayers["Current statement"];
                if (layer == null) {
                    layer = new SpanIndicatorLayer("Current statement", 300);
                    Document.SpanIndicatorLayers.Add(layer);
                }
                if (!Document.Lines[lineIndex].SpanIndicators.Contains("Current statement")) {
                    // Spans the statement offsets passed in, with fixed foreground and background
                    // colors, on a layer created at priority 300 on first use.
                    layer.Add(new CurrentStatementSpanIndicator("Current statement", Color.Black, Color.FromArgb(255, 238, 98)), new TextRange(startOffset, endOffset));
                }
            }
        }

        /// <summary>
        /// Clear previously  Current line indicator 
        /// </summary>
        /// <param name="lineIndex"></param>
        private void ClearCurrentLineIndicator(int lineIndex) {
            // Removes the current-statement indicator from the line's own indicator list by key.
            // Every failure, including a line index out of range, is swallowed.
            try {
                if (Document.Lines[lineIndex].TextRange.AbsoluteLength > 0) {
                    //clear previously  Current line indicator
                    SpanIndicatorLayer layer = Document.SpanIndicatorLayers["Current statement"];
                    if (layer == null) {
                        layer = new SpanIndicatorLayer(
                            "Current statement", 300);
                        Document.SpanIndicatorLayers.Add(layer);
                    }
                    if (Document.Lines[lineIndex].SpanIndicators.Contains("Current statement")) {
                        try {
                            var lineIndicatorIndex =
                                Document.Lines[lineIndex].SpanIndicators.IndexOf("Current statement");
                            Document.Lines[lineIndex].SpanIndicators.RemoveAt(lineIndicatorIndex);
                              
                        }
                        catch {}
                    }
                }
            }
            catch {}
        }
        #endregion CurrentLine operations

        #region ErrorTextMark operations
        private void MarkErrorText(PipelineStateInfoEventArgs e) {
            // The syntax check's timer and the debugger call this from other threads; the mark is
            // made on the UI thread.
            if (InvokeRequired) {
                Invoke(new Action<PipelineStateInfoEventArgs>(MarkErrorText), e);
                return;
            }
            // Errors on empty lines are not marked; the previous mark was already removed when the
            // text changed.
            if (Document.Lines[e.LineNumber].TextRange.AbsoluteLength > 0) {
                //clear previously  ErrorText Range
                SpanIndicatorLayer layer = Document.SpanIndicatorLayers["Syntax error"];
                if (layer == null) {
                    // Priority 900 is above both breakpoint layers (200) and the current-statement
                    // layer (300).
                    layer = new SpanIndicatorLayer("Syntax error", 900);
                    Document.SpanIndicatorLayers.Add(layer);
                }
                // Only one error is marked at a time, so the hover tooltip can read index 0.
                layer.Clear("Syntax error");
                //Set new ErrorText Range
                var errorOffset = Document.Lines[e.LineNumber].StartOffset + e.OffsetInLine - 1;
                errorOffset = errorOffset > Document.Lines[e.LineNumber].EndOffset - 1 ? Document.Lines[e.LineNumber].EndOffset - 1 : errorOffset;
                TextRange errorTextRange = new TextRange(errorOffset, errorOffset + 1);
                // The Tag holds the escaped message with newlines turned into line breaks;
                // OnViewMouseHover shows it as the tooltip.
                var errorRange = new SyntaxErrorSpanIndicator() {
                    Tag = IntelliPrompt.EscapeMarkupText(e.Message).Replace("\n", "<br></br>")
                };
                layer.Add(errorRange, errorTextRange);
            }
        }
        #endregion ErrorTextMark operations

		/// <summary>
		/// Walks back from offset over switch options, line terminators, comment ends and backtick
		/// hyphens. It returns true on reaching the keyword "switch" and false on any other token
		/// or at the document start. Example: "switch -regex -" passes "-regex" and reaches
		/// "switch"; "switch ($x) -" stops at the parenthesis.
		/// </summary>
		private bool IsSwitchStatementBehind(int offset) {
			TextStream ts = Document.GetTextStream(offset);
			do {
				if (!ts.GoToPreviousNonWhitespaceToken() || ts.Token == null) {
					break;
				}

			    if (ts.Token.Key == "ReservedWordToken" && string.Equals(ts.TokenText, "switch", StringComparison.InvariantCultureIgnoreCase)) {
			        return true;
			    }
			} while (ts.Token.Key == "SwitchOptions"  ||
			         ts.Token.Key == "LineTerminatorToken" ||
			         ts.Token.Key == "CommentEndToken" ||
			         ts.Token.Key == "HyphenBackTick");
			return false;
		}
	}
}
