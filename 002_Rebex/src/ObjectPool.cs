using System;


/// <summary>
/// Generic implementation of object pooling pattern with predefined pool size limit. The main
/// purpose is that limited number of frequently used objects can be kept in the pool for
/// further recycling.
///
/// Notes:
/// 1) it is not the goal to keep all returned objects. Pool is not meant for storage. If there
///    is no room in the pool, extra returned objects will be dropped.
///
/// 2) it is implied that if object was obtained from a pool, the caller will return it back in
///    a relatively short time. Keeping checked out objects for long durations ruins purpose of pooling.
///
/// Not returning objects to the pool in not detrimental to the pool's work, but is a bad practice.
/// Rationale:
///      If there is no intent for reusing the object, do not use pool - just use "new".
/// </summary>
internal class ObjectPool<T>: ItemList<T>
{
    /// <summary>
    /// The size is passed to the base class; a null create fails here instead of at the first
    /// Create call.
    /// </summary>
    public ObjectPool(int size, Func<T> create) : base(size)
    {
	    if (create is null)
		    throw new ArgumentNullException("create");

	    this.create = create;
    }
    /// <summary>
    /// makeClean and freeMemory may be null, in which case returned or released items get no hook.
    /// </summary>
    public ObjectPool(int size, Func<T> create, Action<T> makeClean, Action<T> freeMemory) : this(size, create)
	{
		this.makeClean = makeClean;
		this.freeMemory = freeMemory;
	}

	/// <summary>
	/// Runs makeClean on an item handed back to the pool, before it can be reused.
	/// </summary>
	protected override void Return(T i) {
		if (makeClean != null)
			makeClean(i);
	}

	protected override T Create() => create();

	/// <summary>
	/// Runs freeMemory on an item that the base class releases.
	/// </summary>
	protected override void Release(T i) {
		if (freeMemory != null)
			freeMemory(i);
	}

	private readonly Func<T> create;

	private readonly Action<T> makeClean;

	private readonly Action<T> freeMemory;
}
