using ActiproSoftware.SyntaxEditor;

namespace FenreRix.PSLanguage
{
    /// <summary>
    /// Function data.
    /// </summary>
    public class FunctionDeclarationData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FunctionDeclarationData" /> class.
        /// </summary>
        /// <param name="funcDeclarationToken">The func declaration token.</param>
        /// <param name="scope">Specify the scoping that will be used in each function (global, local, script)</param>
        /// <param name="argumentsLine">The token of arguments.</param>
        public FunctionDeclarationData(IToken funcDeclarationToken, string scope, string argumentsLine)
        {
            // The scope argument is accepted but never stored, so no member of this class exposes
            // it.
            Token = funcDeclarationToken;
            // The arguments line is kept exactly as passed, with no null check or trimming, so
            // callers must handle null or empty values.
            ArgumentsLine = argumentsLine;
        }

        /// <summary>
        /// Gets or sets the token.
        /// </summary>
        /// <value>The token.</value>
        public IToken Token { get; private set; }
        /// <summary>
        /// Gets or sets the arguments line.
        /// </summary>
        /// <value>The arguments line.</value>
        public string ArgumentsLine { get; private set; }
    }
}
