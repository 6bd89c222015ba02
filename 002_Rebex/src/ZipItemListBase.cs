/*
 * Holds archive items in a List, which keeps their order and any duplicates, and indexes them by
 * EntryName in a Dictionary for lookups by name. Through its public list and collection interfaces
 * it is read-only, and every mutator there throws NotSupportedException. The internal Add,
 * AddRange, Remove and Clear methods change both structures together. When two items share a name
 * under the active comparer, lookups return the one registered first.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public abstract class ZipItemListBase : IList<ArchiveItemBase>, ICollection<ArchiveItemBase>, IEnumerable<ArchiveItemBase>, IEnumerable, IList, ICollection
{
    private readonly List<ArchiveItemBase> _list;

    /// <summary>
    /// This is keyed by EntryName and holds at most one item per name. It may therefore have fewer
    /// entries than _list.
    /// </summary>
    private readonly Dictionary<string, ArchiveItemBase> _hashtable;
    /// <summary>
    /// This defaults to false, and that value is handed to CaseSensitivityComparer, so a new list
    /// starts with OrdinalIgnoreCase name matching.
    /// </summary>
    private bool _sensitive;

    protected ZipItemListBase()
    {
        this._list = new List<ArchiveItemBase>();
        this._hashtable = new Dictionary<string, ArchiveItemBase>(new CaseSensitivityComparer(this._sensitive));
    }

    protected ZipItemListBase(int capacity)
    {
        this._list = new List<ArchiveItemBase>(capacity);
        this._hashtable = new Dictionary<string, ArchiveItemBase>(capacity, new CaseSensitivityComparer(this._sensitive));
    }

    /// <summary>
    /// This builds the empty structures first and then adds and registers every item.
    /// </summary>
    protected ZipItemListBase(IEnumerable<ArchiveItemBase> items) : this()
    {
        this.AddRange(items);
    }

    protected ZipItemListBase(ArchiveItemBase item) : this(1)
    {
        this.Add(item);
    }

    protected IList<ArchiveItemBase> Items
    {
        get { return this._list; }
    }

    internal bool IgnoreCase
    {
        get { return this._sensitive; }
        // Changing the comparer does not rehash existing keys, so this is allowed only while the
        // list is empty. The value is passed straight to the comparer's SetIgnoreCase.
        set
        {
            if (this._list.Count > 0)
                throw new InvalidOperationException("The operation can be performed on empty collection only.");

            this._sensitive = value;
            ((CaseSensitivityComparer)this._hashtable.Comparer).SetIgnoreCase(value);
        }
    }

    public int Count
    {
        get { return this._list.Count; }
    }

    /// <summary>
    /// This reports the public view. Internal methods can still change the contents.
    /// </summary>
    public bool IsReadOnly
    {
        get { return true; }
    }

    /// <summary>
    /// Sorting reorders only the list. The name index needs no update because it does not depend on
    /// position.
    /// </summary>
    public void Sort()
    {
        this._list.Sort(ComparerHelpers.Instance);
    }

    /// <summary>
    /// A null comparer falls back to the default type-then-name ordering.
    /// </summary>
    public void Sort(IComparer<ArchiveItemBase> comparer)
    {
        if (comparer == null)
        {
            this._list.Sort(ComparerHelpers.Instance);
        }
        else
        {
            this._list.Sort(comparer);
        }
    }

    /// <summary>
    /// The non-generic comparer receives ArchiveItemBase objects through the adapter.
    /// </summary>
    public void Sort2(IComparer comparer)
    {
        if (comparer == null)
        {
            this._list.Sort(ComparerHelpers.Instance);
        }
        else
        {
            this._list.Sort(new ComparerHelpers.NonGenericComparerAdapter(comparer));
        }
    }

    /// <summary>
    /// This searches by list equality, not by entry name. Use FindByName for name lookups.
    /// </summary>
    int IList<ArchiveItemBase>.IndexOf(ArchiveItemBase item)
    {
        return this._list.IndexOf(item);
    }

    void IList<ArchiveItemBase>.Insert(int index, ArchiveItemBase item)
    {
        throw new NotSupportedException("Collection is read-only.");
    }

    void IList<ArchiveItemBase>.RemoveAt(int index)
    {
        throw new NotSupportedException("Collection is read-only.");
    }

    ArchiveItemBase IList<ArchiveItemBase>.this[int index]
    {
        get { return this._list[index]; }
        set { throw new NotSupportedException("Collection is read-only."); }
    }

    void ICollection<ArchiveItemBase>.Add(ArchiveItemBase item)
    {
        throw new NotSupportedException("Collection is read-only.");
    }

    void ICollection<ArchiveItemBase>.Clear()
    {
        throw new NotSupportedException("Collection is read-only.");
    }

    bool ICollection<ArchiveItemBase>.Contains(ArchiveItemBase item)
    {
        return this._list.Contains(item);
    }

    void ICollection<ArchiveItemBase>.CopyTo(ArchiveItemBase[] array, int arrayIndex)
    {
        this._list.CopyTo(array, arrayIndex);
    }

    bool ICollection<ArchiveItemBase>.Remove(ArchiveItemBase item)
    {
        throw new NotSupportedException("Collection is read-only.");
    }

    IEnumerator<ArchiveItemBase> IEnumerable<ArchiveItemBase>.GetEnumerator()
    {
        return _list.GetEnumerator();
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
        return ((IList)this._list).Contains(value);
    }

    int IList.IndexOf(object value)
    {
        return ((IList)this._list).IndexOf(value);
    }

    void IList.Insert(int index, object value)
    {
        throw new NotSupportedException("Collection is read-only.");
    }

    bool IList.IsFixedSize
    {
        get { return this.IsReadOnly; }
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
        get { return ((IList)this._list)[index]; }
        set { throw new NotSupportedException("Collection is read-only."); }
    }

    void ICollection.CopyTo(Array array, int index)
    {
        ((ICollection)_list).CopyTo(array, index);
    }

    bool ICollection.IsSynchronized
    {
        get { return ((ICollection)_list).IsSynchronized; }
    }

    object ICollection.SyncRoot
    {
        get { return ((ICollection)_list).SyncRoot; }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return ((IEnumerable)this._list).GetEnumerator();
    }

    /// <summary>
    /// This returns null when no item has that name under the current case rule. A null name makes
    /// the Dictionary throw ArgumentNullException.
    /// </summary>
    internal ArchiveItemBase FindByName(string name)
    {
        ArchiveItemBase item;
        if (this._hashtable.TryGetValue(name, out item))
            return item;
        return null;
    }

    /// <summary>
    /// Duplicates are skipped instead of making Dictionary.Add throw, so the first item with a
    /// given name stays the one that is found.
    /// </summary>
    private void Register(ArchiveItemBase item)
    {
        if (this._hashtable.ContainsKey(item.EntryName))
            return;

        this._hashtable.Add(item.EntryName, item);
    }

    internal void Add(ArchiveItemBase item)
    {
        this._list.Add(item);
        this.Register(item);
    }

    /// <summary>
    /// The whole sequence is appended to the list first, and then each item is registered by name.
    /// </summary>
    internal void AddRange(IEnumerable<ArchiveItemBase> items)
    {
        this._list.AddRange(items);
        foreach (ArchiveItemBase current in items)
        {
            this.Register(current);
        }
    }

    /// <summary>
    /// The key is removed by name, so afterwards FindByName returns null for that name even if
    /// another item with an equal name remains in the list.
    /// </summary>
    internal void Remove(ArchiveItemBase item)
    {
        this._list.Remove(item);
        this._hashtable.Remove(item.EntryName);
    }

    /// <summary>
    /// Both structures are cleared, so IgnoreCase can be changed again afterwards.
    /// </summary>
    internal void Clear()
    {
        this._list.Clear();
        this._hashtable.Clear();
    }
}
