/*
 * Contract for a GUI collection bound to an IList data source that raises CollectionChanged; the
 * two message properties can only be set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace FenreRix.UI.Controls
{
    public interface IChangebleGUICollection<T>
        where T : class
    {
        event CollectionChangeEventHandler CollectionChanged;
        IList<T> DataSource { get; set; }
        void SetFonts();
        void UpdateResources();
        Boolean PreventLastTypeDeleting { get; set; }
        String LastObjectCannotBeDeletedMessage { set; }
        String CumulativeDeletingCannotBePerformedMessage { set; }

    }

    /// <summary>
    /// Adds ViewElement, typed by K, to expose the view object.
    /// </summary>
    public interface IChangebleGUICollection<T, K> : IChangebleGUICollection<T>
        where T : class
        where K : class
    {
        K ViewElement { get; }
    }
}
