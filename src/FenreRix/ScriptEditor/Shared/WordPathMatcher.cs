/*
 * Finds the path around a document offset and splits it into a directory part and a final name
 * segment. Match takes the token at the offset: a token containing a separator is split at its
 * file name, while an identifier, number or Dotted token is the whole word. Unless a FilePathToken
 * or StringDefaultToken already held the path, earlier tokens are prepended until a path breaker.
 * The match is kept only if the joined root contains a separator.
 */
using System;
using System.Text;
using ActiproSoftware.SyntaxEditor;
using System.IO;

namespace FenreRix.ScriptEditor.Shared
{
    class WordPathMatcher
    {
        public WordPathMatcher(SyntaxEditor editor)
        {
            _editor = editor;
        }

        internal WordPathMatchResult Match(int offset)
        {
            TextStream stream = _editor.Document.GetTextStream(offset);
            WordPathMatchResult match = TryMatchWordFromPath(stream.TokenText, stream.Token);
            if (match != null)
            {
                // For token "C:\Tools\run" the word is "run", so RootPath is "C:\Tools\"; a token
                // ending in a separator gives word length 0 and keeps the whole text as root.
                match.RootPath = stream.TokenText.Substring(0, stream.TokenText.Length - match.WordLenght);
                if (stream.Token.Key == "FilePathToken" || stream.Token.Key == "StringDefaultToken")
                {
                    return match;
                }
            }
            else if (stream.Token.Key == "IdentifierToken" || stream.Token.Key == "IntegerNumberToken" || stream.Token.Key == "Dotted")
            {
                // RootPath stays unset here, so TryMatchDirectoryPath starts from an empty builder
                // and builds the root from the preceding tokens alone.
                match = new WordPathMatchResult(_editor)
                {
                    WordStartOffset = stream.Token.StartOffset,
                    WordLenght = stream.Token.Length,
                };
            }
            else
            {
                return null;
            }

            if (!TryMatchDirectoryPath(stream, match))
            {
                return null;
            }
            return match;
        }

        private bool TextIsPath(string text)
        {
            return (text.IndexOf(Path.DirectorySeparatorChar) >= 0 || text.IndexOf(Path.AltDirectorySeparatorChar) >= 0);                
        }

        private WordPathMatchResult TryMatchWordFromPath(string text, IToken token)
        {                        
            if(!TextIsPath(text))
            {
                return null;
            }            
            string word = Path.GetFileName(text);            
            var match = new WordPathMatchResult(_editor)
                            {
                                WordLenght = string.IsNullOrEmpty(word) ? 0 : word.Length
                            };
            // The word ends where the token ends, so its start is counted back from EndOffset.
            match.WordStartOffset = token.EndOffset - match.WordLenght;
            match.StartOffset = token.StartOffset;
            return match;
        }

        private bool TryMatchDirectoryPath(TextStream stream, PathMatchResult matchResult)
        {
            var sb = new StringBuilder(matchResult.RootPath);
            // StartOffset moves back with each prepended token and ends on the first token of the
            // path.
            while (stream.GoToPreviousToken() && !PathMathcer.IsPathBreaker(stream.Token))
            {
                sb.Insert(0, stream.TokenText);
                matchResult.StartOffset = stream.Token.StartOffset;
            }
            matchResult.RootPath = sb.ToString();
            return TextIsPath(matchResult.RootPath);
        }

        private readonly SyntaxEditor _editor;
    }
}
