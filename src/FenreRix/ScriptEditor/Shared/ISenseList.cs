/*
 * Wraps the editor's IntelliPrompt member list and forwards adds, clears, shows and aborts to it.
 * It also reaches the list's internal list box through InternalBinder field lookups, so that exact
 * item lookup and focus can be queried. Show and CompleteWord do nothing when the list is empty.
 */
using System;

using ActiproSoftware.SyntaxEditor;

namespace FenreRix.ScriptEditor.Shared
{
    internal class ISenseList
    {
        public ISenseList(SyntaxEditor editor)
        {
            _memberListBinder = new InternalBinder(editor.IntelliPrompt.MemberList);
            // The box sits two private fields deep: field "m" of the member list, then field "e"
            // of that object.
            var ml = new InternalBinder(_memberListBinder.GetField("m"));
            _box = (IntelliPromptMemberListBox) ml.GetField("e");
            _memberList = editor.IntelliPrompt.MemberList;
        }

        public void Add(IntelliPromptMemberListItem item)
        {
            _memberList.Add(item);
        }

        public void Clear()
        {
            _memberList.Clear();
        }

        public bool Contains(String item)
        {
            // Exact-text lookup on the list box, where -1 means no item matches.
            return _box.FindStringExact(item) != -1;
        }

        public void Show()
        {
            if (_memberList.Count > 0)
                _memberList.Show();
        }

        public void Show(int offset, int length)
        {
            if (_memberList.Count > 0)
                _memberList.Show(offset, length);
        }

        public bool CompleteWord(int offset, int lenght)
        {
            // Returns false on an empty list without asking the member list to complete.
            return _memberList.Count > 0 && _memberList.CompleteWord(offset, lenght);
        }

        public bool ContainsFocus
        {
            get { return _box.ContainsFocus; }
        }

        public bool Visible
        {
            get { return _memberList.Visible; }
        }

        public void Abort()
        {
            _memberList.Abort();
        }

        private readonly IntelliPromptMemberListBox _box;
        private readonly InternalBinder _memberListBinder;
        private readonly IntelliPromptMemberList _memberList;
    }
}
