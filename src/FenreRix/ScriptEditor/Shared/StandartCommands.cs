namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// Names of the standard edit commands
    /// </summary>
    public static class StandartCommands
    {
        /// <summary>
        /// Command handlers compare these by plain string equality, so the text must match exactly.
        /// </summary>
        public const string Copy = "EditCommand.Copy";
        public const string Paste = "EditCommand.Paste";
        public const string Cut = "EditCommand.Cut";
    }
}
