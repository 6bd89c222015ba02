using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Represents a collection of archive item attributes.
/// </summary>
/// <typeparam name="T">Collection item type.</typeparam>
/// <remarks>
/// <para>This collection has limited front-end support and should only be used as returned by Pritemex. Collections of this type cannot be modified other way than by Pritemex itself.</para>
/// </remarks>
internal class ReadOnlyList<T> : IList<T>, ICollection<T>, IEnumerable<T>, IEnumerable
{
	/// <summary>
	/// The list passed to the constructor is stored as is, not copied, so later changes to it show
	/// through.
	/// </summary>
	private IList<T> list;

	/// <summary>
	/// Initializes an instance of the <see cref="ReadOnlyList{T}"/>.
	/// </summary>
	public ReadOnlyList()
	{
		list = new List<T>();
	}
	
	/// <summary>
	/// Initializes an instance of the <see cref="ReadOnlyList{T}"/> using the specified list.
	/// </summary>
	/// <param name="list">List of attributes.</param>
	public ReadOnlyList(IList<T> list)
	{
		this.list = list;
	}

	/// <summary>
	/// The only way to add items; the public ICollection&lt;T&gt;.Add throws.
	/// </summary>
	internal void AddItem(T item)
	{
		list.Add(item);
	}
	
	/// <summary>
	/// Gets count of attributes in the collection.
	/// </summary>
	/// <value>Count of attributes in the collection.</value>
	public int Count => list.Count;

	/// <summary>
	/// Gets a value indicating whether the collection is read-only.
	/// </summary>
	/// <value>True if the collection is read-only; false if it can be altered.</value>
	public bool IsReadOnly => true;

	/// <summary>
	/// Gets the attribute at the specified index.
	/// </summary>
	/// <param name="index">The zero-based index of the attribute to get.</param>
	/// <value>The attribute at the specified index.</value>
	/// <returns>The attribute at the specified index.</returns>
	/// <exception cref="NotSupportedException">Cannot set an attribute at the specified index.</exception>
	public T this[int index]
	{
		get => list[index];
		// Always throws; elements can only be read.
		set => throw new NotSupportedException("Collection is read-only.");
	}
	
	/// <summary>
	/// Determines whether an attribute is in the collection.
	/// </summary>
	/// <param name="item">The attribute to locate in the collection.</param>
	/// <returns>True if item is found in the collection; otherwise, false.</returns>
	public bool Contains(T item)
	{
		// search for items case-insensitive
		for (int i = 0; i < list.Count; i++)
			if (StringComparer.OrdinalIgnoreCase.Compare(list[i], item) == 0)
				return true;
		return false;
	}
	
	/// <summary>
	/// Copies the collection attributes to an array, starting at a particular array index.
	/// </summary>
	/// <param name="array">The one-dimensional array that is the destination of the elements copied from the collection. The array must have zero-based indexing.</param>
	/// <param name="arrayIndex">The zero-based index in the destination array at which copying begins.</param>
	public void CopyTo(T[] array, int arrayIndex)
	{
		// Copies in the wrapped list's order.
		list.CopyTo(array, arrayIndex);
	}

	/// <summary>
	/// Returns an enumerator that iterates through the collection.
	/// </summary>
	/// <returns>An object that can be used to iterate through the collection.</returns>
	public IEnumerator<T> GetEnumerator() => list.GetEnumerator();

	/// <summary>
	/// Searches for the specified attribute and returns the zero-based index of the first occurrence within the collection.
	/// </summary>
	/// <param name="item">The attribute to locate in the collection.</param>
	/// <returns>The zero-based index of the first occurrence of the item within the entire collection, if found; otherwise, –1.</returns>
	public int IndexOf(T item)
	{
		// search for items case-insensitive
		for (int i = 0; i < list.Count; i++)
			if (StringComparer.OrdinalIgnoreCase.Compare(list[i], item) == 0)
				return i;
		// Returns the first match: with items "a" and "A", IndexOf("A") is 0.
		return -1;
	}
	
	/// <summary>
	/// Explicit implementations keep these members off the class surface; calls through
	/// IList&lt;T&gt; or ICollection&lt;T&gt; throw NotSupportedException.
	/// </summary>
	void IList<T>.Insert(int index, T item) => throw new NotSupportedException("Collection is read-only.");
	void IList<T>.RemoveAt(int index) => throw new NotSupportedException("Collection is read-only.");
	void ICollection<T>.Add(T item) => throw new NotSupportedException("Collection is read-only.");
	void ICollection<T>.Clear() => throw new NotSupportedException("Collection is read-only.");
	bool ICollection<T>.Remove(T item) => throw new NotSupportedException("Collection is read-only.");
	IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}
