namespace FenreRix.ScriptEditor.Shared.Editor.Intellisense
{
    /// <summary>
    /// Proto type for intellisense completer
    /// </summary>
    internal interface IISenseCompleter
    {
        /// <summary>
        /// Show 
        /// </summary>
        void Show();
        
        /// <summary>
        /// Complete the editor word with proper intellisense option
        /// This method should be called after item is selected in completion window described by <see cref="Show"/>
        /// </summary>
        void CompleteWord(int offset, int length);
    }
}
