/*
 * Extends a path match with the offset and length of the final name segment, which WordPathMatcher
 * sets.
 */
using ActiproSoftware.SyntaxEditor;

namespace FenreRix.ScriptEditor.Shared
{
    internal class WordPathMatchResult : PathMatchResult
    {
        internal int WordStartOffset { get; set; }
        internal int WordLenght { get; set; }
        internal WordPathMatchResult(SyntaxEditor editor)
            : base(editor)
        {
        }
    }
}
