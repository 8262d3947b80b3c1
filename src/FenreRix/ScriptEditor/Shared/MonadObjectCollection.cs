/*
 * Holds named rows whose values are wrapped in MonadObjectWrapper on entry, and presents each row
 * to component-model consumers such as a property grid as a read-only property. Rows come in
 * through the constructor or through Add, which copy each record and pass raw values through
 * MonadObject.AsMonadObject before wrapping them. GetProperties builds one
 * MonadCollectionPropertyDescriptor per row and remembers the first one as the default property,
 * so GetDefaultProperty returns it only after GetProperties has run. The other descriptor members
 * defer to TypeDescriptor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using FenreRix.Engine.Shell;

namespace FenreRix.ScriptEditor.Shared
{
    public class MonadObjectCollection : CollectionBase, ICustomTypeDescriptor
    {
        /// <summary>
        /// Set by GetProperties to the first row's descriptor, or to null for an empty collection;
        /// until it is set, GetDefaultProperty falls back to TypeDescriptor.
        /// </summary>
        private PropertyDescriptor _defaultPropertyDescriptor;

        public MonadObjectCollection()
        {
        }

        public MonadObjectCollection(ICollection col)
        {
            if (col != null)
            {
                int index = 0;
                foreach (object value in col)
                {
                    // The counter goes up before it is used and counts records as well, so three
                    // plain strings get the labels "[1]", "[2]" and "[3]", and a plain value that
                    // follows two records gets "[3]".
                    index++;
                    // A record is copied rather than stored, so the caller's GridRecord object is
                    // not shared with this collection.
                    GridRecord gr = value as GridRecord;
                    if (gr != null)
                    {
                        if (gr.Value is MonadObjectWrapper)
                        {
                            this.List.Add(new GridRecord(gr.Name, gr.Value));
                        }
                        else if (gr.Value is MonadObject)
                        {
                            this.List.Add(new GridRecord(gr.Name, new MonadObjectWrapper((MonadObject)gr.Value)));
                        }
                        else
                        {
                            this.List.Add(new GridRecord(gr.Name, new MonadObjectWrapper(MonadObject.AsMonadObject(gr.Value))));
                        }
                    }
                    else
                    {
                        this.List.Add(new GridRecord("[" + index.ToString() + "]", new MonadObjectWrapper(MonadObject.AsMonadObject(value))));
                    }
                }
            }
        }

        /// <summary>
        /// GridRecord keeps reference equality and Add stores copies, so the record passed to Add
        /// is not found here; only instances taken from the indexer match.
        /// </summary>
        public int IndexOf(object value)
        {
            return this.List.IndexOf(value);
        }

        public bool Contains(object value)
        {
            return List.Contains(value);
        }

        public void Add(GridRecord item)
        {
            if (item.Value is MonadObjectWrapper)
            {
                this.List.Add(new GridRecord(item.Name, item.Value));
                return;
            }
            if (item.Value is MonadObject)
            {
                this.List.Add(new GridRecord(item.Name, new MonadObjectWrapper((MonadObject)item.Value)));
                return;
            }
            // A failed conversion does not reject the row: the exception message is wrapped as its
            // value instead, so the row still appears and shows the error text.
            try
            {
                // A null value is wrapped directly and does not go through AsMonadObject.
                if (item.Value == null)
                {
                    this.List.Add(new GridRecord(item.Name, new MonadObjectWrapper(null)));
                }
                else
                {
                    this.List.Add(new GridRecord(item.Name, new MonadObjectWrapper(MonadObject.AsMonadObject(item.Value))));
                }
            }
            catch (Exception ex)
            {
                this.List.Add(new GridRecord(item.Name, new MonadObjectWrapper(MonadObject.AsMonadObject(ex.Message))));
            }
        }

        public void AddRange(System.Collections.Generic.IList<GridRecord> items)
        {
            foreach (GridRecord item in items)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Every row whose name matches, ignoring case, is removed, not just the first one; for
        /// example "Path" also removes "PATH". Stepping i back makes sure the row that moves into
        /// slot i after RemoveAt is checked as well.
        /// </summary>
        public void Remove(GridRecord gr)
        {
            for (int i = 0; i < this.List.Count; i++)
            {
                if (string.Compare(((GridRecord)(this.List[i])).Name, gr.Name, true) == 0)
                {
                    this.List.RemoveAt(i);
                    i--;
                }
            }
        }

        public GridRecord this[int index]
        {
            get { return ((GridRecord)(this.List[index])); }
        }

        #region ICustomTypeDescriptor members

        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        public string GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            return _defaultPropertyDescriptor ?? TypeDescriptor.GetDefaultProperty(this, true);
        }

        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        /// <summary>
        /// The attribute filter is ignored, and the same set is returned as from the parameterless
        /// overload.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return GetProperties();
        }

        /// <summary>
        /// A new set is built on each call, one descriptor per current row, so three rows give #0,
        /// #1 and #2. Because the descriptors read rows by index, they follow the collection's
        /// later contents.
        /// </summary>
        public PropertyDescriptorCollection GetProperties()
        {
            PropertyDescriptorCollection pdc = new PropertyDescriptorCollection(null);
            for (int i = 0; i < this.List.Count; i++)
            {
                pdc.Add(new MonadCollectionPropertyDescriptor(this, i));
            }
            _defaultPropertyDescriptor = pdc.Count > 0 ? pdc[0] : null;
            return pdc;
        }

        /// <summary>
        /// Each row descriptor reads from this collection itself, so the collection is the owner
        /// for all of them.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }
        #endregion
    }
}
