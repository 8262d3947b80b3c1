/*
 * Fills the IntelliPrompt member list with the subdirectories and files of a typed directory, or
 * with the shares of a typed UNC server. On auto-completion it replaces the typed path in the
 * document with the full path to the chosen item. MatchPath must be called first: it parses the
 * path at the caret with PathMathcer unless a PathMatchResult was passed in. That result supplies
 * the root path, the offsets to replace and whether the path is already quoted. ResolveResultPath
 * builds the replacement, adding a .\ prefix to relative paths and single quotes when needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ActiproSoftware.SyntaxEditor;
using System.Threading;
using FenreRix.ScriptEditor.Shared.Editor.Intellisense;

namespace FenreRix.ScriptEditor.Shared
{
    internal class PathCompleter : ISenseCompleterBase
    {
        private const string PathFormat = "{0}\\{1}";
        private const string SingleQuoteStringPathFormat = "'{0}'";
        private const string CurrentDirectoryPrefix = @".\";

        // Here semicollon ';' skeeped, because it is extremely uncommon character for path
        // '*' and '?' wildcards skipped
        private const string TypedPathSymbolsForSkipping = @"?*";

        // It association of dat & ps1 file, look like a PowerShell icon (convinient for PowerShell scriptwriter ;-D )
        private const int FolderIconIndex = 53; 
        
        /// <summary>
        /// Set by the constructor or by MatchPath; the text-change handler and NeedQuotes expect it
        /// to be set.
        /// </summary>
        private PathMatchResult _matchResult;

        internal PathCompleter(SyntaxEditor editor, PathMatchResult matchResult = null)
            : base(editor)
        {
            // File icons are later added to this same image list, keyed by extension, in
            // LoadFileNameListFromFileSystem.
            _editor.IntelliPrompt.MemberList.ImageList = SyntaxEditor.ReflectionImageList;
            _matchResult = matchResult;
        }

        #region properties

        protected override CharClass AllowedCharsClass
        {
            get
            {
                CharClass charClass = CharClass.NonWord;
                charClass.Remove('\\');
                charClass.Remove('/');
                charClass.Remove(':');
                charClass.Remove('*');
                charClass.Remove('?');
                charClass.Remove('"');
                charClass.Remove('<');
                charClass.Remove('>');
                charClass.Remove('|');
                return charClass;
            }
        }
        #endregion

        #region abstract methods realization

        internal bool MatchPath()
        {
            if (_matchResult == null)
            {
                // Parse returns null when parsing throws; the list then stays unfilled, yet the
                // method still returns true.
                _matchResult = new PathMathcer(_editor).Parse();
            }

            if (_matchResult != null)
            {
                PopulateMemberList(_editor.IntelliPrompt.MemberList, _matchResult.RootPath);
            }
            return true;
        }

        // ISense сompleter have to adjust typed and inserted in editor string and modify intellisense list when file path
        // was completet or closed intensionally (for example using efe67 keys)
        // ISense сompleter have no to adjust typed and inserted in editor string when file path
        // was completet non intensionally (for example file path was added by mouse double clik)
        protected override void Unbind()
        {
            // The list is aborted at once, but base.Unbind runs on a thread-pool thread after a 10
            // ms sleep, outside the current call.
            _editor.IntelliPrompt.MemberList.Abort();
            ThreadPool.QueueUserWorkItem(s =>
                                             {
                                                 Thread.Sleep(10);
                                                 base.Unbind();
                                             });
        }

        private bool NeedQuotes(string path)
        {
            // Quotes are added only to unquoted paths containing a space or comma; for example,
            // C:\Program Files\a.txt becomes 'C:\Program Files\a.txt'.
            return !_matchResult.QuotedString && (path.Contains(' ') || path.Contains(','));
        }

        protected override void _editor_DocumentTextChanged(object sender, DocumentModificationEventArgs e)
        {
            if (e.Modification.Type == DocumentModificationType.AutoComplete)
            {
                // Replaces from the start of the matched path up to EndOffset. That offset reaches
                // past the inserted item across the following tokens, up to a path breaker or the
                // line end, so leftover typed text after the caret is replaced too.
                _editor.Document.ReplaceText(
                     DocumentModificationType.Replace
                    , _matchResult.StartOffset
                    , _matchResult.EndOffset - _matchResult.StartOffset
                    , ResolveResultPath());
            }
            else if (e.Modification.Type == DocumentModificationType.Typing && TypedPathSymbolsForSkipping.IndexOf(e.Modification.InsertedText) >= 0)
            {
                // A typed '?' or '*' is found in TypedPathSymbolsForSkipping and removed right
                // after insertion, so wildcards cannot be typed into the path while this handler
                // is attached.
                _editor.Document.ReplaceText(
                    DocumentModificationType.Replace
                    , e.Modification.StartOffset
                    , e.Modification.InsertedText.Length
                    , string.Empty);
            }
        }
        #endregion

        #region methods

        protected override void PopulateMemberList(IntelliPromptMemberList memberList, string path)
        {
            try
            {
                // An existing directory lists its subdirectories before its files; otherwise only
                // a rooted UNC path such as \\server lists shares.
                if (Directory.Exists(path))
                {
                    LoadDirectoryNameListFromFileSystem(memberList, path);
                    LoadFileNameListFromFileSystem(memberList, path);
                }
                else if (Path.IsPathRooted(path) && new Uri(path).IsUnc)
                {
                    LoadShareNameListFromRemoteServer(memberList, path);
                }
            }
            catch (Exception exc)
            {
                // Any failure, such as denied access or a malformed URI, is logged, and the items
                // added so far stay in the list.
                Logger.StaticLogError(exc);
            }
        }

        private string ResolveResultPath()
        {
            // Worked example: RootPath "scripts/" becomes "scripts\". Because it is relative and
            // does not start with '.', it gets the ".\" prefix. It then loses its trailing
            // separator and is joined with tail "a.ps1" to give ".\scripts\a.ps1".
            string result = _matchResult.RootPath.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
            string tail = _editor.IntelliPrompt.MemberList.SelectedItem.Text;

            // Is the parth resolving for UNC share
            if (Path.IsPathRooted(tail) && new Uri(tail).IsUnc)
            {
                // Share items already hold the full \\server\share text, so they replace the path
                // as they are.
                return tail;
            }

            if (Path.IsPathRooted(result))
            {
                // Rooted paths are normalised; for example, C:\a\..\b\ becomes C:\b\.
                result = Path.GetFullPath(result);
            }
            else if (result[0] != '.')
            {
                result = result.Insert(0, CurrentDirectoryPrefix);
            }

            string stringPath = string.Format(PathFormat, result.TrimEnd(Path.DirectorySeparatorChar), tail);
            return NeedQuotes(stringPath) ? string.Format(SingleQuoteStringPathFormat, stringPath) : stringPath; //Add single quates if path including a whitespace char
        }

        private void LoadDirectoryNameListFromFileSystem(IntelliPromptMemberList memberList, string rootPath)
        {
            foreach (var direcotryPath in Directory.GetDirectories(rootPath))
            {
                memberList.Add(new IntelliPromptMemberListItem(Path.GetFileName(direcotryPath), FolderIconIndex));
            }
        }

        private void LoadShareNameListFromRemoteServer(IntelliPromptMemberList memberList, string server)
        {
            foreach (string share in new RemoteServerScanner().GetAllShares(server))
            {
                // The item text is the full share path: the server with trailing separators
                // removed, plus \share. ResolveResultPath recognises that text as UNC.
                memberList.Add(new IntelliPromptMemberListItem(string.Format(PathFormat, server.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), share), FolderIconIndex));
            }
        }

        private void LoadFileNameListFromFileSystem(IntelliPromptMemberList memberList, string rootPath)
        {
            // File icon resolving in editor is back here
            foreach (var filePath in Directory.GetFiles(Path.GetFullPath(rootPath)))
            {
                var ext = Path.GetExtension(filePath);
                if (string.IsNullOrEmpty(ext))
                {
                    // To eliminate situation when ext is empty (because it will be ArgumetException)
                    ext = ".";
                }

                // There is one icon per extension: the first file with a new extension supplies
                // the icon, stored under the extension as key, and later files reuse its index.
                if (!_editor.IntelliPrompt.MemberList.ImageList.Images.ContainsKey(ext))
                {
                    var icon = IconUtil.GetAssosiatedSmall(filePath);
                    _editor.IntelliPrompt.MemberList.ImageList.Images.Add(ext, icon);
                }
                memberList.Add(new IntelliPromptMemberListItem(System.IO.Path.GetFileName(filePath),
                    _editor.IntelliPrompt.MemberList.ImageList.Images.IndexOfKey(ext)));
            }
        }
        #endregion
    }
}
