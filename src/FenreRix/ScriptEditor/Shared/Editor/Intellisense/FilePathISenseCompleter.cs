using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Management.Automation;
using System.Windows.Forms;

using ActiproSoftware.SyntaxEditor;

namespace FenreRix.ScriptEditor.Shared.Editor.Intellisense
{
    internal class FilePathISenseCompleter : ISenseCompleterBase
    {
        public FilePathISenseCompleter(ActiproSoftware.SyntaxEditor.SyntaxEditor editor, string startCompleteText)
            : base(editor)
        {
            _editor.IntelliPrompt.MemberList.ImageList = _memberListImages;
            // The previous sort setting is saved so Unbind can put it back; the list is unsorted
            // so folders stay ahead of files.
            _bSortedValueOld = _editor.IntelliPrompt.MemberList.Sorted;
            _editor.IntelliPrompt.MemberList.Sorted = false;

            PopulateMemberList(editor.IntelliPrompt.MemberList, startCompleteText);
        }

        protected override CharClass AllowedCharsClass
        {
            get
            {
                CharClass _word = new CharClass();
                _word = CharClass.NonWord;
                // Path characters are taken out of the non-word class so they do not end the
                // completion while a path is typed.
                _word.Remove('\\');
                _word.Remove('/');
                _word.Remove(':');
                _word.Remove('*');
                _word.Remove('?');
                _word.Remove('"');
                _word.Remove('<');
                _word.Remove('>');
                _word.Remove('|');
                return _word;
            }
        }

#region Event Handlers

        protected override void _editor_DocumentTextChanged(object sender, DocumentModificationEventArgs e)
        {
            if (e.Modification.Type == DocumentModificationType.AutoComplete)
            {
                // Insert the opening quote first: it sits before the completed text, so inserting
                // it shifts everything after it by one, which _terminalPos already counts.
                if (_startPos != -1)
                    _editor.Document.InsertText(DocumentModificationType.Custom, _startPos, "'");
                if (_terminalPos != -1)
                    _editor.Document.InsertText(DocumentModificationType.Custom, _terminalPos, _terminalChar);
                _editor.Caret.Offset += _caretShift;
            }
        }

        protected override void _editor_DocumentPreTextChanging(object sender, DocumentModificationEventArgs e)
        {
            if (e.Modification.Type == DocumentModificationType.AutoComplete)
            {
                // The member list keeps the start offset of the word being completed in a private
                // field "l", read through the binder; the token just before it is the path
                // separator or path token.
                int beginTokenPosition = (int)_memberListBinder.GetField("l");
                TextStream ts = _editor.Document.GetTextStream(beginTokenPosition - 1);

                //handle folder case
                bool withNameChange = _editor.IntelliPrompt.MemberList.SelectedItem.ImageIndex == FOLDER_ICON_INDEX;

                //handle operator token "/"(only the non-terminal token is "/")
                if (ts.Token.Key == "OperatorToken" || ts.Token.Key == "Other") //the "/" seems is an Other
                {
                    if (ts.TokenText == "/") //be sure it is just "/" 
                    {
                        // Only a lone "/" token is rewritten, so other operators ending in "/" are
                        // left alone.
                        _editor.Document.ReplaceText(DocumentModificationType.AutoReplace, ts.Token.StartOffset, 1, "\\");
                    }
                }

                //handle file path mixed with space
                if (ts.Token.Key == "FilePathToken" || ts.Token.Key == "StringDefaultToken")
                {
                    if (ts.TokenText.Contains("/")) //only needed for filePath token
                    {
                        // The whole token is replaced, so every "/" in the path becomes "\", not
                        // just the last one.
                        _editor.Document.ReplaceText(DocumentModificationType.AutoReplace, ts.Token.TextRange, ts.TokenText.Replace('/', '\\'));
                    }

                    //in string part, no need check other condition.
                    if (ts.Token.Key == "StringDefaultToken")
                    {
                        //check whether the string is not closed right after the completed text
                        if (!ts.GoToNextToken() || ts.Token.Key != "DoubleQuoteStringEndToken" && ts.Token.Key != "SingleQuoteStringEndToken")
                        {
                            //some charactor we insert later.
                            ts.ReadTokenReverse();//move to the start, at ".
                            // Two reverse reads from the token after the string land on the
                            // opening quote token, so closeChar matches whichever quote (" or ')
                            // opened the string.
                            ts.ReadTokenReverse();//move back 1 more charactor
                            string closeChar = ts.TokenText;
                            ts.ReadToken();//move back to string endpoint.

                            // The closing char goes right after the inserted text, so the string
                            // is closed after the completed name.
                            _terminalPos = e.Modification.InsertionEndOffset;
                            _terminalChar = closeChar;//may be " or '
                            // A folder name may change the text after the insertion, so the caret
                            // steps back one to stay inside the quotes; a file leaves it in place.
                            _caretShift = withNameChange ? -1 : 0;
                        }
                        else
                        {
                            // The string is already closed here; for a file the caret moves past
                            // the existing end quote, for a folder it stays before it.
                            _caretShift = withNameChange ? 0 : 1; //caretBackOne = withNameChange or not.
                        }
                        return;
                    }

                    //when the filepath contains space, it will be splitted to two parts. So when the second
                    //part is selected, should insert one more "'"
                    //Attension: this is only for "FilePathToken"!
                    if (_editor.IntelliPrompt.MemberList.SelectedItem.Text.Contains(" "))
                    {
                        // Names with spaces split the path into two tokens, so the quote must open
                        // at the start of the path token rather than at the completed name.
                        _startPos = ts.Token.StartOffset;
                        // The extra 1 accounts for the opening quote inserted at _startPos before
                        // this offset is used.
                        _terminalPos = e.Modification.InsertionEndOffset + 1; //one more position for start above
                        _terminalChar = "'";//for argument, always use '
                        _caretShift = withNameChange ? -1 : 0; //caretBackOne = withNameChange or not.
                    }
                }
            }
        }
#endregion

#region Helper Functions
        protected override void Unbind()
        {
            _editor.IntelliPrompt.MemberList.Abort();
            // Restores the sort setting changed in the constructor, after aborting the open list.
            _editor.IntelliPrompt.MemberList.Sorted = _bSortedValueOld;
            base.Unbind();
        }

        protected override void PopulateMemberList(IntelliPromptMemberList memberList, string tokenText)
        {
            tokenText = tokenText.Replace('/', '\\');
            // Only absolute, fully qualified folders are listed; a relative path differs from its
            // GetFullPath result and yields an empty list.
            if (Directory.Exists(tokenText) && String.Equals(Path.GetFullPath(tokenText), tokenText, StringComparison.InvariantCultureIgnoreCase))
            {
                //will contains the item
                IntelliPromptMemberListItem mli;

                //folders
                SortedDictionary<string, string> pathData = new SortedDictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

                try
                {
                    //add directory names
                    string[] dirs = Directory.GetDirectories(tokenText);
                    foreach (string tmp in dirs)
                    {
                        // Folder keys are names only, and the dictionary sorts them
                        // case-insensitively, because the member list itself is left unsorted.
                        pathData.Add(Path.GetFileName(tmp), string.Empty);
                    }

                    //insert items to member list
                    foreach (string tmp in pathData.Keys)
                    {
                        mli = new IntelliPromptMemberListItem(tmp, FOLDER_ICON_INDEX);
                        mli.AutoCompletePreText = tmp;
                        memberList.Add(mli);
                    }

                    //search files

                    pathData.Clear();

                    dirs = Directory.GetFiles(tokenText);
                    foreach (string tmp in dirs)
                    {
                        // File keys are full paths, so sorting follows the full path, which within
                        // one folder matches sorting by name.
                        pathData.Add(tmp, string.Empty);
                    }

                    //insert items to member list

                    List<IntelliPromptMemberListItem> lstFilles = new List<IntelliPromptMemberListItem>(pathData.Count);

                    int index;
                    string key;
                    Icon ico;
                    foreach (string tmp in pathData.Keys)
                    {
                        key = Path.GetExtension(tmp);
                        // Files without an extension share the "." key, so they get one cached
                        // icon.
                        key = string.IsNullOrEmpty(key) ? "." : key;

                        if (!_memberListImages.Images.ContainsKey(key))
                        {
                            // Icons are cached per extension in a static list shared by all
                            // completers, so each extension is looked up once per process.
                            ico = IconUtil.GetAssosiatedSmall(tmp);
                            if (ico != null)
                            {
                                _memberListImages.Images.Add(key, ico);
                            }
                        }
                        // If no icon was found, IndexOfKey returns -1 and the item is shown
                        // without an image.
                        index = _memberListImages.Images.IndexOfKey(key);

                        string itemText = Path.GetFileName(tmp);
                        mli = new IntelliPromptMemberListItem(itemText, index);
                        lstFilles.Add(mli);
                    }

                    memberList.AddRange(lstFilles.ToArray());
                }
                catch { /*if access denied exception or some other exception.*/ }
            }
        }

#endregion

        /// <summary>
        /// Index into the shared reflection image list; the pre-change handler uses it to tell
        /// folders from files.
        /// </summary>
        private const int FOLDER_ICON_INDEX = 53;

        private static ImageList _memberListImages = ActiproSoftware.SyntaxEditor.SyntaxEditor.ReflectionImageList;
        
        private int _caretShift = 0;                            //the caret need extra move n char
        private bool _bSortedValueOld;                    

        private string _terminalChar = string.Empty;            //insert one more terminal char to the end. (may be ' or ") e.g: autocomplete characters
        private int _terminalPos = -1;                            //position to insert one more terminal char

        private int _startPos = -1;                                //in path contains space, need explicity begin with "'", this is the position
    }
}
