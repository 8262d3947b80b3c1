/*
 * Base for IntelliPrompt completers that attach to a SyntaxEditor for one completion session and
 * then detach themselves. The constructor subscribes to editor and list-box events and records the
 * caret offset where completion began. It also installs this completer as the member list's Tag
 * and its own allowed characters, keeping the old values. Subclasses fill the list through
 * PopulateMemberList, and Show or CompleteWord then display or apply it. Unbind runs when the list
 * closes, the caret moves away from the start, the list is empty or a completion succeeds; it
 * removes the handlers and puts back Tag and AllowedCharacters.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor;

namespace FenreRix.ScriptEditor.Shared.Editor.Intellisense
{
    /// <summary>
    /// Sense for start identifiers word completer
    /// </summary>
    internal abstract class ISenseCompleterBase : IISenseCompleter
    {
        protected SyntaxEditor _editor;
        protected InternalBinder _memberListBinder;
        /// <summary>
        /// The member list's Tag from before binding, put back by Unbind.
        /// </summary>
        protected Object _tagValueOld;
        protected IntelliPromptMemberListBox _box;
        /// <summary>
        /// Caret offset when the session began; _editor_SelectionChanged compares each new
        /// selection against it.
        /// </summary>
        protected int _isenseStartPos;
        /// <summary>
        /// The member list's AllowedCharacters from before binding, put back by Unbind.
        /// </summary>
        private CharClass _allowedCharsOld;

        #region abstract

        protected abstract void PopulateMemberList(IntelliPromptMemberList memberList, string tokenText);

        #endregion

        protected ISenseCompleterBase(SyntaxEditor editor)
        {
            _editor = editor;
            _editor.IntelliPromptMemberListClosed += _editor_IntelliPromptMemberListClosed;
            _editor.DocumentPreTextChanging += _editor_DocumentPreTextChanging;
            _editor.DocumentTextChanged += _editor_DocumentTextChanged;
            _editor.KeyDown += _editor_KeyDown;

            // The previous Tag is saved before it is overwritten so that Unbind can hand the list
            // back in its earlier state.
            _tagValueOld = _editor.IntelliPrompt.MemberList.Tag;
            _editor.IntelliPrompt.MemberList.Tag = this;

            // Reaches the list box inside the member list through two private-field lookups, "m"
            // and then "e", so that IsSelectionVirtual changes can be watched; the cast throws if
            // the field holds another type.
            _memberListBinder = new InternalBinder(editor.IntelliPrompt.MemberList);
            var binder = new InternalBinder(_memberListBinder.GetField("m"));
            _box = (IntelliPromptMemberListBox)(binder.GetField("e"));
            _box.IsSelectionVirtualChanged += _box_IsSelectionVirtualChanged;
            _isenseStartPos = _editor.Caret.Offset;
            _editor.SelectionChanged += _editor_SelectionChanged;
            _allowedCharsOld = _editor.IntelliPrompt.MemberList.AllowedCharacters;

            // Each read of AllowedCharsClass builds a new CharClass from AllowedChars.
            _editor.IntelliPrompt.MemberList.AllowedCharacters = AllowedCharsClass;
        }

        protected ISenseCompleterBase(SyntaxEditor editor, string startCompleteText)
        {
            PopulateMemberList(editor.IntelliPrompt.MemberList, startCompleteText);
        }

        /// <summary>
        /// Show completer
        /// </summary>
        public void Show()
        {
            // An empty list is never shown; the completer detaches at once instead.
            if (_editor.IntelliPrompt.MemberList.Count > 0)
            {
                _editor.IntelliPrompt.MemberList.Show();
            }
            else
            {
                Unbind();
            }
        }

        /// <summary>
        /// With a non-empty range, asks the member list to complete the word at offset and lenght,
        /// and detaches only if it reports success, otherwise leaving the session open; a zero
        /// length just shows the list.
        /// </summary>
        public void CompleteWord(int offset, int lenght)
        {
            if (_editor.IntelliPrompt.MemberList.Count > 0)
            {
                if (lenght > 0)
                {
                    bool bRes = _editor.IntelliPrompt.MemberList.CompleteWord(offset, lenght);
                    if (bRes)
                    {
                        Unbind();
                    }
                }
                else
                {
                    Show();
                }
            }
            else
            {
                Unbind();
            }
        }

        #region overridable methods

        virtual protected void _box_IsSelectionVirtualChanged(object sender, EventArgs e)
        {
        }

        virtual protected void _editor_KeyDown(object sender, KeyEventArgs e)
        {
        }

        virtual protected void _editor_DocumentPreTextChanging(object sender, DocumentModificationEventArgs e)
        {
        }

        virtual protected void _editor_DocumentTextChanged(object sender, DocumentModificationEventArgs e)
        {
        }

        /// <summary>
        /// Cuts a completer if the caret is displaced against start of isense
        /// </summary>
        virtual protected void _editor_SelectionChanged(object sender, SelectionEventArgs e)
        {
            // Detaches when the selection starts after the start offset while the list box is in
            // virtual-selection mode, or ends before the start offset, that is, the caret moved
            // left of where completion began.
            if ((e.Selection.StartOffset > _isenseStartPos && _box.IsSelectionVirtual) || //group/single char del op. - ok
                (e.Selection.EndOffset < _isenseStartPos)) 
            {                                
                Unbind();
            }
        }

        virtual protected void _editor_IntelliPromptMemberListClosed(object sender, CancelEventArgs e)
        {
            Unbind();
        }

        virtual protected char[] AllowedChars
        {
            // No extra characters by default, which gives an empty CharClass.
            get { return new char[0]; }
        }

        virtual protected CharClass AllowedCharsClass
        {
            get
            {
                CharClass cc = new CharClass();
                foreach (char ch in AllowedChars)
                {
                    cc.Add(ch);
                }
                return cc;
            }
        }

        /// <summary>
        /// Undoes every change the main constructor made: the Tag, all six event handlers and
        /// AllowedCharacters.
        /// </summary>
        virtual protected void Unbind()
        {
            _editor.IntelliPrompt.MemberList.Tag = _tagValueOld;
            _tagValueOld = null;
            _editor.IntelliPromptMemberListClosed -= _editor_IntelliPromptMemberListClosed;
            _editor.DocumentPreTextChanging -= _editor_DocumentPreTextChanging;
            _editor.DocumentTextChanged -= _editor_DocumentTextChanged;
            _box.IsSelectionVirtualChanged -= _box_IsSelectionVirtualChanged;
            _editor.KeyDown -= _editor_KeyDown;
            _editor.SelectionChanged -= _editor_SelectionChanged;
            _editor.IntelliPrompt.MemberList.AllowedCharacters = _allowedCharsOld;
        }
        #endregion
    }
}
