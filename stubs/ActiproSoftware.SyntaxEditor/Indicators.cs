// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// span indicators in layers (breakpoints, current statement, syntax errors) and line
// indicators (bookmarks); they move with the text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ActiproSoftware.SyntaxEditor
{
    /// <summary>Something shown on the document's text or margin.</summary>
    public abstract class Indicator
    {
        protected Indicator(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public object Tag { get; set; }
        /// <summary>Colour of the glyph drawn in the indicator margin, or empty for none.</summary>
        public virtual Color MarginColor { get { return Color.Empty; } }
    }

    public class SpanIndicator : Indicator
    {
        public SpanIndicator(string name, Color foreColor, Color backColor) : base(name)
        {
            ForeColor = foreColor;
            BackColor = backColor;
        }

        public Color ForeColor { get; set; }
        public Color BackColor { get; set; }
        /// <summary>Colour of a wavy underline, or empty for none.</summary>
        public Color UnderlineColor { get; set; }
        public TextRange TextRange { get; internal set; }
        public SpanIndicatorLayer Layer { get; internal set; }
    }

    public class BreakpointSpanIndicator : SpanIndicator
    {
        public BreakpointSpanIndicator() : base("Breakpoint", Color.White, Color.FromArgb(150, 58, 70))
        {
        }

        public override Color MarginColor { get { return Color.FromArgb(171, 97, 107); } }
    }

    public class CurrentStatementSpanIndicator : SpanIndicator
    {
        public CurrentStatementSpanIndicator(string name, Color foreColor, Color backColor) : base(name, foreColor, backColor)
        {
        }

        public override Color MarginColor { get { return Color.Gold; } }
    }

    public class SyntaxErrorSpanIndicator : SpanIndicator
    {
        public SyntaxErrorSpanIndicator() : base("Syntax error", Color.Empty, Color.Empty)
        {
            UnderlineColor = Color.Red;
        }
    }

    /// <summary>Span indicators under one key; higher priorities are drawn over lower ones.</summary>
    public class SpanIndicatorLayer : IEnumerable
    {
        private readonly List<SpanIndicator> _indicators = new List<SpanIndicator>();

        public SpanIndicatorLayer(string key, int displayPriority)
        {
            Key = key;
            DisplayPriority = displayPriority;
        }

        public string Key { get; private set; }
        public int DisplayPriority { get; set; }
        public Document Document { get; internal set; }
        public int Count { get { return _indicators.Count; } }
        public SpanIndicator this[int index] { get { return _indicators[index]; } }

        public SpanIndicator Add(SpanIndicator indicator, TextRange textRange)
        {
            indicator.TextRange = new TextRange(textRange.FirstOffset, textRange.LastOffset);
            indicator.Layer = this;
            _indicators.Add(indicator);
            Changed();
            return indicator;
        }

        public void Remove(SpanIndicator indicator)
        {
            if (_indicators.Remove(indicator))
                Changed();
        }

        public void Clear()
        {
            _indicators.Clear();
            Changed();
        }

        /// <summary>Removes the indicators with the given name.</summary>
        public void Clear(string name)
        {
            if (_indicators.RemoveAll(i => i.Name == name) > 0)
                Changed();
        }

        public bool OverlapsWith(TextRange textRange)
        {
            return _indicators.Any(i => i.TextRange.OverlapsWith(textRange));
        }

        public SpanIndicator[] GetIndicatorsForTextRange(TextRange textRange)
        {
            return _indicators.Where(i => i.TextRange.OverlapsWith(textRange)).ToArray();
        }

        public IEnumerator GetEnumerator()
        {
            return _indicators.GetEnumerator();
        }

        private void Changed()
        {
            Document?.RaiseInvalidated();
        }

        internal void Shift(int start, int oldEnd, int delta)
        {
            foreach (SpanIndicator i in _indicators)
                i.TextRange = new TextRange(ShiftOffset(i.TextRange.StartOffset, start, oldEnd, delta, false), ShiftOffset(i.TextRange.EndOffset, start, oldEnd, delta, true));
            _indicators.RemoveAll(i => i.TextRange.IsZeroLength && oldEnd > start);
        }

        internal static int ShiftOffset(int offset, int start, int oldEnd, int delta, bool isEnd)
        {
            if (offset > oldEnd || offset == oldEnd && (oldEnd > start || isEnd))
                return offset + delta;
            return offset > start ? start : offset;
        }
    }

    public class SpanIndicatorLayerCollection : IEnumerable
    {
        private readonly List<SpanIndicatorLayer> _layers = new List<SpanIndicatorLayer>();
        private readonly Document _document;

        internal SpanIndicatorLayerCollection(Document document)
        {
            _document = document;
        }

        public int Count { get { return _layers.Count; } }

        public SpanIndicatorLayer this[string key]
        {
            get { return _layers.Find(l => l.Key == key); }
        }

        public SpanIndicatorLayer this[int index] { get { return _layers[index]; } }

        public void Add(SpanIndicatorLayer layer)
        {
            layer.Document = _document;
            _layers.Add(layer);
            _layers.Sort((a, b) => a.DisplayPriority.CompareTo(b.DisplayPriority));
        }

        public void Remove(SpanIndicatorLayer layer)
        {
            _layers.Remove(layer);
            _document.RaiseInvalidated();
        }

        public IEnumerator GetEnumerator()
        {
            return _layers.GetEnumerator();
        }

        internal void Shift(int start, int oldEnd, int delta)
        {
            foreach (SpanIndicatorLayer layer in _layers)
                layer.Shift(start, oldEnd, delta);
        }

        /// <summary>All indicators touching the range, lowest priority first.</summary>
        internal IEnumerable<SpanIndicator> InRange(TextRange range)
        {
            return _layers.SelectMany(l => l.GetIndicatorsForTextRange(range));
        }
    }

    /// <summary>The span indicators touching one line.</summary>
    public class SpanIndicatorLineCollection : IEnumerable
    {
        private readonly List<SpanIndicator> _indicators;

        internal SpanIndicatorLineCollection(Document document, TextRange range)
        {
            _indicators = document.SpanIndicatorLayers.InRange(range).ToList();
        }

        public int Count { get { return _indicators.Count; } }
        public SpanIndicator this[int index] { get { return _indicators[index]; } }

        public bool Contains(string name)
        {
            return IndexOf(name) >= 0;
        }

        public int IndexOf(string name)
        {
            return _indicators.FindIndex(i => i.Name == name);
        }

        /// <summary>Removes the indicator from its layer.</summary>
        public void RemoveAt(int index)
        {
            SpanIndicator i = _indicators[index];
            _indicators.RemoveAt(index);
            i.Layer.Remove(i);
        }

        public IEnumerator GetEnumerator()
        {
            return _indicators.GetEnumerator();
        }
    }

    public class LineIndicator : Indicator
    {
        public LineIndicator(string name) : base(name)
        {
        }

        /// <summary>The offset of the line's start; it moves with the text.</summary>
        internal int Offset { get; set; }
    }

    public class BookmarkLineIndicator : LineIndicator
    {
        public const string DefaultName = "Bookmark";

        public BookmarkLineIndicator() : base(DefaultName)
        {
        }

        public override Color MarginColor { get { return Color.SteelBlue; } }
    }

    /// <summary>The document's line indicators, or (for a line index of 0 or more) those on one line.</summary>
    public class LineIndicatorCollection : IEnumerable
    {
        private readonly Document _document;
        private readonly int _line;
        private readonly List<LineIndicator> _all;

        internal LineIndicatorCollection(Document document, int line)
        {
            _document = document;
            _line = line;
            _all = line < 0 ? new List<LineIndicator>() : document.LineIndicators._all;
        }

        private IEnumerable<LineIndicator> Items
        {
            get { return _line < 0 ? _all : _all.Where(i => _document.OffsetToPosition(i.Offset).Line == _line); }
        }

        public int Count { get { return Items.Count(); } }

        public void Add(LineIndicator indicator, int lineIndex)
        {
            indicator.Offset = _document.Lines[lineIndex].StartOffset;
            _all.Add(indicator);
            _document.RaiseInvalidated();
        }

        public bool Contains(string name)
        {
            return Items.Any(i => i.Name == name);
        }

        public void Clear(string name)
        {
            foreach (LineIndicator i in Items.Where(i => i.Name == name).ToList())
                _all.Remove(i);
            _document.RaiseInvalidated();
        }

        public void Clear()
        {
            foreach (LineIndicator i in Items.ToList())
                _all.Remove(i);
            _document.RaiseInvalidated();
        }

        /// <summary>The lines (sorted) holding an indicator with the name.</summary>
        internal List<int> LinesWith(string name)
        {
            return _all.Where(i => i.Name == name).Select(i => _document.OffsetToPosition(i.Offset).Line).Distinct().OrderBy(l => l).ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }

        internal void Shift(int start, int oldEnd, int delta)
        {
            foreach (LineIndicator i in _all)
                i.Offset = SpanIndicatorLayer.ShiftOffset(i.Offset, start, oldEnd, delta, false);
            foreach (LineIndicator i in _all)
                i.Offset = _document.Lines[_document.OffsetToPosition(i.Offset).Line].StartOffset;
        }
    }
}
