/*
 * Hosts a PropertyGrid that shows a collection of grid records and lets the text selected in the
 * grid's edit box be copied. Records go into one MonadObjectCollection, and the grid shows changes
 * only after UpdateGrid reassigns it; AddRange, Remove, RemoveAt and a non-empty Clear call it,
 * while Add does not, so a caller using Add must call UpdateGrid itself. Focus and selection are
 * read through InternalBinder wrappers over the grid's internals, which stay null under Mono so
 * the properties fall back to the control's own focus and an empty selection. Copy is the only
 * command the control accepts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Collections;
using FenreRix.Interfaces;
using FenreRix.UI.Controls.Base;

namespace FenreRix.ScriptEditor.Shared
{
    public partial class PropertyGridCtrl : UserControl, IContainsCommands, ISupportActived
    {
        /// <summary>
        /// One collection lives for the control's lifetime; Clear empties it in place, so the
        /// object handed to the grid stays the same.
        /// </summary>
        MonadObjectCollection _Collection;
        InternalBinder _gridView;
        InternalBinder _editView;
        
        public PropertyGridCtrl()
        {
            InitializeComponent();

            _Collection = new MonadObjectCollection();
  
            this.Font = SystemFonts.IconTitleFont;

            // Reaches the PropertyGrid's non-public "gridView" field and its "Edit" property by
            // name through InternalBinder. Focused, HasSelection and SelectedText all depend on
            // those names.
            // Mono's grid has other internals: there the grid's own focus and no edit-box selection.
            if (Type.GetType("Mono.Runtime") != null) return;
            _gridView = new InternalBinder((new InternalBinder( propertyGrid1 )).GetField("gridView")); 
            _editView = new InternalBinder(_gridView.GetProperty("Edit"));
        }

        public void Add(GridRecord item)
        {            
            _Collection.Add(item);
        }

        public void AddRange(IList<GridRecord> items)
        {
            _Collection.AddRange(items);
            UpdateGrid();
        }

        public void Remove(GridRecord item)
        {
            _Collection.Remove(item);
            UpdateGrid();
        }

        public void RemoveAt(int index)
        {
            _Collection.RemoveAt(index);
            UpdateGrid();
        }

        public void Clear()
        {
            // An empty collection is left alone, so Clear on an empty control does not rebuild the
            // grid.
            if (_Collection.Count > 0)
            {
                _Collection.Clear();
                UpdateGrid();
            }
        }

        public int Count
        {
            get
            {
                return _Collection.Count;
            }
        }

        public void UpdateGrid()
        {
            // Assigning SelectedObjects makes the grid rebuild its rows from the collection, also
            // when it shows it already (Mono's SelectedObject setter then does nothing).
            propertyGrid1.SelectedObjects = new object[] { _Collection };
        }

        public override bool Focused
        {
            get
            {
                // FocusInside is read from the grid's internal view; without a binder (Mono) the
                // UserControl's own Focused is used.
                return _gridView == null ? base.Focused : (bool)_gridView.GetProperty("FocusInside");
            }
        }

        public bool HasSelection
        {
            get
            {
                return _editView != null && (int)_editView.GetProperty("SelectionLength") > 0;
            }
        }

        public string SelectedText
        {
            get
            {
                return _editView == null ? string.Empty : (string)_editView.GetProperty("SelectedText");                
            }
        }
        //-----------------------  IContainsCommands implementation  ------------------
        bool IContainsCommands.CanExecute(string CommandFullName)
        {
            if (CommandFullName == StandartCommands.Copy)
                return true; 
            
            return false;
        }

        bool IContainsCommands.Execute(string CommandFullName, params object[] arguments)
        {
            if (CommandFullName == StandartCommands.Copy)
            {
                // Copies SelectedText, which is empty when nothing is selected or under Mono,
                // while CanExecute still reports Copy as available.
                FenreRix.UI.Controls.Base.Utils.SetClipboardText(SelectedText);
                return true;
            }
            return false;
        }

        bool ISupportActived.IsActivated
        {
            get { return ContainsFocus;  }
        }

        bool IContainsCommands.IsChecked(string CommandFullName)
        {
            return false;
        }
        //---------------------------------------------------------------
    }
}
