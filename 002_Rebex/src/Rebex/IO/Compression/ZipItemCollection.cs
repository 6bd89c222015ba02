/*
 * Exposes an archive's items as a typed, read-only list of ZipItem over the base collection's
 * Items store. Lookup, indexing, enumeration and copying read that store and cast entries to
 * ZipItem. The mutating members of the generic interfaces throw NotSupportedException. Instances
 * come from the internal Create and Clone methods, which set CaseSensitive for name lookups.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rebex.IO.Compression
{
  public class ZipItemCollection : ArchiveItemCollection, IList<ZipItem>, ICollection<ZipItem>, IEnumerable<ZipItem>, IEnumerable, IList, ICollection
  {
    protected internal ZipItemCollection() { }

    protected internal ZipItemCollection(int capacity) : base(capacity) { }

    protected internal ZipItemCollection(ZipItem item) : base(item) { }

    internal static ZipItemCollection Create(bool caseSensitive)
    {
      return new ZipItemCollection() { CaseSensitive = caseSensitive };
    }

    internal static ZipItemCollection Create(int capacity, bool caseSensitive)
    {
      return new ZipItemCollection(capacity) { CaseSensitive = caseSensitive };
    }

    /// <summary>
    /// A null comparer falls back to the base class's default Sort; otherwise the typed comparer is
    /// wrapped in an adapter for the base sort.
    /// </summary>
    public void SortItems(IComparer<ZipItem> comparer)
    {
      if (comparer == null)
      {
        Sort();
        return;
      }

      Sort(new ArchiveItemComparer.TypedComparerAdapter<ZipItem>(comparer));
    }

    /// <summary>
    /// Returns null for an empty collection. Otherwise the path's separators are normalized with
    /// the options of the first item's archive before FindByName looks it up, so those settings
    /// apply to every lookup.
    /// </summary>
    public ZipItem this[string path]
    {
      get
      {
        if (Count == 0)
          return null;

        string archiveName = PathNormalizer.NormalizeSeparators(this[0].FileHeader.Archive.Context.Options, path, false);
        return (ZipItem)FindByName(archiveName);
      }
    }

    public int IndexOf(ZipItem item)
    {
      return Items.IndexOf(item);
    }

    public ZipItem this[int index]
    {
      get { return (ZipItem)Items[index]; }
    }

    public bool Contains(ZipItem item)
    {
      return Items.Contains(item);
    }

    public void CopyTo(ZipItem[] array, int arrayIndex)
    {
      Items.CopyTo(array, arrayIndex);
    }

    public IEnumerator<ZipItem> GetEnumerator()
    {
      // LINQ Cast yields each stored item as a ZipItem while enumerating.
      return System.Linq.Enumerable.Cast<ZipItem>(Items).GetEnumerator();
    }

    /// <summary>
    /// The generic list and collection interfaces are implemented, but any attempt to change
    /// contents through them throws.
    /// </summary>
    void IList<ZipItem>.Insert(int index, ZipItem item)
    {
      throw new NotSupportedException("Collection is read-only.");
    }

    void IList<ZipItem>.RemoveAt(int index)
    {
      throw new NotSupportedException("Collection is read-only.");
    }

    ZipItem IList<ZipItem>.this[int index]
    {
      get { return (ZipItem)Items[index]; }
      set { throw new NotSupportedException("Collection is read-only."); }
    }

    void ICollection<ZipItem>.Add(ZipItem item)
    {
      throw new NotSupportedException("Collection is read-only.");
    }

    void ICollection<ZipItem>.Clear()
    {
      throw new NotSupportedException("Collection is read-only.");
    }

    bool ICollection<ZipItem>.Remove(ZipItem item)
    {
      throw new NotSupportedException("Collection is read-only.");
    }

    /// <summary>
    /// Builds a new collection with the same CaseSensitive setting and adds the current Items to
    /// it.
    /// </summary>
    internal ZipItemCollection Clone()
    {
      ZipItemCollection copy = Create(CaseSensitive);
      copy.AddRange(Items);
      return copy;
    }
  }
}
