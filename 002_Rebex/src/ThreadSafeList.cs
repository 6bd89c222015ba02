using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;


// This is a simple thread safe list implementation. It should not be used where a high performance
// setup is needed: in that case other approaches (ConcurrentQueue for example) should be chosen.

internal class ThreadSafeList<T>: IEnumerable<T>
{
	/// <summary>
	///  Default constructor
	/// </summary>
	public ThreadSafeList()
	{
		// A private lock object, so outside code cannot lock on the same monitor.
		Items = new List<T>();
		Lock = new object();
	}

	/// <summary>
	/// Add item to the list
	/// </summary>
	public void Add(T t)
	{
		lock(Lock) {
			Items.Add(t);
		}
	}

	public void AddRange(IEnumerable<T> items)
	{
		lock(Lock) {
			// The source is enumerated under the lock, so it must not take this list's lock from
			// another thread.
			Items.AddRange(items);
		}
	}

	/// <summary>
	/// Removes item from the list
	/// </summary>
	public void Remove(T t)
	{
		lock(Lock) {
			Items.Remove(t);
		}
	}

	/// <summary>
	/// Check if an item is contained in the list
	/// </summary>
	public bool Contains(T t)
	{
		lock(Lock) {
			return Items.Contains(t);
		}
	}

	/// <summary>
	/// Take a snapshot of the list and return it (calling thread owns it)
	/// </summary>
	public List<T> ToList()
	{
		lock(Lock) {
			return new List<T>(Items);
		}
	}

	/// <summary>
	/// Number of items in the list (snapshot)
	/// </summary>
	public int Count
	{
		get
		{
			lock(Lock) {
				return Items.Count;
			}
		}
	}

	/// <summary>
	/// Take the first element in the queue and return it
	/// </summary>
	public Optional<T> TakeFirst()
	{
		lock(Lock) {
			// The check and the removal sit under one lock, so two callers can never both take the
			// same item.
			if (Items.Count <= 0)
				return ListFactory.None<T>();

			Optional<T> ret = ListFactory.Some(Items[0]);
			// RemoveAt(0) shifts every remaining item, so each take costs time in proportion to
			// the count.
			Items.RemoveAt(0);
			return ret;
		}
	}

	/// <summary>
	/// Take a snapshot of the list and return it as an array
	/// </summary>
	public T[] ToArray()
	{
		lock(Lock) {
			return Items.ToArray();
		}
	}

	/// <summary>
	/// Enumerator for the list
	/// </summary>
	public IEnumerator<T> GetEnumerator() => ToList().GetEnumerator();

	/// <summary>
	/// Enumerator for the list
	/// </summary>
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	/// <summary>
	/// Returns the element at the specified index
	/// </summary>
	public T this[int index]
	{
		get
		{
			lock(Lock) {
				return Items[index];
			}
		}
	}

	/// <summary>
	/// Removes all elements in the queue
	/// </summary>
	public void Clear()
	{
		lock(Lock) {
			Items.Clear();
		}
	}

	/// <summary>
	/// Internal items
	/// </summary>
	private readonly List<T> Items;

	/// <summary>
	/// Internal lock
	/// </summary>
	private readonly object Lock;
}
