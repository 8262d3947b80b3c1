/*
 * Declares commands addressed by a full name string: query whether one can run or is checked, run
 * it with arguments, plus an activation flag.
 */
namespace FenreRix.Interfaces
{
    public interface IContainsCommands: ISupportActived
    {
        bool CanExecute(string CommandFullName);
        bool IsChecked(string CommandFullName);
        /// <summary>
        /// Because of params, callers may pass no arguments at all.
        /// </summary>
        bool Execute(string CommandFullName, params object[] arguments);
    }

    public interface ISupportActived
    {
        bool IsActivated { get; }
    }
}
