/*
 * Wraps an IList<T> for reading: every mutating IList and ICollection member throws
 * NotSupportedException, while the internal AddItem lets owning code append. Contains and IndexOf
 * compare items through StringComparer.OrdinalIgnoreCase.
 */
using System;
using System.Collections;
using System.Collections.Generic;

// This collection adapter prevents user from modyfying inner collection.

internal class ReadOnlyList<T> : IList<T>
{
	#region Private members.

	IList<T> array;

	#endregion Private members.

	#region Constructors.

	public ReadOnlyList()
	{
		array = new List<T>();
	}

	/// <summary>
	/// Keeps the given list itself, so later changes to it, and items added through AddItem, are
	/// shared with whoever holds that list.
	/// </summary>
	public ReadOnlyList(IList<T> collection)
	{
		this.array = collection;
	}

	#endregion Constructors.

	#region Internal methods.

	internal void AddItem(T item)
		=> array.Add(item);

	#endregion Internal methods.

	#region ICollection<T> Implementation

	public int Count => this.array.Count;

	public bool IsReadOnly => true;

	public bool Contains(T item)
	{
		// Comparison uses the object overload of the ordinal ignore-case comparer, so for string
		// items "README" matches "readme".
		for (int index = 0; index < this.array.Count; index++)
			if (StringComparer.OrdinalIgnoreCase.Compare(this.array[index], item) == 0)
				return true;

		return false;
	}

	public void CopyTo(T[] array, int arrayIndex) => this.array.CopyTo(array, arrayIndex);

	#endregion ICollection<T> Implementation

	#region IEnumerable<T> Implementation.

	public IEnumerator<T> GetEnumerator() => this.array.GetEnumerator();

	#endregion IEnumerable<T> Implementation.

	#region IList<T> Implementation

	public int IndexOf(T item)
	{
		// Returns the first match under the same case-insensitive comparison as Contains, or -1
		// when there is none.
		for (int index = 0; index < this.array.Count; index++)
			if (StringComparer.OrdinalIgnoreCase.Compare(this.array[index], item) == 0)
				return index;

		return -1;
	}

	public T this[int index]
	{
		get => this.array[index];
		// The indexer is public for reading, but setting any index throws.
		set => throw new NotSupportedException("Collection is read-only.");
	}

	void IList<T>.Insert(int index, T item) => throw new NotSupportedException("Collection is read-only.");

	void IList<T>.RemoveAt(int index) => throw new NotSupportedException("Collection is read-only.");

	#endregion IList<T> Implementation

	#region ICollection<T> Implementation

	void ICollection<T>.Add(T item) => throw new NotSupportedException("Collection is read-only.");

	void ICollection<T>.Clear() => throw new NotSupportedException("Collection is read-only.");

	bool ICollection<T>.Remove(T item) => throw new NotSupportedException("Collection is read-only.");

	#endregion ICollection<T> Implementation

	#region IEnumerable Implementation.

	IEnumerator IEnumerable.GetEnumerator() => this.array.GetEnumerator();

	#endregion IEnumerable Implementation.
}
