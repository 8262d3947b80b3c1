/*
 * A syntax editor control for XML. The constructor runs setup and then the language hook, which
 * loads nothing here. The comment commands wrap or strip XML comment marks around the selection.
 */
using ActiproSoftware.SyntaxEditor;

namespace FenreRix.ScriptEditor.Shared
{
    public class XmlSyntaxEditorControl : PGSyntaxEditor
    {
        public XmlSyntaxEditorControl()
        {
            InitializeComponent();
            LoadLanguage();
        }

        protected override void InitializeComponent()
        {
            base.InitializeComponent();

            this.Document.Outlining.Mode = OutliningMode.Automatic;

            this.Name = "xmlEditor";
            this.SplitType = SyntaxEditorSplitType.None;
            this.TabIndex = 4;
        }

        public override SupportedLanguage SupportedLanguage
        {
            get { return SupportedLanguage.Xml; }
        }

        /// <summary>
        /// Puts the selection inside an XML comment.
        /// </summary>
        public override void CommentSelection()
        {
            SelectedView.ReplaceSelectedText(DocumentModificationType.ReplaceText, "<!--" + SelectedView.SelectedText + "-->");
        }

        /// <summary>
        /// Takes the comment marks off a selection that is one XML comment.
        /// </summary>
        public override void UnCommentSelection()
        {
            // Trimming lets the selection include surrounding whitespace, but that whitespace is
            // dropped from the replacement.
            string text = SelectedView.SelectedText.Trim();
            // The length check keeps Substring valid: "<!-->" starts and ends with the marks but
            // has only five characters. "<!--a-->" gives Substring(4, 1), which is "a".
            if (text.StartsWith("<!--") && text.EndsWith("-->") && text.Length >= 7)
                SelectedView.ReplaceSelectedText(DocumentModificationType.ReplaceText, text.Substring(4, text.Length - 7));
        }

        #region SyntaxLanguage

        protected override void LoadLanguage()
        {
        }

        #endregion

    }
}
