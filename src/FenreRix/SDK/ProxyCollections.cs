/*
 * Wraps source collections, such as toolbar link lists, command lists and editor lines, so that
 * callers see proxy objects instead of the source items. Each source item is turned into its proxy
 * through the inherited _getInstanceFn, and items rejected by the optional Filter are hidden.
 * ReadOnlyProxyCollection handles enumeration, counting, copying and indexing, and maps positions
 * through the filter. ProxyCollectionOnList adds changes through a creator function that builds a
 * source item from an initializer, and ProxyList adds lookup by full name. Calls that touch the
 * source are mostly wrapped in SDK.Invoke or SDK.InvokeGet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ActiproSoftware.UIStudio.Bar;


namespace FenreRix.SDK
{
    /// <summary>
    /// Walks the source collection's enumerator and yields only the items the owner's Filter
    /// accepts, building a proxy each time Current is read.
    /// </summary>
    internal class EnumImpl<Target, Source> : IEnumerator<Target>
    {
        private IEnumerator _mainEnum;
        private ProxyCollectionBase<Target, Source> _owner;

        internal EnumImpl(ICollection collection, ProxyCollectionBase<Target, Source> owner)
        {
            _owner = owner;
            _mainEnum = collection.GetEnumerator();
        }

        #region Implementation of IEnumerator

        object IEnumerator.Current
        {
            get { return Current; }
        }

        /// <summary>
        /// Keeps advancing until an accepted item or the end is reached. For example, if the source
        /// is [a, b, c] and the filter rejects b, the first call stops on a, the second skips b and
        /// stops on c, and the third returns false.
        /// </summary>
        public bool MoveNext()
        {
            bool next;
            do
            {
                next = _mainEnum.MoveNext();
            } while (next && !_owner.Filter(_mainEnum.Current));

            return next;
        }

        public void Reset()
        {
            _mainEnum.Reset();
        }

        #endregion

        #region Implementation of IEnumerator<Target>

        public Target Current
        {
            // Nothing is cached here, so each read of Current calls _getInstanceFn again.
            get { return _owner._getInstanceFn((Source)_mainEnum.Current); }
        }

        void IDisposable.Dispose()
        { }
        #endregion
    }

    /// <summary>
    /// Represents a read-only proxy collection of some elements.
    /// </summary>
    public class ReadOnlyProxyCollection<SourceCollection, Target, Source>: ProxyCollectionBase<Target, Source>, IEnumerable<Target>, ICollection
        where SourceCollection : ICollection
    {
        internal readonly SourceCollection _sourceCollection;
        protected delegate void Process(Source obj);
        /// <summary>
        /// Turns a 0-based position into a source item. LineCollection passes one that reads
        /// coll[idx - 1], which makes its indexing 1-based. ProxyCollectionOnList passes a cast of
        /// coll[idx].
        /// </summary>
        protected Func<SourceCollection, int, Source> _indexer;


        internal ReadOnlyProxyCollection(SourceCollection sourceCollection, GetBoundInstanceFn<Target, Source> getInstanceFn)
            : this(sourceCollection, getInstanceFn, null, null)
        {}

        internal ReadOnlyProxyCollection(SourceCollection sourceCollection, GetBoundInstanceFn<Target, Source> getInstanceFn, 
                                            Filter filterFn, Func<SourceCollection, int, Source> indexerFn)
            : base(getInstanceFn, filterFn)
        {
            if(sourceCollection == null)
                throw new ArgumentNullException("sourceCollection");
            _sourceCollection = sourceCollection;
            _indexer = indexerFn;
        }

        /// <summary>
        /// Visits source items in their source order and applies processFn only to items the filter
        /// accepts. Count and CopyTo are built on it.
        /// </summary>
        private void ProcessAll(Process processFn)
        {
            foreach (Source obj in _sourceCollection)
            {
                if (Filter(obj))
                    processFn(obj);
            }
        }


        public new IEnumerator<Target> GetEnumerator()
        {
            return new EnumImpl<Target, Source>(_sourceCollection, this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The array must be one-dimensional and must have at least Count slots from index onward,
        /// or ArgumentException is thrown. For example, with Count 3 and a 5-slot array, index 2
        /// fits and fills slots 2 to 4, but index 3 throws. The captured index is advanced after
        /// each write.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            SDK.Invoke((MethodInvoker)delegate
            {
                if(array.Rank != 1 || Count > (array.Length - index) )
                    throw new ArgumentException();
                ProcessAll( delegate(Source obj)
                                {
                                    array.SetValue(_getInstanceFn(obj), index++);
                                });
            });
        }


        public int Count
        {
            get
            {
                // With a filter, the count needs a full pass over the source; without one, the
                // source count is returned directly.
                if (HasFilter)
                {
                    int count = 0;
                    SDK.Invoke((MethodInvoker)delegate
                    {
                        ProcessAll(delegate(Source obj) { ++count;});
                    });
                    return count;
                }
                else
                    return _sourceCollection.Count;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return _sourceCollection.IsSynchronized;
            }
        }

        public object SyncRoot
        {
            get { return _sourceCollection.SyncRoot; }
        }

        #region Implementation of IEnumerable & ICollection
        
        /// <summary>
        /// Turns a position among the accepted items into a position in the source. For example,
        /// for source [a, b, c, d] where b is rejected, tgtIdx 1 returns 2, which is c. Throws
        /// ArgumentOutOfRangeException when tgtIdx is not below the number of accepted items.
        /// </summary>
        private int GetSourceIndexByTarget(int tgtIdx)
        {
            int targetIdx = 0;
            for (int i = 0; i < _sourceCollection.Count; i++)
            {
                if (Filter(_indexer(_sourceCollection, i)))
                {
                    if (targetIdx == tgtIdx)
                        return i;
                    targetIdx++;
                }
            }
            throw new ArgumentOutOfRangeException("index");
        }
        
        #endregion
        #region Implementation of IList

        protected Target this[int index]
        {
            get
            {
                // Only filtered lists need the position translated first. Otherwise the index goes
                // straight to _indexer, and the source's own range checks apply.
                if (HasFilter)
                    return (Target)SDK.InvokeGet(() => _getInstanceFn(_indexer(_sourceCollection, GetSourceIndexByTarget(index))));
                return _getInstanceFn(_indexer(_sourceCollection, index));
            }
        }

        #endregion
    }

    /// <summary>
    /// Represents a proxy collection that can be writable (following IList).
    /// </summary>
    /// <typeparam name="Target">Proxy type of automation elements.</typeparam>
    /// <typeparam name="Source">Source type of automation elements.</typeparam>
    /// <typeparam name="Initializer">Data structure used to initialize adding items to the collection.</typeparam>
    public class ProxyCollectionOnList<Target, Source, Initializer>: ReadOnlyProxyCollection<IList, Target, Source>
        where Target: BoundObjectBase<Source>
    {
        internal delegate Source SourceFromInitializer(Initializer obj);

        /// <summary>
        /// Makes the source item that Add and Insert put in the list.
        /// </summary>
        internal SourceFromInitializer _creatorFn;

        /// <summary>
        /// Source items are read by casting the list element at the given position to Source.
        /// </summary>
        internal ProxyCollectionOnList(IList sourceCollection, GetBoundInstanceFn<Target, Source> getInstanceFn, Filter filterFn, SourceFromInitializer creatorFn)
            : base(sourceCollection, getInstanceFn, filterFn, (coll, idx) => (Source)coll[idx])
        {
            _creatorFn = creatorFn;
        }
        
        /// <summary>
        /// Makes the protected base indexer public.
        /// </summary>
        public Target this[int index]
        {
            get { return base[index]; }
        }

        public void Add(Initializer obj)
        {
            SDK.CheckArgumentNull(obj);
            // The creator function builds the new source item, and the item is appended to the
            // underlying list.
            SDK.Invoke((MethodInvoker)(() => _sourceCollection.Add(_creatorFn(obj))));
        }

        public void Clear()
        {
            if (HasFilter)
                SDK.Invoke((MethodInvoker) delegate
                                               {
                                                   // The index advances only when an item is kept,
                                                   // because RemoveAt shifts later items down. For
                                                   // example, with [a, b, c] where the filter accepts a
                                                   // and b, two removals at 0 leave [c].
                                                   for (var i = 0; i < _sourceCollection.Count; )
                                                   {
                                                       if (Filter(_sourceCollection[i]))
                                                           _sourceCollection.RemoveAt(i);
                                                       else i++;
                                                   }
                                               });
            else
                SDK.Invoke((MethodInvoker)_sourceCollection.Clear);
        }

        public bool Contains(Target obj)
        {
            // Matches on the underlying object, so any proxy of the same source item counts as
            // contained. A null proxy gives false.
            return obj == null ? false :
                                 (bool)SDK.InvokeGet(() => _sourceCollection.Contains(obj.OriginalObject));
        }

        /// <summary>
        /// Goes through the non-generic CopyTo, so the same size checks and filter apply.
        /// </summary>
        public void CopyTo(Target[] array, int arrayIndex)
        {
            ((ICollection)this).CopyTo(array, arrayIndex);
        }

        public bool Remove(Target obj)
        {
            SDK.CheckArgumentNull(obj);
            // The result comes from comparing Count before and after, so it is true only if an
            // item was actually removed.
            return (bool)SDK.InvokeGet(
                delegate
                  {
                      int initialCount = Count;
                      _sourceCollection.Remove(obj.OriginalObject);
                      return (Count != initialCount);
                  });
        }
    }

    /// <summary>
    /// Represents a proxy collection that is wrapping a BarCommandLinkCollection or CommandsCollection.
    /// </summary>
    public class ProxyList<Target, Source, Initializer> : ProxyCollectionOnList<Target, Source, Initializer>
                                                            where Target : BoundObjectBase<Source>
    {
        internal delegate string CommandFullNameGetter(Source obj);

        private readonly CommandFullNameGetter _cmdFullNameGetterFn;

        /// <summary>
        /// Leaves _cmdFullNameGetterFn null; only the other constructor sets it. Both constructors
        /// pass no filter, so source and proxy positions are the same.
        /// </summary>
        internal ProxyList(IList sourceCollection, GetBoundInstanceFn<Target, Source> getInstanceFn, SourceFromInitializer creatorFn = null)
            : base(sourceCollection, getInstanceFn, null, creatorFn)
        { }

        internal ProxyList(IList sourceCollection, GetBoundInstanceFn<Target, Source> getInstanceFn, CommandFullNameGetter cmdFullNameGetterFn,
                           SourceFromInitializer creatorFn = null)
            : base(sourceCollection, getInstanceFn, null, creatorFn)
        {
            _cmdFullNameGetterFn = cmdFullNameGetterFn;
        }

        /// <summary>
        /// Returns null instead of throwing when no item has that name.
        /// </summary>
        public Target this[string fullName]
        {
            get
            {
                int i = IndexOf(fullName);
                if (i < 0)
                    return default(Target);
                return this[i];
            }
        }

        /// <summary>
        /// Does a linear, case-insensitive ordinal scan and returns the first match, or -1 if there
        /// is none.
        /// </summary>
        internal int IndexOf(string cmdFullName)
        {
            for (int i = 0; i < _sourceCollection.Count; i++)
            {
                if (String.Equals(_cmdFullNameGetterFn((Source) _sourceCollection[i]), cmdFullName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public int IndexOf(Target obj)
        {
            // Compares by underlying object; a null proxy gives -1.
            return obj != null ? _sourceCollection.IndexOf(obj.OriginalObject) : -1;
        }

        public void Insert(int index, Initializer obj)
        {
            SDK.CheckArgumentNull(obj);
            // Like Add, but places the created source item at the given position in the underlying
            // list.
            SDK.Invoke((MethodInvoker)(() => _sourceCollection.Insert(index, _creatorFn(obj))));
        }

        public void RemoveAt(int index)
        {
            SDK.Invoke((MethodInvoker)(() => _sourceCollection.RemoveAt(index)));
        }
    }

}
