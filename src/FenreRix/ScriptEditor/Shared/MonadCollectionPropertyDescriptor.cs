/*
 * Presents one entry of a MonadObjectCollection, chosen by position, as a read-only property named
 * "#" plus the index, so that a property grid can list the collection's rows. The collection's
 * GetProperties creates one of these for each row. Display name, value and type are read from the
 * collection on every call, so later changes to the row at that position show through the same
 * descriptor.
 */
using System;
using System.ComponentModel;

namespace FenreRix.ScriptEditor.Shared
{
    internal class MonadCollectionPropertyDescriptor : PropertyDescriptor
    {
        private MonadObjectCollection m_Collection = null;
        private int m_Index = -1;

        /// <summary>
        /// The base name and Name both give "#0", "#1" and so on, and the null attribute array
        /// leaves the descriptor with no attributes.
        /// </summary>
        public MonadCollectionPropertyDescriptor(MonadObjectCollection coll, int idx)
            : base("#" + idx.ToString(), null)
        {
            this.m_Collection = coll;
            this.m_Index = idx;
        }

        public override AttributeCollection Attributes
        {
            get
            {
                return new AttributeCollection(null);
            }
        }

        public override bool CanResetValue(object component)
        {
            return true;
        }

        public override Type ComponentType
        {
            get { return this.m_Collection.GetType(); }
        }

        public override string DisplayName
        {
            get
            {
                // With 3 rows, a descriptor for index 3 left over from before the collection
                // shrank gets an empty name rather than an exception.
                if (this.m_Collection.Count > this.m_Index)
                {
                    return this.m_Collection[this.m_Index].Name;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public override string Description
        {
            get
            {
                return this.m_Collection[this.m_Index].ToString();
            }
        }

        public override object GetValue(object component)
        {
            // An index past the end of a shrunk collection gives no value, as DisplayName does.
            return this.m_Collection.Count > this.m_Index ? this.m_Collection[this.m_Index].Value : null;
        }

        public override bool IsReadOnly
        {
            get { return true; }
        }

        public override string Name
        {
            get { return "#" + this.m_Index.ToString(); }
        }

        public override Type PropertyType
        {
            // Rows added through the collection hold a MonadObjectWrapper, so for them this
            // reports the wrapper type.
            get { return this.m_Collection[this.m_Index].Value.GetType(); }
        }

        public override void ResetValue(object component)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return true;
        }

        /// <summary>
        /// Writes are ignored, which matches IsReadOnly.
        /// </summary>
        public override void SetValue(object component, object value)
        {
        }
    }
}
