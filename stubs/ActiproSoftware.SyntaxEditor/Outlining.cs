// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// outlining nodes, built from the language's GetTokenOutliningAction over the tokens.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ActiproSoftware.SyntaxEditor
{
    public enum OutliningNodeAction
    {
        None,
        Start,
        End
    }

    public enum OutliningMode
    {
        None,
        Automatic,
        Manual
    }

    public interface IOutliningNodeParseData
    {
        string Key { get; }
    }

    internal class OutliningNodeParseData : IOutliningNodeParseData
    {
        public OutliningNodeParseData(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }

    /// <summary>A foldable range; its children are the nodes inside it.</summary>
    public class OutliningNode : IEnumerable
    {
        private readonly List<OutliningNode> _children = new List<OutliningNode>();
        private readonly OutliningManager _manager;
        private bool _expanded = true;

        internal OutliningNode(OutliningManager manager, string key, int startOffset)
        {
            _manager = manager;
            ParseData = new OutliningNodeParseData(key);
            StartOffset = startOffset;
        }

        public IOutliningNodeParseData ParseData { get; private set; }
        public OutliningNode ParentNode { get; private set; }
        public int StartOffset { get; internal set; }
        public int EndOffset { get; internal set; }
        public TextRange TextRange { get { return new TextRange(StartOffset, EndOffset); } }
        public string Text { get { return _manager.Document.GetSubstring(StartOffset, EndOffset - StartOffset); } }
        public string CollapsedText { get; set; }
        public int Count { get { return _children.Count; } }
        public OutliningNode this[int index] { get { return _children[index]; } }

        public bool Expanded
        {
            get { return _expanded; }
            set
            {
                if (_expanded == value)
                    return;
                _expanded = value;
                if (ParentNode != null)
                    _manager.SetCollapsed(this, !value);
                _manager.Document.RaiseInvalidated();
            }
        }

        internal void SetExpandedQuietly(bool value)
        {
            _expanded = value;
        }

        internal void AddChild(OutliningNode node)
        {
            node.ParentNode = this;
            _children.Add(node);
        }

        public IEnumerator GetEnumerator()
        {
            return _children.GetEnumerator();
        }
    }

    public class OutliningManager
    {
        private OutliningMode _mode = OutliningMode.None;
        private OutliningNode _root;
        private readonly List<KeyValuePair<string, int[]>> _collapsed = new List<KeyValuePair<string, int[]>>();

        internal OutliningManager(Document document)
        {
            Document = document;
        }

        internal Document Document { get; private set; }

        public OutliningMode Mode
        {
            get { return _mode; }
            set
            {
                _mode = value;
                Invalidate();
                Document.RaiseInvalidated();
            }
        }

        public OutliningNode RootNode
        {
            get { return _root ?? (_root = Build()); }
        }

        internal void Invalidate()
        {
            _root = null;
        }

        internal void SetCollapsed(OutliningNode node, bool collapsed)
        {
            _collapsed.RemoveAll(p => p.Key == node.ParseData.Key && p.Value[0] == node.StartOffset);
            if (collapsed)
                _collapsed.Add(new KeyValuePair<string, int[]>(node.ParseData.Key, new[] { node.StartOffset }));
        }

        internal void Shift(int start, int oldEnd, int delta)
        {
            _collapsed.RemoveAll(p => p.Value[0] >= start && p.Value[0] < oldEnd);
            foreach (var p in _collapsed)
            {
                if (p.Value[0] >= oldEnd)
                    p.Value[0] += delta;
            }
        }

        /// <summary>Asks the language for each token's action; an end closes the nearest open node of its key.</summary>
        private OutliningNode Build()
        {
            var root = new OutliningNode(this, "Root", 0) { EndOffset = Document.Length };
            if (_mode == OutliningMode.None)
                return root;
            SyntaxLanguage language = Document.Language;
            var open = new List<OutliningNode> { root };
            TokenCollection tokens = Document.Tokens;
            for (int i = 0; i < tokens.Count; i++)
            {
                string key = null;
                OutliningNodeAction action = OutliningNodeAction.None;
                try
                {
                    language.GetTokenOutliningAction(new TokenStream(Document, i), ref key, ref action);
                }
                catch (Exception)
                {
                    continue;
                }
                IToken token = tokens[i];
                if (action == OutliningNodeAction.Start)
                {
                    var node = new OutliningNode(this, key, token.StartOffset) { EndOffset = Document.Length };
                    open[open.Count - 1].AddChild(node);
                    open.Add(node);
                }
                else if (action == OutliningNodeAction.End)
                {
                    int k = open.FindLastIndex(n => n != root && n.ParseData.Key == key);
                    if (k > 0)
                    {
                        open[k].EndOffset = token.EndOffset;
                        for (int j = open.Count - 1; j > k; j--)
                            open[j].EndOffset = Math.Min(open[j].EndOffset, token.EndOffset);
                        open.RemoveRange(k, open.Count - k);
                    }
                }
            }
            Finish(root, language);
            return root;
        }

        private void Finish(OutliningNode node, SyntaxLanguage language)
        {
            foreach (OutliningNode child in node)
            {
                child.SetExpandedQuietly(!_collapsed.Exists(p => p.Key == child.ParseData.Key && p.Value[0] == child.StartOffset));
                try
                {
                    language.SetOutliningNodeCollapsedText(child);
                }
                catch (Exception)
                {
                }
                if (child.CollapsedText == null)
                    child.CollapsedText = "...";
                Finish(child, language);
            }
        }
    }
}
