/*
 * Keeps archive items in a list that sets their order and in a dictionary from EntryName to item
 * for name lookups. The dictionary's comparer decides whether names that differ only by case are
 * the same name. Public interface members read from the list and throw NotSupportedException for
 * every change. Internal AddItem, AddRange, RemoveItem and ClearItems update both structures
 * together. Sorting reorders only the list, which the index does not depend on.
 * ArchiveItemComparer gives the default order, grouping items by type and then by name, and has
 * adapters that wrap other comparers for List.Sort.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rebex.IO.Compression;

public abstract class ArchiveItemCollection : IList<ArchiveItem>, ICollection<ArchiveItem>, IEnumerable<ArchiveItem>, IEnumerable, IList, ICollection
	{
		private readonly List<ArchiveItem> _collection;

		private readonly Dictionary<string, ArchiveItem> _index;

		/// <summary>
		/// Feeds the index comparer; it is still false when the constructors build that comparer
		/// and changes only through CaseSensitive.
		/// </summary>
		private bool _caseSensitivity;

		protected ArchiveItemCollection()
		{
			_collection = new List<ArchiveItem>();
			_index = new Dictionary<string, ArchiveItem>(new StringPathComparer(_caseSensitivity));
		}

		protected ArchiveItemCollection(int capacity)
		{
			_collection = new List<ArchiveItem>(capacity);
			_index = new Dictionary<string, ArchiveItem>(capacity, new StringPathComparer(_caseSensitivity));
		}

		protected ArchiveItemCollection(IEnumerable<ArchiveItem> collection)
			: this()
		{
			AddRange(collection);
		}

		protected ArchiveItemCollection(ArchiveItem item)
			: this(1)
		{
			AddItem(item);
		}

		protected IList<ArchiveItem> Items
		{
			get
			{
				return _collection;
			}
		}

		internal bool CaseSensitive
		{
			get
			{
				return _caseSensitivity;
			}
			set
			{
				// Changing the comparer while items are stored could leave existing keys where the
				// new rule would not find them, so it is allowed only while empty.
				if (_collection.Count > 0)
				{
					throw new InvalidOperationException("The operation can be performed on empty collection only.");
				}
				_caseSensitivity = value;
				((StringPathComparer)_index.Comparer).SetCaseSensitivity(value);
			}
		}

		public int Count
		{
			get
			{
				return _collection.Count;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return true;
			}
		}

		public void Sort()
		{
			_collection.Sort(ArchiveItemComparer.Instance);
		}

		/// <summary>
		/// A null comparer falls back to the default type-then-name order.
		/// </summary>
		public void Sort(IComparer<ArchiveItem> comparer)
		{
			if (comparer == null)
			{
				_collection.Sort(ArchiveItemComparer.Instance);
				return;
			}
			_collection.Sort(comparer);
		}

		/// <summary>
		/// Same as Sort(IComparer&lt;ArchiveItem&gt;), but the non-generic comparer is wrapped so
		/// it can sort the typed list.
		/// </summary>
		public void Sort2(IComparer comparer)
		{
			if (comparer == null)
			{
				_collection.Sort(ArchiveItemComparer.Instance);
				return;
			}
			_collection.Sort(new ArchiveItemComparer.NonGenericComparerAdapter(comparer));
		}

		int IList<ArchiveItem>.IndexOf(ArchiveItem item)
		{
			return _collection.IndexOf(item);
		}

		void IList<ArchiveItem>.Insert(int index, ArchiveItem item)
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		void IList<ArchiveItem>.RemoveAt(int index)
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		ArchiveItem IList<ArchiveItem>.this[int index]
		{
			get
			{
				return _collection[index];
			}
			set
			{
				throw new NotSupportedException("Collection is read-only.");
			}
		}

		void ICollection<ArchiveItem>.Add(ArchiveItem item)
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		void ICollection<ArchiveItem>.Clear()
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		bool ICollection<ArchiveItem>.Contains(ArchiveItem item)
		{
			return _collection.Contains(item);
		}

		void ICollection<ArchiveItem>.CopyTo(ArchiveItem[] array, int arrayIndex)
		{
			_collection.CopyTo(array, arrayIndex);
		}

		bool ICollection<ArchiveItem>.Remove(ArchiveItem item)
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		IEnumerator<ArchiveItem> IEnumerable<ArchiveItem>.GetEnumerator()
		{
			return _collection.GetEnumerator();
		}

		int IList.Add(object value)
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		void IList.Clear()
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		bool IList.Contains(object value)
		{
			return ((IList)_collection).Contains(value);
		}

		int IList.IndexOf(object value)
		{
			return ((IList)_collection).IndexOf(value);
		}

		void IList.Insert(int index, object value)
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		bool IList.IsFixedSize
		{
			get
			{
				return IsReadOnly;
			}
		}

		void IList.Remove(object value)
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		void IList.RemoveAt(int index)
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		object IList.this[int index]
		{
			get
			{
				return ((IList)_collection)[index];
			}
			set
			{
				throw new NotSupportedException("Collection is read-only.");
			}
		}

		void ICollection.CopyTo(Array array, int index)
		{
			((ICollection)_collection).CopyTo(array, index);
		}

		bool ICollection.IsSynchronized
		{
			get
			{
				return ((ICollection)_collection).IsSynchronized;
			}
		}

		object ICollection.SyncRoot
		{
			get
			{
				return ((ICollection)_collection).SyncRoot;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable)_collection).GetEnumerator();
		}

		internal ArchiveItem FindByName(string name)
		{
			// The lookup uses the index comparer, so case handling follows CaseSensitive.
			if (_index.TryGetValue(name, out var value))
			{
				return value;
			}
			return null;
		}

		private void IndexItem(ArchiveItem item)
		{
			// When names repeat, the index keeps the first item added under that name; later ones
			// are still in the list, but FindByName does not return them.
			if (!_index.ContainsKey(item.EntryName))
			{
				_index.Add(item.EntryName, item);
			}
		}

		internal void AddItem(ArchiveItem item)
		{
			_collection.Add(item);
			IndexItem(item);
		}

		internal void AddRange(IEnumerable<ArchiveItem> items)
		{
			// items is enumerated twice: once to append to the list and once to index each item.
			_collection.AddRange(items);
			foreach (ArchiveItem item in items)
			{
				IndexItem(item);
			}
		}

		internal void RemoveItem(ArchiveItem item)
		{
			_collection.Remove(item);
			// Removes the index entry for the item's name, whichever item that entry points to.
			_index.Remove(item.EntryName);
		}

		internal void ClearItems()
		{
			_collection.Clear();
			_index.Clear();
		}
	}

internal class ArchiveItemComparer : IComparer<ArchiveItem>
	{
		private static ArchiveItemComparer _default;

		internal static ArchiveItemComparer Instance
		{
			get
			{
				// Created on first access and then reused.
				if (_default == null)
				{
					_default = new ArchiveItemComparer();
				}
				return _default;
			}
		}

		int IComparer<ArchiveItem>.Compare(ArchiveItem x, ArchiveItem y)
		{
			// Items of the same type are ordered by EntryName using the current culture. Items of
			// different types are ordered by rank; e.g. a File named "a" (20) comes after a
			// Directory named "z" (10).
			if (x.ItemType == y.ItemType)
			{
				return string.Compare(x.EntryName, y.EntryName, StringComparison.CurrentCulture);
			}
			return Comparer<int>.Default.Compare(GetTypeOrder(x.ItemType), GetTypeOrder(y.ItemType));
		}

		private int GetTypeOrder(ArchiveItemType type)
		{
			switch (type)
			{
			case ArchiveItemType.Directory:
				return 10;
			case ArchiveItemType.File:
				return 20;
			case ArchiveItemType.Link:
				return 30;
			// Any type not listed gets 99, which places it after links and before Unknown.
			default:
				return 99;
			case ArchiveItemType.Unknown:
				return 100;
			}
		}

		internal class TypedComparerAdapter<T> : IComparer<ArchiveItem> where T : ArchiveItem
		{
			private IComparer<T> _inner;

			public TypedComparerAdapter(IComparer<T> inner)
			{
				_inner = inner;
			}

			public int Compare(ArchiveItem x, ArchiveItem y)
			{
				// Casts both items to T, so every item sorted with this adapter must be a T.
				return _inner.Compare((T)x, (T)y);
			}
		}

		internal class NonGenericComparerAdapter : IComparer<ArchiveItem>
		{
			private IComparer _inner;

			public NonGenericComparerAdapter(IComparer inner)
			{
				_inner = inner;
			}

			public int Compare(ArchiveItem x, ArchiveItem y)
			{
				return _inner.Compare(x, y);
			}
		}
	}
