using System.Linq;
using ActiproSoftware.SyntaxEditor;
using ActiproSoftware.SyntaxEditor.Addons.Dynamic;

namespace FenreRix.PSLanguage
{
    /// <summary>
    /// Represents parse data of a parsed token.
    /// </summary>
    internal class LexicalParseData : ITokenLexicalParseData
    {

        private LexicalPatternGroup _fromGroup;
		private HighlightingStyle _highlightingStyle;
		private string _tokenKey;

        /// <summary>
        /// Initializes a new instance of the <see cref="LexicalParseData"/> class.
        /// </summary>
        /// <param name="fromGroup">The <see cref="LexicalPatternGroup"/> from which the token is created.</param>
        public LexicalParseData(LexicalPatternGroup fromGroup)
        {
            _fromGroup = fromGroup;
            // The style and key are copied from the group once here; the other properties read the
            // group live, so later changes to the group reach those but not these two.
            _highlightingStyle = fromGroup.HighlightingStyle;
            _tokenKey = fromGroup.TokenKey;
        }

		#region ITokenLexicalParseData Implementation

		/// <summary>
		/// Gets or sets the <see cref="HighlightingStyle"/> to use to style the token's text.
		/// </summary>
		public HighlightingStyle HighlightingStyle
		{
			get { return _highlightingStyle; }
			// Setting the style changes only this token's copy; the group and other tokens built
			// from it keep their style.
			set { _highlightingStyle = value; }
		}
		
		/// <summary>
		/// Gets a value indicating whether the token represents a content divider.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if the token represents a content divider; otherwise, <see langword="false"/>.
		/// </value>
		public bool IsContentDivider
		{
			get { return _fromGroup.IsContentDivider; }
		}
		
		/// <summary>
		/// Gets a value indicating whether the token represents whitespace.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if the token is whitespace; otherwise, <see langword="false"/>.
		/// </value>
		public bool IsWhitespace
		{
			get { return _fromGroup.IsWhitespace; }
		}
		
		/// <summary>
		/// Gets the <see cref="SyntaxLanguage"/> that relates to the token.
		/// </summary>
		public SyntaxLanguage Language
		{
			// Goes through the group's lexical state, so that state must be set on the group or
			// this throws.
			get { return _fromGroup.LexicalState.Language; }
		}
		
		/// <summary>
		/// Gets the <see cref="ILexicalScope"/> that the token represents.
		/// </summary>
		public ILexicalScope LexicalScope
		{
			get { return _fromGroup.LexicalScope; }
		}
		
		/// <summary>
		/// Gets the <see cref="ILexicalState"/> that the token represents.
		/// </summary>
		public ILexicalState LexicalState
		{
			get { return _fromGroup.LexicalState; }
		}
		
		/// <summary>
		/// Gets the ID of the token used for identification if a key isn't specified.
		/// </summary>
		public int TokenID
		{
			get { return _fromGroup.TokenID; }
		}
		
		/// <summary>
		/// Gets the key of the token used for identification which may be <see langword="null"/>.
		/// </summary>
		public string TokenKey
		{
			// Returns the key captured at construction, which may be null when the group has no
			// key; TokenID then identifies the token.
			get { return _tokenKey; }
		}

		#endregion

	}
}
