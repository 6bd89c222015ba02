using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

/// <summary>
/// Thread-safe list of items with access from the beginning, guarded by a lock.
/// </summary>
/// <typeparam name="T">Type of items.</typeparam>
internal class ExceptionHolder<T> : IEnumerable<T>
{
    private readonly List<T> _queue;
    private readonly object _syncObj;

    public ExceptionHolder()
    {
        _queue = new List<T>();
        _syncObj = new object();
    }

    /// <summary>
    /// Adds an object to the end of the queue.
    /// </summary>
    /// <param name="item">The object to add to the queue.</param>
    public void Add(T item)
    {
        object locker = _syncObj;
        bool lockTaken = false;
        try
        {
            // The lockTaken pattern releases the lock only when it was actually acquired, even if
            // Enter is interrupted.
            Monitor.Enter(locker, ref lockTaken);
            _queue.Add(item);
        }
        finally
        {
            if (lockTaken) Monitor.Exit(locker);
        }
    }

    /// <summary>
    /// Enqueue all specified items as a group and without releasing the lock together until all of them are added.
    /// </summary>
    /// <param name="items">The items to be added to the queue simultaneously and together - as a group.</param>
    public void AddRange(IEnumerable<T> items)
    {
        object locker = _syncObj;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(locker, ref lockTaken);
            // items is enumerated while holding the lock, so a slow or lock-taking enumerable
            // blocks every other caller.
            _queue.AddRange(items);
        }
        finally
        {
            if (lockTaken) Monitor.Exit(locker);
        }
    }

    public void Remove(T item)
    {
        object locker = _syncObj;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(locker, ref lockTaken);
            // Removes only the first equal item, by default equality.
            _queue.Remove(item);
        }
        finally
        {
            if (lockTaken) Monitor.Exit(locker);
        }

    }

    /// <summary>
    /// Determines whether a given sinlge item (object) is in the queue.
    /// </summary>
    /// <param name="item">The object to locate in the queue. The value can be null for reference types.</param>
    /// <returns><strong>true</strong> if item is found; otherwise, false.</returns>
    public bool Contains(T item)
    {
        object locker = _syncObj;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(locker, ref lockTaken);
            return _queue.Contains(item);
        }
        finally
        {
            if (lockTaken) Monitor.Exit(locker);
        }

    }

    /// <summary>
    /// Returns a copy of all items in the queue.
    /// </summary>
    public List<T> ToList()
    {
        object locker = _syncObj;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(locker, ref lockTaken);
            return new List<T>(_queue);
        }
        finally
        {
            if (lockTaken) Monitor.Exit(locker);
        }
    }

    /// <summary>
    /// Gets the number of objects in the underlying list.
    /// </summary>
    public int Count
    {
        get
        {
            object locker = _syncObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(locker, ref lockTaken);
                return _queue.Count;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(locker);
            }

        }
    }

    /// <summary>
    /// Removes and returns the object at the beginning of the queue.
    /// </summary>
    /// <returns>The object that is removed from the beginning of the queue, or an empty result when the queue is empty.</returns>
    public Optional<T> TryTakeFirst()
    {
        object locker = _syncObj;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(locker, ref lockTaken);
            if (_queue.Count < 1)
            {
                return MaybeFactory.Empty<T>();
            }

            var result = MaybeFactory.Create(_queue[0]);
            // RemoveAt(0) shifts all remaining items, so each take costs time proportional to
            // Count.
            _queue.RemoveAt(0);

            return result;
        }
        finally
        {
            if (lockTaken) Monitor.Exit(locker);
        }
    }

    /// <summary>
    /// Returns all items of the queue as an array.
    /// </summary>
    public T[] ToArray()
    {
        object locker = _syncObj;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(locker, ref lockTaken);
            return _queue.ToArray();
        }
        finally
        {
            if (lockTaken) Monitor.Exit(locker);
        }

    }

    /// <summary>
    /// Enumerates a snapshot, so changes during iteration do not throw and are not seen.
    /// </summary>
    public IEnumerator<T> GetEnumerator() => ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    [IndexerName("Item")]
    public T this[int index]
    {
        get
        {
            object loc = _syncObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(loc, ref lockTaken);
                // Throws ArgumentOutOfRangeException for an index outside the current count.
                return _queue[index];
            }
            finally
            {
                if (lockTaken) Monitor.Exit(loc);
            }
        }
    }

    public void Clear()
    {
        object locker = _syncObj;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(locker, ref lockTaken);
            _queue.Clear();
        }
        finally
        {
            if (lockTaken) Monitor.Exit(locker);
        }
    }
}
