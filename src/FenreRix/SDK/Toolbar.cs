using ActiproSoftware.UIStudio.Bar;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FenreRix.SDK
{

    /// <summary>
    /// BoundObject implementation for toolbar
    /// </summary>
    class ToolbarCache
    {
        /// <summary>
        /// Weak references let toolbar wrappers be collected; dead entries are pruned as the list
        /// is walked.
        /// </summary>
        private List<WeakReference> _cache = new List<WeakReference>();

        delegate bool Match(Toolbar obj);

        private Toolbar Enum(Match matchFn)
        {
            lock (_cache)
            {
                for (var i = 0; i < _cache.Count;i++ )
                {
                    var target = _cache[i].Target as Toolbar;
                    // remove dead entries in cache
                    if (target == null)
                    {
                        // Decrementing i keeps the index on the element that moved into the
                        // removed slot.
                        _cache.RemoveAt(i--);
                        continue;
                    }

                    if (matchFn(target))
                    {
                        return target;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the existing wrapper for a dockable toolbar or creates one, so each native
        /// toolbar maps to one wrapper while it lives; null gives null.
        /// </summary>
        public Toolbar ForceGetToolbar(DockableToolBar originalObj)
        {
            Toolbar found = null;
            Match matches = null;
            if(originalObj!=null)
            {
                lock (_cache)
                {
                    matches = matches ?? (tb => ReferenceEquals(tb.OriginalObject, originalObj));

                    found = Enum(matches);
                    if (found == null)
                    {
                        // The Toolbar constructor also calls Cache.Add, which finds this wrapper
                        // absent and adds it; the monitor is re-entrant on this thread.
                        found = new Toolbar(originalObj);
                        _cache.Add(new WeakReference(found));
                        
                    }
               }
            }

            return found;
        }

        internal void Add(Toolbar obj)
        {
            Match matches = null;
            if (obj != null)
            {
                lock (_cache)
                {
                    matches = matches ?? (tb => ReferenceEquals(tb, obj));

                    if (Enum(matches) == null)
                    {

                        _cache.Add(new WeakReference(obj));

                    }
                }
            }

        }
    }
    /// <summary>
    /// Toolbars collection.
    /// </summary>
    public class Toolbar : BoundObjectBase<DockableToolBar>
    {
        private readonly BarItemList _buttons;

        internal static ToolbarCache Cache = new ToolbarCache();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="title">Toolbar title</param>
        public Toolbar(string title) : this(new DockableToolBar(title))
        {
            
            // Runs after the chained constructor has already built the DockableToolBar with the
            // title.
            SDK.CheckNullOrEmpty(title, "title");
            OriginalObject.CreationStyle = DockableToolBarCreationStyle.FloatingWindow;
        }

        /// <summary>
        /// No public constructor of Toolbar, use ToolbarCollection to create a new instance.
        /// </summary>
        /// <param name="originalToolbar"></param>
        internal Toolbar(DockableToolBar originalToolbar) : base(originalToolbar)
        {
            _buttons = new BarItemList(OriginalObject.CommandLinks); 
            Cache.Add(this);
        }

        ///<summary>
        ///Get and set the toolbar title
        ///</summary>
        public string Title
        {
            get
            {
                // Text may be unset, so the key serves as the shown title.
                return OriginalObject.Text ?? OriginalObject.Key;
            }
            set
            {
                SDK.CheckNullOrEmpty(value, null);
                // AdditionalTab toolbars show Text, others are identified by Key, so the setter
                // writes whichever one the style uses.
                if (OriginalObject.CreationStyle == DockableToolBarCreationStyle.AdditionalTab)
                {
                    SDK.Invoke(() => OriginalObject.Text = value);
                }
                else
                {
                    SDK.Invoke(() => OriginalObject.Key = value);
                }
            }
        }

        /// <summary>
        /// Toolbar items collection
        /// </summary>
        public BarItemList Items
        {
            get
            {
                return _buttons;
            }
        }

        /// <summary>
        /// Show or hide the toolbar
        /// </summary>
        public bool Visible
        {
            get
            {
                return OriginalObject.Active;
            }
            set
            {
                SDK.Invoke(() =>
                {
                    OriginalObject.Active = value;
                });
            }
        }

        /// <summary>
        /// Toggling visibility makes an already-active toolbar show after it joins the dock
        /// manager.
        /// </summary>
        internal void OnAddedToDockManagerList()
        {
            if (Visible)
            {
                Visible = false;
                Visible = true;
            }
        }

        /// <summary>
        /// Override ToString method to return the Title directly
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Title;
        }
    }

    /// <summary>
    /// Toolbars collection.
    /// </summary>
    public class ToolbarCollection : ProxyCollectionOnList<Toolbar, DockableToolBar, Toolbar>, ICollection<Toolbar>
    {
        /// <summary>
        /// Internal constructor. Creates proxy collection of Toolbars based on a collection is Toolbars.
        /// </summary>
        internal ToolbarCollection(BarManagerDockableToolBarCollection originalCollection)
            : base(originalCollection, Toolbar.Cache.ForceGetToolbar, obj => !(obj is MenuBar), toolbar => toolbar.OriginalObject)
        {
 
        }

        /// <summary>
        /// Lookup a toolbar item by index.
        /// </summary>
        /// <param name="index">Index of an toolbar.</param>
        /// <returns>Gets a SDK wrapper of toolbar.</returns>
        public new Toolbar this[int index]
        {
            get
            {
                return base[index];
            }
        }
        
        /// <summary>
        /// Add an toolbar to toolbar collection
        /// </summary>
        /// <param name="obj">the newly created Toolbar object</param>
        public new void Add(Toolbar obj)
        {
            // Adding the same native toolbar twice is rejected before it reaches the dock manager.
            if (_sourceCollection.Contains(obj.OriginalObject))
            {
                throw new ArgumentException(Properties.Resources.EDuplicateToolbar);
            }
            base.Add(obj);
            obj.OnAddedToDockManagerList();

        }

        /// <summary>
        /// Determines whether the collection is read-only.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

    }
}
