using System;
using FenreRix.ScriptEditor;

namespace FenreRix.SDK
{
    /// <summary>
    /// Provides a base functionality for a script editor shell UI commands collection.
    /// </summary>
    /// <typeparam name="Target">Type of collection items.</typeparam>
    /// <typeparam name="Source">Type of the original collection.</typeparam>
    /// <remarks>This collection is not synchronized. <see cref="SDK.Invoke"/>, <see cref="SDK.InvokeSync(Action)"/>,
    /// <see cref="SDK.InvokeAsync"/>, <see cref="SDK.InvokeAsync(Action)"/> can be used to perform operations</remarks>
    public abstract class ProxyCollectionBase<Target, Source>
    {
        /// <summary>
        /// Maps items from the source collection to their SDK wrappers.
        /// </summary>
        internal readonly GetBoundInstanceFn<Target, Source> _getInstanceFn = null;
        readonly Filter _filterFn = null;

        internal ProxyCollectionBase(GetBoundInstanceFn<Target, Source> getInstanceFn, Filter filterFn)
        {
            _getInstanceFn = getInstanceFn;
            _filterFn = filterFn;
        }

        /// <summary>
        /// Gets a value that indicates whether the collection has a filter function.
        /// </summary>
        protected bool HasFilter
        {
            get
            {
                return _filterFn != null;
            }
        }

        internal bool Filter(object obj)
        {
            // With no filter, every item is accepted.
            return _filterFn == null ? true : _filterFn(obj);
        }
    }
}
