/*
 * Holds a list of source paths in which no two entries may share a file name, ignoring case. Add
 * rejects null, blank and wildcard paths, and trims directory separators to find the last name
 * component. It then records that name against the original path and throws
 * InvalidOperationException naming both paths on a repeat. Every constructor that takes paths and
 * both implicit conversions go through Add. Indexing and enumeration read items directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

[Browsable(false)]
[EditorBrowsable(EditorBrowsableState.Never)]
internal class PathCollection : IEnumerable<string>, System.Collections.IEnumerable
{
	private ReadOnlyList<string> items;

	private Dictionary<string, string> fileNames;

	private LegacyTraversalMode mode;

	public LegacyTraversalMode Mode
	{
		get
		{
			return mode;
		}
		set
		{
			EnumValidator.ValidateOperationMode(value, "value");
			mode = value;
		}
	}

	public IList<string> Items => items;

	public string this[int index] => items[index];

	public PathCollection()
	{
		items = new ReadOnlyList<string>();
		// Keys are file names and values the path first added with that name, compared with
		// OrdinalIgnoreCase.
		fileNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}

	public PathCollection(LegacyTraversalMode mode)
		: this()
	{
		EnumValidator.ValidateOperationMode(mode, "mode");
		this.mode = mode;
	}

	public PathCollection(IEnumerable<string> collection)
		: this()
	{
		AddRange(collection);
	}

	public PathCollection(string sourcePath)
		: this()
	{
		if (sourcePath == null)
		{
			throw new ArgumentNullException("sourcePath", "Path cannot be null.");
		}
		Add(sourcePath);
	}

	public void AddRange(IEnumerable<string> collection)
	{
		if (collection == null)
		{
			throw new ArgumentNullException("collection", "Collection cannot be null.");
		}
		using IEnumerator<string> enumerator = collection.GetEnumerator();
		while (enumerator.MoveNext())
		{
			string sourcePath = enumerator.Current;
			Add(sourcePath);
		}
	}

	public void Add(string sourcePath)
	{
		if (sourcePath == null)
		{
			throw new ArgumentNullException("sourcePath", "Path cannot be null.");
		}
		if (sourcePath.Trim().Length == 0)
		{
			throw new ArgumentException("Path cannot be empty.", "sourcePath");
		}
		if (sourcePath.IndexOfAny(ArgumentValidator.WildcardChars) >= 0)
		{
			throw new ArgumentException("Wildcards not supported.", "sourcePath");
		}
		// The duplicate check and both inserts happen under one lock on items.
		lock (items)
		{
			string trimmedPath = ArgumentValidator.TrimPath(sourcePath, ArgumentValidator.DirectorySeparators, true, false);
			string fileName = Path.GetFileName(trimmedPath);
			// When the trimmed path has no file name part, the whole trimmed path is used as the
			// key.
			if (fileName.Length == 0)
			{
				fileName = trimmedPath;
			}
			// Adding "a/Data.txt" and then "b/data.txt" throws here, because both names match when
			// case is ignored.
			if (fileNames.TryGetValue(fileName, out var existingPath))
			{
				throw new InvalidOperationException(StringFormatter.Format("Cannot add path ({0}), because file name already added ({1}).", sourcePath, existingPath));
			}
			fileNames.Add(fileName, sourcePath);
			items.AddItem(sourcePath);
		}
	}

	/// <summary>
	/// Conversions go through AddRange, so a null list throws ArgumentNullException and a repeated
	/// file name throws InvalidOperationException.
	/// </summary>
	public static implicit operator PathCollection(List<string> collection)
	{
		return new PathCollection(collection);
	}

	public static implicit operator PathCollection(string[] collection)
	{
		return new PathCollection(collection);
	}

	public IEnumerator<string> GetEnumerator()
	{
		return items.GetEnumerator();
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return items.GetEnumerator();
	}
}
