using ActiproSoftware.SyntaxEditor;
using FenreRix.ScriptEditor.Shared;
using FenreRix.ViewModel;

namespace FenreRix.SDK
{
    /// <summary>
    /// Read-only collection of lines. Wraps a DocumentLineCollection instance.
    /// </summary>
    public class LineCollection : ReadOnlyProxyCollection<DocumentLineCollection, string, DocumentLine>
    {
        /// <summary>
        /// The indexer subtracts 1, so line number 1 reads the source's element 0; no filter is
        /// given, so Count is the source count.
        /// </summary>
        internal LineCollection(DocumentLineCollection documentLineCollection)
            : base(documentLineCollection, o => o.Text, null, indexerFn:(coll,idx) => coll[idx - 1])
        { }

        /// <summary>
        /// Returns the text of the line with the given (1-based) number.
        /// </summary>
        public new string this[int index]
        {
            get { return base[index]; }
        }
    }
}
