using System;
using ActiproSoftware.SyntaxEditor;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// Stores position in the source <see cref="Document"/>.
    /// </summary>
    public class SEPosition
    {
        /// <summary>
        /// Related <see cref="Document"/>
        /// </summary>
        public Document Document { get; private set; }

        #region Lazy access properties

        /// <summary>
        /// Unknown <see cref="_line"/>=-1.
        /// </summary>
        private int _line = -1;

        /// <summary>
        /// Unknown <see cref="_column"/>=-1.
        /// </summary>
        private int _column = -1;

        /// <summary>
        /// Unknown <see cref="_offset"/>=-1.
        /// </summary>
        private int _offset = -1;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SEPosition"/> class.
        /// </summary>
        /// <param name="doc">The owner <paramref name="doc">document</paramref>.</param>
        /// <param name="line">The <paramref name="line"/> index in the document.</param>
        /// <param name="column">The <paramref name="column"/> index in the document.</param>
        public SEPosition(Document doc, int line, int column)
        {
            if (doc == null)
            {
                // The document is required because the missing form is always computed from it.
                throw new ArgumentNullException();
            }
            Document = doc;
            _line = line;
            _column = column;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SEPosition"/> class.
        /// </summary>
        /// <param name="doc">The owner <paramref name="doc">document</paramref>.</param>
        /// <param name="offset">The <paramref name="offset"/> index in the document.</param>
        public SEPosition(Document doc, int offset)
        {
            if (doc == null)
            {
                throw new ArgumentNullException();
            }
            Document = doc;
            _offset = offset;
        }

        /// <summary>
        /// Gets the previous <see cref="SEPosition"/>.
        /// </summary>
        /// <returns>New instance of the <see cref="SEPosition"/> class.</returns>
        public SEPosition Previous()
        {
            // At offset 0 the result stays at 0: -1 would read as the unknown offset.
            return new SEPosition(Document, Math.Max(Offset - 1, 0));
        }

        /// <summary>
        /// Gets the <see cref="Line"/> index.
        /// </summary>
        public int Line
        {
            get
            {
                CheckAndSetLineColumn();
                return _line;
            }
        }

        /// <summary>
        /// Gets the <see cref="Column"/> index.
        /// </summary>
        public int Column
        {
            get
            {
                CheckAndSetLineColumn();
                return _column;
            }
        }

        /// <summary>
        /// Gets the <see cref="Offset"/> index.
        /// </summary>
        public int Offset
        {
            get
            {
                // -1 marks the offset as not yet computed, so an actual offset of -1 would be
                // computed again on every read.
                if (_offset == -1)
                {
                    _offset = Document.PositionToOffset(new DocumentPosition(_line, _column));
                }
                return _offset;
            }
        }

        /// <summary>
        /// Checks the <see cref="_line"/> and <see cref="_column"/>.
        /// </summary>
        private void CheckAndSetLineColumn()
        {
            // Line and column are both recomputed from the offset if either one is unknown.
            if (_column == -1 || _line == -1)
            {
                var position = Document.OffsetToPosition(_offset);
                _column = position.Character;
                _line = position.Line;
            }
        }
    }
}
