/*
 * Queues event handlers so they can be run later as one batch, then emptied. All access to the
 * list is serialized by locking the list itself.
 */
namespace FenreRix.Parts
{
   using System;
   using System.Collections.Generic;

   public interface IActionCollection
   {
      void AddToDo(EventHandler ev);
      void ExecuteAndClear();
   }

   class EventHandlerCollection : IActionCollection
   {
      private List<EventHandler> _todoList = new List<EventHandler>();

      void IActionCollection.AddToDo(EventHandler ev)
      {
         lock (_todoList)
         {
            _todoList.Add(ev);
         }
      }

      void IActionCollection.ExecuteAndClear()
      {
         lock (_todoList)
         {
            // Handlers run in the order they were added, with the collection as sender, while the
            // lock is still held. The list is cleared only after all of them return.
            foreach (var item in _todoList)
            {
               item(this, EventArgs.Empty);
            }
            _todoList.Clear();
         }
      }
   }
}
