using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Wraps collection of paths as string list.
/// </summary>
[System.ComponentModel.Browsable(false)]
[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
internal class ArchiveFileList : IEnumerable<string>
{
    // collection
    private readonly ReadOnlyList<string> list;

    // Dictionary for fast search for duplicates (without regad to path)
    // <key: file name, value: path>
    private readonly Dictionary<string, string> dictSearch;

    // compression mode
    private LegacyTraversalMode mode;

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="ArchiveFileList"/> class.
    /// </summary>
    public ArchiveFileList()
    {
        // This list and the lookup dictionary must stay in step; items are added to both only
        // together, under the lock.
        list = new ReadOnlyList<string>();
        // File names are matched without regard to case, so "A.txt" and "a.TXT" count as
        // duplicates even when they come from different folders.
        dictSearch = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ArchiveFileList"/> class as an empty collection setting the compression mode.
    /// </summary>
    public ArchiveFileList(LegacyTraversalMode mode)
        : this()
    {
        // The same check is applied here and in the Mode setter.
        ArgumentValidator2.ValidateFileMode(mode, "mode");
        this.mode = mode;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ArchiveFileList"/> class with expected items.
    /// </summary>
    public ArchiveFileList(IEnumerable<string> collection)
        : this()
    {
        // Adding stops at the first invalid or duplicate path and throws, leaving the earlier
        // paths in the list.
        AddRange(collection);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ArchiveFileList"/> class with only one item.
    /// </summary>
    public ArchiveFileList(string sourcePath)
        : this()
    {
        // Add checks null as well; this check only gives a clearer parameter name.
        if (sourcePath == null)
            throw new System.ArgumentNullException("sourcePath", "Path cannot be null.");

        Add(sourcePath);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the <see cref="LegacyTraversalMode"/> to be used when opening the archive.
    /// </summary>
    /// <value>The archive opening mode.</value>
    public LegacyTraversalMode Mode
    {
        get { return mode; }
        set
        {
            ArgumentValidator2.ValidateFileMode(value, "value");

            mode = value;
        }
    }

    /// <summary>
    /// Gets wrapped string list.
    /// </summary>
    /// <value>The wrapped <see cref="IList{String}"/>.</value>
    public IList<string> Files { get { return list; } }

    /// <summary>
    /// Gets the element at the specified index.
    /// </summary>
    /// <param name="index">The zero-based index of the element to get.</param>
    /// <returns></returns>
    [global::System.Runtime.CompilerServices.IndexerName("Item")]
    public string this[int index] { get { return list[index]; } }

    #endregion

    #region IList

    /// <summary>
    /// Adds the entries from specified <b>IEnumerable</b>.
    /// </summary>
    public void AddRange(IEnumerable<string> collection)
    {
        if (collection == null)
            throw new System.ArgumentNullException("collection", "Collection cannot be null.");

        foreach (var path in collection)
        {
            Add(path);
        }
    }

    /// <summary>
    /// Adds an entry path to the end of collection.
    /// </summary>
    /// <param name="item">The item to add to the collection.</param>
    public void Add(string item)
    {
        if (item == null)
            throw new System.ArgumentNullException("sourcePath", "Path cannot be null.");

        // Only a path made entirely of whitespace is rejected; the path itself is stored
        // untrimmed.
        var iterm = item.Trim();
        if (iterm.Length == 0)
            throw new System.ArgumentException("Path cannot be empty.", "sourcePath");

        // The check runs on the raw item, so characters in the surrounding whitespace are rejected
        // too.
        var sc = item.IndexOfAny(ArgumentValidator.InvalidPathChars);
        if (sc > -1)
            throw new System.ArgumentException("Wildcards not supported.", "sourcePath");

        // thread safety
        lock (list)
        {
            // The full path is used only to get the file name for the duplicate check; the list
            // keeps the item as it was given.
            var fullPath = ArgumentValidator.GetFullPath(item, ArgumentValidator.DefaultPathOptions, true, false);
            string fileName = System.IO.Path.GetFileName(fullPath);
            // A root path has no file name, so the full path itself becomes the key.
            if (fileName.Length == 0)
                fileName = fullPath; // This is about disk root, e.g. "C:\"

            // Both source and zip directory names are case-insensitive
            if (dictSearch.TryGetValue(fileName, out string existingItem))
                throw new System.InvalidOperationException(StringFormatter.Format("Cannot add path ({0}), because file name already added ({1}).", new object[] { item, existingItem }));

            // This runs only after the duplicate check, so Dictionary.Add cannot throw here.
            dictSearch.Add(fileName, item);

            list.AddItem(item);
        }
    }

    #endregion

    #region Implicit conversion

    /// <summary>
    /// Performs implicit conversion from <see cref="List{String}"/> to <see cref="ArchiveFileList"/>.
    /// </summary>
    /// <param name="collection">Source collection.</param>
    public static implicit operator ArchiveFileList(List<string> collection)
    {
        // The conversion copies the paths into a new list, so later changes to the source list do
        // not affect it.
        return new ArchiveFileList((IEnumerable<string>)collection);
    }

    /// <summary>
    /// Performs implicit conversion from <see cref="String"/> array to <see cref="ArchiveFileList"/>.
    /// </summary>
    /// <param name="collection">Source array of strings.</param>
    public static implicit operator ArchiveFileList(string[] collection)
    {
        return new ArchiveFileList((IEnumerable<string>)collection);
    }

    #endregion

    #region IEnumerable

    /// <summary>
    /// Returns an enumerator object which goes through all the values within the collection.
    /// </summary>
    public IEnumerator<string> GetEnumerator()
    {
        return list.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return list.GetEnumerator();
    }

    #endregion
}
