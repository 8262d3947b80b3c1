/*
 * Offers PowerShell drive variables in the member list and, once one is auto-completed, wraps it
 * in the ${...} form by inserting text around it. _editor_DocumentPreTextChanging runs before the
 * completion edit and records where and what to insert in four fields. _editor_DocumentTextChanged
 * then applies those inserts after the edit, so the two handlers must run in that order. The start
 * position is found by scanning back to a '$' from a position read out of the member list through
 * _memberListBinder.
 */
using System;
using System.Text.RegularExpressions;
using ActiproSoftware.SyntaxEditor;
using FenreRix.PSLanguage;

namespace FenreRix.ScriptEditor.Shared.Editor.Intellisense
{
    /// <summary>
    /// Automaticaly checks, that PS-Drive variable is ended with blancket and then insert this one.
    /// Because of it isense text middifier is used here
    /// </summary>
    internal class CompoundVariablesISenseCompleter : ISenseCompleterBase
    {
        private const int VariableIconIndex = 11;

        public CompoundVariablesISenseCompleter(SyntaxEditor editor, string startCompleteText)
            : base(editor)
        {
            PopulateMemberList(editor.IntelliPrompt.MemberList, startCompleteText);
        }

        // Insert text
        private int _startPos = -1;
        /// <summary>
        /// Offset where the completion edit ended; while it stays -1 the closing insert is skipped.
        /// </summary>
        private int _terminalPos = -1;
        private string _startInsertText = string.Empty;
        private string _finishInsertText = string.Empty;

        // If closed blancket does not exists will be inserted
        // If open blancket does not exists will be inserted
        // $Alias: -> ${Alias:}
        // ${Alias -> ${Alias}
        // Alias: -> ${Alias:}
        // Alias -> ${Alias}
        #region Update isense

        protected override void PopulateMemberList(IntelliPromptMemberList memberList, string PsDriveVariableStartTyped)
        {
            // For "$Env:Pa", group 1 is "$Env:" and group 2 is the drive name "Env"; the text
            // after group 1's length, here "Pa", becomes the prefix filter for that drive's
            // variables.
            Match match = Regex.Match(PsDriveVariableStartTyped, @"([\$]{?([a-z0-9]+)(:|$))", RegexOptions.IgnoreCase);
            if (match.Groups.Count > 1)
            {
                string filterText = PsDriveVariableStartTyped.Substring(match.Groups[1].Value.Length);
                foreach (var psDriveVariable in PSCommandISense.GetPSDriveVariables(match.Groups[2].Value))
                {
                    // An empty filter keeps every variable of the drive; the prefix test ignores
                    // case.
                    if (filterText.Length == 0 || psDriveVariable.StartsWith(filterText, StringComparison.InvariantCultureIgnoreCase))
                    {
                        var item = new IntelliPromptMemberListItem(psDriveVariable, VariableIconIndex);
                        memberList.Add(item);
                    }
                }
            }
        }
        #endregion

        #region Document modification and member list events

        protected override void _editor_DocumentTextChanged(object sender, DocumentModificationEventArgs e)
        {
            if (e.Modification.Type == DocumentModificationType.AutoComplete)
            {
                if (_startPos != -1)
                {
                    _editor.Document.InsertText(DocumentModificationType.Custom, _startPos, _startInsertText);
                }

                if (_terminalPos != -1)
                {
                    // The closing text goes after the completed item, and its offset is shifted by
                    // the length just inserted at _startPos, which lies before it.
                    _editor.Document.InsertText(DocumentModificationType.Custom, _terminalPos + _startInsertText.Length, _finishInsertText);
                }

                // Leaves the caret after the item and after any closing brace.
                _editor.Caret.Offset = _terminalPos + _startInsertText.Length + _finishInsertText.Length;

                // Because of item wasn't complited, after _editor.IntelliPrompt.MemberList.SelectedText
                _editor.IntelliPrompt.MemberList.Clear();
            }
        }

        protected override void _editor_DocumentPreTextChanging(object sender, DocumentModificationEventArgs e)
        {
            if (e.Modification.Type == DocumentModificationType.AutoComplete)
            {
                // A plain name (letters, digits, underscore) needs no braces unless the user
                // already typed a colon or an opening brace.
                bool variableNameChar = Regex.IsMatch(_editor.IntelliPrompt.MemberList.SelectedItem.Text, @"^[a-z0-9_]+$", RegexOptions.IgnoreCase);
                bool drivePrefixed = IsDollarStartWithBlancket();
                int nColon = e.Modification.DeletedText.IndexOf(':');

                // With no colon and a plain name nothing goes in front, so -1 disables the start
                // insert.
                _startPos = (variableNameChar && nColon == -1) ? -1 : GetStartPos(nColon);
                
                if (nColon != -1)
                {
                    // The typed drive prefix, such as "$Env:", is being replaced by the
                    // completion, so it is re-inserted; for a name that is not plain, "$Env:"
                    // becomes "${Env:".
                    _startInsertText = e.Modification.DeletedText.Substring(0, nColon + 1);
                    if (!variableNameChar && !_startInsertText.Contains("{"))
                    {
                        _startInsertText = _startInsertText.Insert(1, "{");
                    }
                }
                else if (_startPos != -1 && !drivePrefixed)
                {
                    _startInsertText = "{";
                }

                // A closing brace is added for names that need braces, or when an opening brace
                // was already typed after the '$'.
                _finishInsertText = (!variableNameChar || drivePrefixed) ? "}" : string.Empty;

                // Recorded before the edit runs; _editor_DocumentTextChanged uses it as the end of
                // the inserted item.
                _terminalPos = e.Modification.InsertionEndOffset;
            }
        }

        /// <summary>
        /// Runs before the edit, so the typed '$' is still in the document; walks back to it,
        /// stopping at offset 0 without testing that character. Returns the '$' offset when a colon
        /// was typed, so the re-inserted prefix lands where it was, and the offset after '$'
        /// otherwise, so "{" follows the '$'.
        /// </summary>
        private int GetStartPos(int nColon)
        {
            int i = (int)_memberListBinder.GetField("l");
            for (; i > 0 && (_editor.Document[i] != '$'); i--)
            { }

            return nColon != -1 ? i : i + 1;
        }

        /// <summary>
        /// Scans backwards from one past the member list's position and returns true when a '{'
        /// appears before the '$'; reaching the '$' or passing offset 0 first gives false.
        /// </summary>
        private bool IsDollarStartWithBlancket()
        {
            bool ret = false;
            for (int i = (int)_memberListBinder.GetField("l") + 1; i >= 0 && (_editor.Document[i] != '$'); i--)
            {
                if (_editor.Document[i] == '{')
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }
        #endregion
    }
}
