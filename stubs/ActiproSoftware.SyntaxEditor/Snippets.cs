// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// code snippets, read from the XML code snippet files (CodeSnippets/CodeSnippet with
// Header Title, Shortcut, Description and Snippet Declarations/Literal and Code, where
// $id$ marks a declaration, $end$ the caret and $selected$ the selected text), folders of
// them, and their activation in the editor.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace ActiproSoftware.SyntaxEditor
{
    [Flags]
    public enum CodeSnippetTypes
    {
        Expansion = 1,
        SurroundsWith = 2
    }

    public class CodeSnippetDeclaration
    {
        public string ID { get; set; }
        public string Default { get; set; }
        public string ToolTip { get; set; }
    }

    public class CodeSnippet
    {
        public CodeSnippet()
        {
            Declarations = new List<CodeSnippetDeclaration>();
        }

        public string Title { get; set; }
        public string Shortcut { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public string SourceFile { get; set; }
        public string CodeText { get; set; }
        public CodeSnippetTypes SnippetTypes { get; set; }
        public List<CodeSnippetDeclaration> Declarations { get; private set; }

        /// <summary>Reads every snippet of a code snippet file.</summary>
        public static CodeSnippet[] LoadFromXml(string path)
        {
            var xml = new XmlDocument();
            xml.Load(path);
            var result = new List<CodeSnippet>();
            foreach (XmlElement el in xml.GetElementsByTagName("CodeSnippet"))
            {
                var snippet = new CodeSnippet { SourceFile = path };
                XmlElement header = Child(el, "Header");
                if (header != null)
                {
                    snippet.Title = Child(header, "Title")?.InnerText;
                    snippet.Shortcut = Child(header, "Shortcut")?.InnerText;
                    snippet.Description = Child(header, "Description")?.InnerText;
                    snippet.Author = Child(header, "Author")?.InnerText;
                    XmlElement types = Child(header, "SnippetTypes");
                    snippet.SnippetTypes = types != null && types.InnerText.Contains("SurroundsWith") ? CodeSnippetTypes.Expansion | CodeSnippetTypes.SurroundsWith : CodeSnippetTypes.Expansion;
                }
                XmlElement body = Child(el, "Snippet");
                if (body != null)
                {
                    snippet.CodeText = Child(body, "Code")?.InnerText ?? string.Empty;
                    XmlElement decls = Child(body, "Declarations");
                    if (decls != null)
                    {
                        foreach (XmlElement d in decls.ChildNodes.OfType<XmlElement>())
                            snippet.Declarations.Add(new CodeSnippetDeclaration { ID = Child(d, "ID")?.InnerText, Default = Child(d, "Default")?.InnerText ?? string.Empty, ToolTip = Child(d, "ToolTip")?.InnerText });
                    }
                }
                result.Add(snippet);
            }
            return result.ToArray();
        }

        private static XmlElement Child(XmlElement el, string name)
        {
            return el.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == name);
        }
    }

    public class CodeSnippetFolder
    {
        public CodeSnippetFolder(string name)
        {
            Name = name;
            CodeSnippets = new List<CodeSnippet>();
            ChildFolders = new List<CodeSnippetFolder>();
        }

        public string Name { get; set; }
        public List<CodeSnippet> CodeSnippets { get; private set; }
        public List<CodeSnippetFolder> ChildFolders { get; private set; }
    }

    /// <summary>Inserts snippets; while one is active, Tab moves between its declarations.</summary>
    public class IntelliPromptCodeSnippets
    {
        private const string LayerKey = "CodeSnippetFields";
        private readonly SyntaxEditor _editor;
        private readonly Dictionary<string, SpanIndicator> _fields = new Dictionary<string, SpanIndicator>();

        internal IntelliPromptCodeSnippets(SyntaxEditor editor)
        {
            _editor = editor;
        }

        public CodeSnippet ActiveCodeSnippet { get; private set; }

        public TextRange GetTextRangeForDeclaration(string id)
        {
            SpanIndicator field;
            return _fields.TryGetValue(id ?? string.Empty, out field) && field.Layer != null ? field.TextRange : new TextRange(-1, -1);
        }

        /// <summary>Puts the snippet's code in place of the selection, declarations filled with their defaults.</summary>
        public void Activate(CodeSnippet snippet)
        {
            Deactivate();
            EditorView view = _editor.SelectedView;
            Document doc = _editor.Document;
            string selected = view.SelectedText;
            int start = view.Selection.FirstOffset;
            string code = Document.NormalizeLineEnds(snippet.CodeText ?? string.Empty);
            var text = new System.Text.StringBuilder();
            var spans = new List<KeyValuePair<string, TextRange>>();
            int end = -1, pos = 0;
            foreach (Match m in Regex.Matches(code, @"\$(\w*)\$"))
            {
                text.Append(code, pos, m.Index - pos);
                pos = m.Index + m.Length;
                string id = m.Groups[1].Value;
                CodeSnippetDeclaration decl = snippet.Declarations.FirstOrDefault(d => d.ID == id);
                if (id.Length == 0)
                    text.Append('$');
                else if (id == "end")
                    end = text.Length;
                else if (id == "selected")
                    text.Append(selected);
                else if (decl != null)
                {
                    spans.Add(new KeyValuePair<string, TextRange>(id, new TextRange(start + text.Length, start + text.Length + decl.Default.Length)));
                    text.Append(decl.Default);
                }
                else
                    text.Append(m.Value);
            }
            text.Append(code, pos, code.Length - pos);
            view.ReplaceSelectedText(DocumentModificationType.InsertFormatAutoIndent, text.ToString());
            var layer = doc.SpanIndicatorLayers[LayerKey];
            if (layer == null)
                doc.SpanIndicatorLayers.Add(layer = new SpanIndicatorLayer(LayerKey, 100));
            foreach (var span in spans.Where(s => !_fields.ContainsKey(s.Key)))
                _fields[span.Key] = layer.Add(new SpanIndicator(span.Key, Color.Empty, Color.FromArgb(220, 235, 255)), span.Value);
            if (_fields.Count > 0)
            {
                ActiveCodeSnippet = snippet;
                view.Selection.SelectRange(_fields.Values.First().TextRange);
            }
            else if (end >= 0)
                _editor.Caret.Offset = start + end;
        }

        internal void Deactivate()
        {
            ActiveCodeSnippet = null;
            _fields.Clear();
            _editor.Document.SpanIndicatorLayers[LayerKey]?.Clear();
        }

        /// <summary>Tab and Shift+Tab move between the active snippet's fields; Enter and Escape end it.</summary>
        internal bool ProcessKey(Keys keyData)
        {
            if (ActiveCodeSnippet == null)
                return false;
            if (keyData == Keys.Escape || keyData == Keys.Enter)
            {
                Deactivate();
                return keyData == Keys.Escape;
            }
            if (keyData != Keys.Tab && keyData != (Keys.Tab | Keys.Shift))
                return false;
            List<SpanIndicator> fields = _fields.Values.Where(f => f.Layer != null).OrderBy(f => f.TextRange.FirstOffset).ToList();
            if (fields.Count == 0)
            {
                Deactivate();
                return false;
            }
            int caret = _editor.Caret.Offset;
            int i = fields.FindIndex(f => caret >= f.TextRange.FirstOffset && caret <= f.TextRange.LastOffset);
            i = keyData == Keys.Tab ? (i + 1) % fields.Count : (i <= 0 ? fields.Count - 1 : i - 1);
            _editor.SelectedView.Selection.SelectRange(fields[i].TextRange);
            return true;
        }

        /// <summary>A menu of the folder's snippets and sub-folders at the offset; the chosen one is activated.</summary>
        public void ShowInsertSnippetPopup(int offset, string prompt, CodeSnippetFolder folder, CodeSnippetTypes types)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripLabel(prompt) { Font = new Font(menu.Font, FontStyle.Bold) });
            Fill(menu.Items, folder, types);
            EditorView view = _editor.SelectedView;
            Rectangle r = view.GetCharacterBounds(view.OffsetToPosition(offset));
            menu.Show(view, new Point(r.Left, r.Bottom));
        }

        private void Fill(ToolStripItemCollection items, CodeSnippetFolder folder, CodeSnippetTypes types)
        {
            foreach (CodeSnippetFolder child in folder.ChildFolders.OrderBy(f => f.Name))
            {
                var sub = new ToolStripMenuItem(child.Name);
                Fill(sub.DropDownItems, child, types);
                items.Add(sub);
            }
            foreach (CodeSnippet snippet in folder.CodeSnippets.Where(s => (s.SnippetTypes & types) != 0).OrderBy(s => s.Title))
            {
                CodeSnippet chosen = snippet;
                items.Add(new ToolStripMenuItem(snippet.Title, null, (s, e) => Activate(chosen)) { ToolTipText = snippet.Description });
            }
        }
    }
}
