using System;
namespace FenreRix.Parts
{
    /// <summary>
    /// Collects handlers to run later; ExecuteAndClear runs them and empties the collection.
    /// </summary>
    public interface IActionCollection
    {
        void AddToDo(EventHandler ev);
        void ExecuteAndClear();
    }
}
