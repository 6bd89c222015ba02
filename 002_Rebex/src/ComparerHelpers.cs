/*
 * Defines the default ordering for archive items. Items are grouped by type (directories, then
 * files, then links, then anything else), and items of the same type are ordered by entry name
 * using current-culture comparison. The nested adapters let typed or non-generic comparers sort
 * ArchiveItemBase lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rebex.IO.Compression;

internal class ComparerHelpers : IComparer<ArchiveItemBase>
{
    /// <summary>
    /// The instance is created lazily on first access through Instance.
    /// </summary>
    static ComparerHelpers _instance;

    internal static ComparerHelpers Instance
    {
        get
        {
            if (_instance == null)
                _instance = new ComparerHelpers();
            return _instance;
        }
    }

    int IComparer<ArchiveItemBase>.Compare(ArchiveItemBase x, ArchiveItemBase y)
    {
        // Type rank wins over name. For example, a directory "b" ranks 10 and a file "a" ranks 20,
        // so the directory sorts first.
        if (x.ItemType == y.ItemType)
            return string.Compare(x.EntryName, y.EntryName, StringComparison.CurrentCulture);
        else
            return Comparer<int>.Default.Compare(this.ToInt32(x.ItemType), this.ToInt32(y.ItemType));
    }

    /// <summary>
    /// These are sort ranks. A type not listed here gets 99, which places it after links but before
    /// Unknown (100).
    /// </summary>
    private int ToInt32(ArchiveItemType type)
    {
        switch (type)
        {
            case ArchiveItemType.Directory:
                return 10;

            case ArchiveItemType.File:
                return 20;

            case ArchiveItemType.Link:
                return 30;

            case ArchiveItemType.Unknown:
                return 100;
        }
        return 99;
    }

    internal class ComparerAdapter<T> : IComparer<ArchiveItemBase> where T : ArchiveItemBase
    {
        IComparer<T> _comparer;

        public ComparerAdapter(IComparer<T> comparer)
        {
            _comparer = comparer;
        }

        public int Compare(ArchiveItemBase x, ArchiveItemBase y)
        {
            // The cast throws InvalidCastException when an item is not a T.
            return _comparer.Compare((T)x, (T)y);
        }
    }

    internal class NonGenericComparerAdapter : IComparer<ArchiveItemBase>
    {
        IComparer _comparer;

        public NonGenericComparerAdapter(IComparer comparer)
        {
            _comparer = comparer;
        }

        public int Compare(ArchiveItemBase x, ArchiveItemBase y)
        {
            return _comparer.Compare(x, y);
        }
    }
}
