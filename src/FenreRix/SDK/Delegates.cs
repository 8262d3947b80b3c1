namespace FenreRix.SDK { 
	/* These definitions are used by the collection proxies only */
	internal delegate bool Filter(object current);
	/// <summary>
	/// Maps an item of the backing collection to its SDK wrapper.
	/// </summary>
	internal delegate Target GetBoundInstanceFn<Target, Source>(Source bind);

	public delegate object Function();
}
