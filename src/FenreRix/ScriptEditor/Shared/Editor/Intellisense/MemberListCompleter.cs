/*
 * Builds IntelliPrompt completion lists for a PowerShell script editor. MemberListCompleter lists
 * .NET namespaces, types and members, and VariableCompleter lists automatic variables, script
 * variables and PS drives. MemberListCompleter does all its work in its constructor: it reads the
 * token where the word at the caret starts and either works out a namespace path from dotted text
 * or walks back past the dot to the expression before it. Reflection results go into the shared
 * PSCommandISense caches, keyed by lowercase namespace or by type signature, so a later request
 * for the same key copies the stored items instead of reflecting again. VariableCompleter keeps
 * the list's selection virtual until navigation keys or a click pick an item.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using ActiproSoftware.SyntaxEditor;
using FenreRix.Interfaces;
using FenreRix.PSLanguage;
using FenreRix.ScriptEditor.Shared.Properties;

namespace FenreRix.ScriptEditor.Shared.Editor.Intellisense
{
    /// <summary>
    /// The member list is filled once, by the constructor; Complete only opens the list or finishes
    /// the current word against it.
    /// </summary>
    internal class MemberListCompleter : ISenseCompleterBase
    {
        static readonly char[] allowedChars = new char[] { '{', '}' };
        private PSSyntaxEditorControl _editor;

        public MemberListCompleter(PSSyntaxEditorControl editor)
            : base(editor)
        {
            _editor = editor;
            // The start offset comes from GetWordTextRangeAtCaret, so a caret sitting just before
            // punctuation reads the word to its left.
            PopulateMemberList(GetWordTextRangeStartAtCaret(editor));
        }

        public static bool CanComplete(PSSyntaxEditorControl editor)
        {
            // The stream is positioned at the start of the word at the caret, so TokenText and
            // PeekTokenReverse describe that word and the token just before it.
            TextStream txt = editor.Document.GetTextStream(GetWordTextRangeStartAtCaret(editor));
            // Completion is offered only when the word at the caret is a dot, directly follows a
            // dot, or is an open square brace, a .NET type name or a dotted name. Any other token
            // returns false.
            if (txt.TokenText != "." && 
                !(txt.PeekTokenReverse() != null && editor.Document.GetTokenText(txt.PeekTokenReverse()) == ".") &&
                txt.Token.ID != PSLanguageXMLNames.TokenIDs.OpenSquareBrace &&
                txt.Token.ID != PSLanguageXMLNames.TokenIDs.NetClassStatic &&
                txt.Token.ID != PSLanguageXMLNames.TokenIDs.Dotted)
                return false;
            
            return true;
        }

        /// <summary>
        /// If the word starts with a dot or open bracket, nothing has been typed after it yet, so
        /// the list is just shown; otherwise the partial word is completed against it.
        /// </summary>
        public void Complete()
        {
            TextStream textStream = _editor.Document.GetTextStream(GetWordTextRangeStartAtCaret(_editor));
            TextRange wordTextRange = GetWordTextRangeAtCaret(_editor);

            if (textStream.Character == '.' || textStream.Character == '[')
            {
                Show();
                return;
            }

            CompleteWord(wordTextRange.StartOffset, wordTextRange.Length);
        }

        protected override char[] AllowedChars { get { return allowedChars; } }

        /// <summary>
        /// Left empty because the list is filled by the offset-based overload that the constructor
        /// calls.
        /// </summary>
        protected override void PopulateMemberList(IntelliPromptMemberList memberList, string tokenText)
        {
        }

        private static int GetWordTextRangeStartAtCaret(PSSyntaxEditorControl editor)
        {
            return GetWordTextRangeAtCaret(editor).StartOffset;
        }

        /// <summary>
        /// When the caret is on a punctuation character and is not at offset 0, the word range is
        /// taken one character back. For example, with the caret just before ")" in "$a.Len)", the
        /// range covers "Len" rather than the parenthesis. At the end of the document the caret
        /// offset is used as is.
        /// </summary>
        private static TextRange GetWordTextRangeAtCaret(PSSyntaxEditorControl editor)
        {
            if (editor.Caret.Offset < editor.LastOffset)
                if (Char.IsPunctuation(editor.Document.GetSubstring(editor.Caret.Offset, 1), 0))
                    if (editor.Caret.Offset > 0)
                        return editor.Document.GetWordTextRange(editor.Caret.Offset - 1);

            return editor.Document.GetWordTextRange(editor.Caret.Offset);
        }

        /// <summary>
        /// Handles two cases. Namespace or type text (a bracket, identifier or dotted token) is
        /// resolved to a namespace prefix and listed from loaded assemblies. Otherwise the stream
        /// steps back past the dot to the expression that owns the members. Any exception is logged
        /// and leaves the list as it is.
        /// </summary>
        private void PopulateMemberList(int offset)
        {
            try
            {
                TextStream txtSt = _editor.Document.GetTextStream(offset);
                // The NetClassStatic test sits inside the PeekTokenReverse null check, so it only
                // counts when a token exists before this one.
                if (txtSt.Token.ID == PSLanguageXMLNames.TokenIDs.OpenSquareBrace ||
                    txtSt.Token.ID == PSLanguageXMLNames.TokenIDs.Identifier ||
                    txtSt.Token.ID == PSLanguageXMLNames.TokenIDs.Dotted ||
                    (txtSt.PeekTokenReverse() != null &&
                        (txtSt.PeekTokenReverse().ID == PSLanguageXMLNames.TokenIDs.Dotted ||
                        txtSt.PeekTokenReverse().ID == PSLanguageXMLNames.TokenIDs.Identifier ||
                        txtSt.Token.ID == PSLanguageXMLNames.TokenIDs.NetClassStatic)))
                {
                    string namespaceToList = string.Empty;

                    // A lone dot means the namespace is the whole token just before it.
                    if (txtSt.TokenText == ".")
                    {
                        txtSt.ReadTokenReverse();
                        namespaceToList = txtSt.TokenText;
                    }
                    else
                    {
                        // The namespace is the part of the dotted text before the segment being
                        // typed. For "System.IO.Fi" with "Fi" typed, the match is found at index 2
                        // and the join gives "System.IO". If no segment matches, the namespace
                        // stays empty and the root "system" listing is used.
                        string[] namespaces = txtSt.TokenText.Split('.');
                        string wordTyped = _editor.Document.GetWordText(offset);
                        if (string.Equals(wordTyped, "."))
                            return;
                        for (int i = 0; i < namespaces.Length; i++)
                        {
                            if (string.Equals(wordTyped, namespaces[i], StringComparison.InvariantCultureIgnoreCase))
                            {
                                namespaceToList = string.Join(".", namespaces, 0, i);
                                break;
                            }
                        }
                    }

                    PopulateMemberListWithDotnetMembers(namespaceToList);
                    return;
                }
                else if (txtSt.TokenText != ".")
                {
                    // Moves from a partly typed member name back onto its dot; the next step then
                    // moves onto the expression before the dot.
                    txtSt.GoToPreviousToken();
                }

                txtSt.GoToPreviousToken();
                // Skips a parenthesised call or group, so in "$x.Foo()." the stream lands on the
                // token before "(".
                if (txtSt.Token.Key == "CloseParenthesisToken")
                    if (txtSt.GoToPreviousMatchingToken(txtSt.Token, PSLanguageXMLNames.TokenIDs.OpenParenthesis))
                        txtSt.GoToPreviousToken();
                // An indexed expression such as "$arr[0]." lists members of the array's element
                // type, found from the variable before the bracket.
                if (txtSt.Token.Key == "CloseSquareBraceToken")
                    if (txtSt.GoToPreviousMatchingToken(txtSt.Token, PSLanguageXMLNames.TokenIDs.OpenSquareBrace))
                    {
                        txtSt.GoToPreviousToken();
                        PopulateMemberListForPSCollectionVariableToken(txtSt.Token);
                        return;
                    }

                // For this token kind the members come from the token's .NET type; any array type
                // is listed as System.Array.
                if (txtSt.Token.Key == "NetClassStaticMethodExpandMethod")
                {
                    Type type = _editor.Language.GetNetType(txtSt.Token);
                    if (type != null)
                        if (type.FullName != null)
                        {
                            string typeFullName = type.FullName;
                            if (type.FullName.EndsWith("[]"))
                                typeFullName = "system.array";
                            PopulateMemberListWithMethods(typeFullName, IntelliPromptTypeMemberFlags.Instance);
                        }
                    return;
                }

                // Covers variables, automatic variables and any token that has a parent token.
                if (txtSt.Token.ParentToken != null || txtSt.Token.Key == "VariableToken" ||
                    txtSt.Token.Key == "PSAutoVars")
                    PopulateMemberListForPSVariableToken(txtSt.Token);
            }
            catch (Exception e)
            {
                Logger.StaticLastCreatedLogger.LogError(e);
            }

        }

        /// <summary>
        /// A PSObjectEnumerator for the token is tried first, and its PowerShell properties and
        /// methods are used; the static .NET type is the fallback when none is returned.
        /// </summary>
        private void PopulateMemberListForPSVariableToken(IToken token)
        {
            PSObjectEnumerator pse = _editor.Language.GetPSObjectEnumeratorFromToken(_editor.Document, token);
            if (pse != null)
            {
                PopulateMemberListFromPSObjectEnumerator(pse);
                return;
            }
            Type type = _editor.Language.GetNetType(token);
            if (type != null)
                if (type.FullName != null)
                    PopulateMemberListWithMethods(type.FullName,
                        IntelliPromptTypeMemberFlags.Instance);
        }

        private void PopulateMemberListForPSCollectionVariableToken(IToken token)
        {
            PSObjectEnumerator pse = _editor.Language.GetPSObjectEnumeratorFromToken(_editor.Document, token);
            if (pse != null)
            {
                PSObject psob = pse.InternalObject;
                // The runtime type of the wrapped base object decides the element type, rather
                // than the declared type.
                Type type = psob.BaseObject.GetType();
                PopulateByElementType(type);
                return;
            }
            Type collectionType = _editor.Language.GetNetType(token);
            PopulateByElementType(collectionType);
        }

        /// <summary>
        /// Only array types give entries; other collection types and null add nothing.
        /// </summary>
        private void PopulateByElementType(Type collectionType)
        {
            if (collectionType != null && collectionType.IsArray)
            {
                Type type = collectionType.GetElementType();
                if (type != null)
                    if (type.FullName != null)
                        PopulateMemberListWithMethods(type.FullName,
                                                      IntelliPromptTypeMemberFlags.Instance);
            }
        }

        /// <summary>
        /// Entries go to the editor's ISenseList, with image index 19 for properties and 15 for
        /// methods, and a name already present is not added twice.
        /// </summary>
        private void PopulateMemberListFromPSObjectEnumerator(PSObjectEnumerator pse)
        {
            foreach (PSPropertyInfo psp in pse.Properties.Values)
                if (!_editor.ISenseList.Contains(psp.Name))
                    _editor.ISenseList.Add(new IntelliPromptMemberListItem(psp.Name, 19, GetTooltipFromPSPropertyInfo(psp)));
            foreach (PSMethodInfo psm in pse.Methods.Values)
                if (!_editor.ISenseList.Contains(psm.Name))
                    _editor.ISenseList.Add(new IntelliPromptMemberListItem(psm.Name, 15, GetTooltipFromPSMethodInfo(psm)));
        }

        /// <summary>
        /// Gives "TypeName Name", escaped for markup; any exception thrown while reading the
        /// property gives an empty string.
        /// </summary>
        internal static string GetTooltipFromPSPropertyInfo(PSPropertyInfo propertyInfo)
        {
            try
            {
                return IntelliPrompt.EscapeMarkupText(string.Format("{0} {1}", propertyInfo.TypeNameOfValue,
                                                                    propertyInfo.Name));
            }
            catch // sometimes a null reference exception is thrown
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Shows the first overload definition followed by an overload-count suffix from the
        /// resources. With 4 definitions the plural suffix is formatted with 3. If an exception is
        /// thrown, whatever text was built before it is still escaped and returned.
        /// </summary>
        internal static string GetTooltipFromPSMethodInfo(PSMethodInfo methodInfo)
        {
            string desc = string.Empty;
            try
            {
                if (methodInfo.OverloadDefinitions.Count > 0)
                {
                    desc = methodInfo.OverloadDefinitions[0];
                    if (methodInfo.OverloadDefinitions.Count == 2)
                        desc += Resources.TLTIP_METHOD_PLUS_OVERLOAD;
                    else if (methodInfo.OverloadDefinitions.Count > 2)
                        desc += string.Format(Resources.TLTIP_METHOD_PLUS_OVERLOADS, methodInfo.OverloadDefinitions.Count - 1);
                }
            }
            catch
            { }
            return IntelliPrompt.EscapeMarkupText(desc);
        }

        private void PopulateMemberListWithMethods(string netClassSignature, IntelliPromptTypeMemberFlags instanceType)
        {
            // A cache hit copies the stored items without reflection. A type that cannot be
            // resolved is never cached, so it is looked up again on each call.
            if (PSCommandISense.StaticMembersCache.ContainsKey(netClassSignature))
            {
                foreach (IntelliPromptMemberListItem mi in PSCommandISense.StaticMembersCache[netClassSignature])
                    _editor.IntelliPrompt.MemberList.Add(mi);
            }
            else
            {
                Type type = MemberListPopulator.GetTypeBySignature(netClassSignature);

                if (type != null)
                {
                    // Constructors, fields, methods and properties are added with Public plus the
                    // caller's instance-or-static flag.
                    _editor.IntelliPrompt.MemberList.AddReflectionForTypeMembers(type,
                     IntelliPromptTypeMemberFlags.Constructor | IntelliPromptTypeMemberFlags.Field |
                       IntelliPromptTypeMemberFlags.Method | IntelliPromptTypeMemberFlags.Property |
                       IntelliPromptTypeMemberFlags.Public | instanceType);
                    PSCommandISense.StaticMembersCache[netClassSignature] = new List<IntelliPromptMemberListItem>();

                    // The whole member list is walked, so items that were already in it before
                    // this call and have a MemberInfo tag also get a tooltip and go into this
                    // signature's cache.
                    foreach (IntelliPromptMemberListItem li in _editor.IntelliPrompt.MemberList)
                    {
                        MemberInfo memberInfo = (MemberInfo)li.Tag;
                        if (memberInfo != null)
                        {
                            // The IntelliPrompt flag is mapped to the matching BindingFlags value,
                            // so the overload count in the tooltip uses the same kind of members.
                            li.Description = GetNetMemberTooltip(memberInfo,(instanceType == IntelliPromptTypeMemberFlags.Instance)? BindingFlags.Instance : BindingFlags.Static);
                            PSCommandISense.StaticMembersCache[netClassSignature].Add(li);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists namespaces and types under a namespace, using a cache keyed by the lowercase
        /// namespace. On a miss it reflects over every assembly loaded in the AppDomain, drops
        /// non-visible types, fills in missing descriptions and stores the result.
        /// </summary>
        private void PopulateMemberListWithDotnetMembers(string namespaceToList)
        {
            namespaceToList = namespaceToList.ToLower();
            if (PSCommandISense.InstanceMembersCache.ContainsKey(namespaceToList))
                foreach (IntelliPromptMemberListItem mi in PSCommandISense.InstanceMembersCache[namespaceToList])
                    _editor.IntelliPrompt.MemberList.Add(mi);
            else
            {
                StringCollection nspaces = new StringCollection();
                
                // An empty namespace lists "system" along with the root. A name that does not
                // start with system is also tried under System, so "io" searches both "System.io"
                // and "io".
                if (namespaceToList == string.Empty) 
                    nspaces.Add("system");
                else if (!namespaceToList.StartsWith("system.") && namespaceToList != "system") 
                    nspaces.Add("System." + namespaceToList);

                nspaces.Add(namespaceToList);

                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                // One flag set is built for each assembly, because the reflection call takes the
                // flags as an array matching the assembly array.
                IntelliPromptNamespaceAndTypeFlags[] namespaceAndTypeFlags = new IntelliPromptNamespaceAndTypeFlags[assemblies.Length];
                for (int i = 0; i < namespaceAndTypeFlags.Length; i++)
                    namespaceAndTypeFlags[i] = IntelliPromptNamespaceAndTypeFlags.PublicAccess | IntelliPromptNamespaceAndTypeFlags.StaticKeyword | IntelliPromptNamespaceAndTypeFlags.AlwaysUseFriendlyTypeName;
                
                try
                {
                    // Exceptions raised while reflecting over the assemblies are swallowed, so
                    // whatever items were added before the failure are kept and cached.
                    _editor.IntelliPrompt.MemberList.AddReflectionForAssemblyNamespacesAndTypes(assemblies, namespaceAndTypeFlags, nspaces, null, true);
                }
                catch (Exception)
                { }

                // At the root level, PowerShell's short type names are added, unless an item with
                // the same text (ignoring case) is already present or the loaded type is null.
                if (String.IsNullOrEmpty(namespaceToList))
                {
                    List<string> typesAdded = new List<string>();
                    foreach (IntelliPromptMemberListItem mi in _editor.IntelliPrompt.MemberList)
                        typesAdded.Add(mi.Text.ToLower());

                    foreach (string sType in PSCommandISense.ShortTypes)
                    {
                        Type t = PSCommandISense.LoadedTypes[sType];
                        if (!typesAdded.Contains(sType.ToLower()) && t != null)
                            _editor.IntelliPrompt.MemberList.Add(new IntelliPromptMemberListItem(sType, 26, "class " + t.FullName));
                    }
                }

                // The cache is built from the list after the removals, so later hits also leave
                // out hidden types.
                List<IntelliPromptMemberListItem> listItemsCache = new List<IntelliPromptMemberListItem>();
                for (int i = 0; i < _editor.IntelliPrompt.MemberList.Count; i++)
                {
                    IntelliPromptMemberListItem li = _editor.IntelliPrompt.MemberList[i];
                    if (li.Tag is Type)
                    {
                        Type type = (Type)li.Tag;
                        if (!type.IsVisible)
                        {
                            // If this type is hidden for us, remove the type from the member list and decrement our index
                            _editor.IntelliPrompt.MemberList.RemoveAt(i);
                            i--;
                            li = null;
                        }
                    }

                    // Ignore any null member list items
                    if (li != null)
                    {
                        // Items without a description get one from GetDotNetMemberToolTip, built
                        // from the item's Tag.
                        if (li.Description == null)
                            li.Description = GetDotNetMemberToolTip(li.Tag);
                        listItemsCache.Add(li);
                    }
                }

                // The key is lowercased, matching the lookup at the start of the method.
                PSCommandISense.InstanceMembersCache.Add(namespaceToList.ToLower(), listItemsCache);
            }
        }

        /// <summary>
        /// A tag that is not a Type is treated as a namespace. Enum is tested before struct because
        /// enums are also value types, and delegate before class, so typeof(DayOfWeek) gives "enum
        /// System.DayOfWeek".
        /// </summary>
        private static string GetDotNetMemberToolTip(object liTag)
        {
            string description = "";
            if (!(liTag is Type))
                description = string.Format("namespace {0}", liTag.ToString());
            else
            {
                Type t = ((Type)liTag);
                if (t.IsEnum)
                    description = "enum";
                else if (t.IsInterface)
                    description = "interface";
                else if (t.IsValueType)
                    description = "struct";
                else if (t.IsSubclassOf(typeof(Delegate)))
                    description = "delegate";
                else
                    description = "class";
                description += string.Format(" {0}", t.FullName);
            }
            return description;
        }

        /// <summary>
        /// Builds a one-line signature for a reflected member, escaped for markup. Any member type
        /// without a case here, constructors included, gives an empty string.
        /// </summary>
        private static string GetNetMemberTooltip(MemberInfo memberInfo, BindingFlags instanceType)
        {
            string ret = string.Empty;
            MemberTypes memberType = memberInfo.MemberType;
            switch (memberType)
            {
                case MemberTypes.Constructor | MemberTypes.Event:
                    break;
                case MemberTypes.Event:
                    EventInfo eventInfo = (EventInfo)memberInfo;
                    ret = eventInfo.EventHandlerType.Name + " " + eventInfo.DeclaringType.Name + "." + eventInfo.Name;
                    break;
                // A field's tooltip shows the declaring type's full name and the field name,
                // without the field's type.
                case MemberTypes.Field:
                    FieldInfo fieldInfo = (FieldInfo)memberInfo;
                    ret = memberInfo.DeclaringType.FullName + "." + fieldInfo.Name;
                    break;
                case MemberTypes.Method:
                    Type declaringType = memberInfo.DeclaringType;

                    MethodInfo methodInfo = (MethodInfo)memberInfo;
                    // Overloads are counted as the public methods of the declaring type, with the
                    // same binding flag, whose names match ignoring case; GetMethods without
                    // DeclaredOnly also returns inherited ones.
                    MethodInfo[] methodInfos = declaringType.GetMethods(BindingFlags.Public | instanceType);

                    int overloadNumber = 0;
                    foreach (MethodInfo mInfo in methodInfos)
                        if (String.Equals(mInfo.Name, memberInfo.Name, StringComparison.InvariantCultureIgnoreCase))
                            overloadNumber++;

                    // Each parameter adds "Type name, ", so the result ends in ", ". Trim removes
                    // the trailing space and TrimEnd removes the comma before the ")" is added.
                    // For a method Foo(int a) on class C returning string, this gives "String
                    // C.Foo(Int32 a)".
                    ret = methodInfo.ReturnType.Name + " " + memberInfo.DeclaringType.Name + "." + methodInfo.Name + "(";
                    ParameterInfo[] methodParams = methodInfo.GetParameters();
                    foreach (ParameterInfo pi in methodParams)
                        ret += pi.ParameterType.Name + " " + pi.Name + ", ";
                    ret = ret.Trim();
                    ret = ret.TrimEnd(',');
                    ret += ")";
                    // Two overloads use the singular suffix; three or more use the plural one with
                    // the count of other overloads.
                    if (overloadNumber > 1)
                    {
                        if (overloadNumber == 2)
                            ret += Resources.TLTIP_METHOD_PLUS_OVERLOAD;
                        else
                            ret += string.Format(Resources.TLTIP_METHOD_PLUS_OVERLOADS, overloadNumber - 1);
                    }
                    break;
                case MemberTypes.Property:
                    PropertyInfo propertyInfo = (PropertyInfo)memberInfo;
                    ret = propertyInfo.PropertyType.Name + " " + memberInfo.DeclaringType.Name + "." + propertyInfo.Name;
                    break;
            }
            return IntelliPrompt.EscapeMarkupText(ret);
        }
        
    }

    /// <summary>
    /// Lists variable and drive completions and keeps the list's selection virtual, which
    /// highlights an item without selecting it, until the user picks one.
    /// </summary>
    internal class VariableCompleter : ISenseCompleterBase
    {
        static readonly char[] allowedChars = new char[] { '{', '}' };
        /// <summary>
        /// Set by navigation keys and mouse clicks on the list, so a selection the user makes is
        /// not turned back into a virtual one.
        /// </summary>
        private bool _ignoreHide;
        private InternalBinder _boxBinder;
        private bool _dollarComplete;

        public VariableCompleter(PSSyntaxEditorControl editor, string startCompleteText, bool dollarComplete)
            : base(editor)
        {
            // The binder is created and the handlers attached before the list is filled.
            // _dollarComplete is set before PopulateMemberList, which reads it.
            _boxBinder = new InternalBinder(_box);
            _box.MouseDown += _box_MouseDown;
            _box.VisibleChanged += _box_VisibleChanged;
            _dollarComplete = dollarComplete;
            PopulateMemberList(_editor.IntelliPrompt.MemberList, startCompleteText);
        }

        /// <summary>
        /// Each time the list appears, its real selection is cleared and the same index is set as
        /// the virtual selection through the binder's named property.
        /// </summary>
        void _box_VisibleChanged(object sender, EventArgs e)
        {
            if (_box.Visible)
            {
                int lastItem = _box.SelectedIndex;
                _box.SelectedIndex = -1;
                _boxBinder.SetProperty("VirtualSelectedIndex", lastItem);
            }
        }
        protected override char[] AllowedChars { get { return allowedChars; } }

        /// <summary>
        /// A real selection whose text differs from the word at the caret (ignoring case) is turned
        /// back into a virtual one, unless the user picked it with a key or the mouse.
        /// </summary>
        protected override void _box_IsSelectionVirtualChanged(object sender, EventArgs e)
        {
            if (!_ignoreHide && _box.SelectedIndex != -1 && !_box.IsSelectionVirtual && !string.Equals(_editor.Document.GetWordText(_editor.Caret.Offset), _box.SelectedItem.ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                int lastItem = _box.SelectedIndex;
                _box.SelectedIndex = -1;
                _boxBinder.SetProperty("VirtualSelectedIndex", lastItem);
            }
        }

        /// <summary>
        /// PageDown, PageUp, Up and Down count as picking an item; any other key clears the flag.
        /// Keys are only tracked while the list is visible.
        /// </summary>
        protected override void _editor_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (_box.Visible)
                switch (e.KeyData)
                {
                    case System.Windows.Forms.Keys.Next:
                    case System.Windows.Forms.Keys.Prior:
                    case System.Windows.Forms.Keys.Up:
                    case System.Windows.Forms.Keys.Down:
                        _ignoreHide = true;
                        break;
                    default:
                        _ignoreHide = false;
                        break;
                }
        }

        /// <summary>
        /// Handlers are detached and the member list is aborted before the base class unbinds.
        /// </summary>
        protected override void Unbind()
        {
            _box.MouseDown -= _box_MouseDown;
            _box.VisibleChanged -= _box_VisibleChanged;
            _editor.IntelliPrompt.MemberList.Abort();
            base.Unbind();
        }

        /// <summary>
        /// The order sets the list order: automatic variables, then script variables, then PS
        /// drives.
        /// </summary>
        protected override void PopulateMemberList(IntelliPromptMemberList memberList, string tokenText)
        {
            PopulateMemberListWithAutoVars(memberList, tokenText, _dollarComplete);
            PopulateMemberListWithScriptVariables(memberList, tokenText, _dollarComplete);
            PopulateMemberListWithPSDrives(memberList, tokenText, _dollarComplete);
        }

        /// <summary>
        /// Moving the selection end before the offset where completion started ends the session.
        /// </summary>
        protected override void _editor_SelectionChanged(object sender, SelectionEventArgs e)
        {
            if (e.Selection.EndOffset < _isenseStartPos)
                Unbind();
        }

        private void _box_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            _ignoreHide = true;
        }

        private void PopulateMemberListWithAutoVars(IntelliPromptMemberList memberList, string varStartTyped, bool bWithoutDollar)
        {
            MemberListPopulator mplp = new MemberListPopulator();
            mplp.PopulateMemberListWithAutoVars(varStartTyped, bWithoutDollar);
            memberList.AddRange(mplp.Items.ToArray());
        }

        /// <summary>
        /// A leading "$" and then "{" are stripped, so "${env" is compared as "env". A drive
        /// matches when the typed text is blank, is a prefix of the drive name, or begins with the
        /// drive name (for example "env:Pa" still matches "env").
        /// </summary>
        private void PopulateMemberListWithPSDrives(IntelliPromptMemberList memberList, string varStartTyped, bool bWithoutDollar)
        {
            string varStart = varStartTyped;
            if (varStart.StartsWith("$")) 
                varStart = varStart.Substring(1);
            if (varStart.StartsWith("{"))
                varStart = varStart.Substring(1);
            foreach (string psDriveName in PSCommandISense.PSDrives.Keys)
            {
                if (varStart.Trim().Length == 0 || psDriveName.StartsWith(varStart, StringComparison.InvariantCultureIgnoreCase) || varStart.StartsWith(psDriveName, StringComparison.InvariantCultureIgnoreCase))
                {
                    string text = "$" + psDriveName + ":";
                    // Each item's text is "$name:" with image index 22. When bWithoutDollar is
                    // set, the same text without the dollar is passed as the fourth argument and
                    // an empty string as the fifth.
                    IntelliPromptMemberListItem mli = (!bWithoutDollar) ? new IntelliPromptMemberListItem(text, 22, "") : new IntelliPromptMemberListItem(text, 22, "", text.Substring(1), string.Empty);
                    memberList.Add(mli);
                }
            }
        }

        /// <summary>
        /// Script variables are matched by prefix, ignoring case, against the typed text as it is,
        /// with no "$" stripped; blank text matches all of them.
        /// </summary>
        private void PopulateMemberListWithScriptVariables(IntelliPromptMemberList memberList, string varStartTyped, bool bWithoutDollar)
        {
            foreach (string varName in ((PSSyntaxEditorControl)_editor).Language.ScriptVariables)
                if (varStartTyped.Trim().Length == 0 || varName.StartsWith(varStartTyped, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Names for which AutoVariables returns values are skipped; these were already
                    // listed as automatic variables.
                    if (PSCommandISense.AutoVariables.GetValues(varName) == null)
                    {
                        // Image index 51; with bWithoutDollar the name without its first character
                        // is passed as the extra argument.
                        IntelliPromptMemberListItem mli = (!bWithoutDollar) ? new IntelliPromptMemberListItem(varName, 51, PSCommandISense.AutoVariables.Get(varName)) : new IntelliPromptMemberListItem(varName, 51, PSCommandISense.AutoVariables.Get(varName), varName.Substring(1), string.Empty);
                        memberList.Add(mli);
                    }
                }
        }
    }
}
