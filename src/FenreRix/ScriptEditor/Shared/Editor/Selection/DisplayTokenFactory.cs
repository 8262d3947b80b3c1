using System.Drawing;

using ActiproSoftware.SyntaxEditor;

namespace FenreRix.ScriptEditor.Shared.Editor.Selection
{
	internal class DisplayTokenFactory
	{

		private readonly EditorView _view;

		public DisplayTokenFactory(EditorView view)
		{
			this._view = view;

		}

		internal DisplayToken Create(IToken token, int lineIndex)
		{

			DisplayToken result;

			// Measuring needs a Graphics from the view; it is disposed before returning.
			using (var g = _view.CreateGraphics()) {

				// Distance of the token's text from the start of its display line; used as the
				// character index of the token within the display line text.
				int foldedDisplayOffset = token.TextRange.FirstOffset - _view.DisplayLines[lineIndex].StartOffset;
				SizeF offsetToStartCharSizeF = g.MeasureString(_view.DisplayLines[lineIndex].Text.Substring(0, foldedDisplayOffset), _view.SyntaxEditor.Font);
				var tokenStringValue = _view.DisplayLines[lineIndex].Text.Substring(foldedDisplayOffset, token.Length);
				var bounds = new Rectangle();
				bounds.Height = _view.DisplayLineHeight;
				// Row comes from the current display line, not lineIndex, so the two agree only
				// when lineIndex is the current line.
				bounds.Y = (_view.CurrentDisplayLine.Index * _view.DisplayLineHeight) + 1;
				bounds.X = _view.TextAreaBounds.X + (int)offsetToStartCharSizeF.Width - 1;
				bounds.Width = (int)g.MeasureString(tokenStringValue, _view.SyntaxEditor.Font).Width;
				result = null;
			}

			return result;
		}
	}
}
