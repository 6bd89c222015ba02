using System;
using Rebex.IO;

/// <summary>
/// One source of a transfer: a FileSet, given as such or made from a path (whose last segment may
/// be a mask) and an ArchiveMode. Paths given to it may be full: the part under the base path is
/// matched.
/// </summary>
internal class Folder
{
	protected FileSet settings;
	private readonly bool exactMask;
	private TransferAction action;

	public Folder(FileSet fileSet)
	{
		if (fileSet == null)
			throw new ArgumentNullException("fileSet");
		this.settings = fileSet;
	}

	public Folder(bool exactMask)
	{
		this.exactMask = exactMask;
	}

	protected virtual char[] PathSeparators
	{
		get { return new char[] { '/', '\\' }; }
	}

	protected virtual string DefaultPath
	{
		get { return "."; }
	}

	/// <summary>
	/// The set this source stands for.
	/// </summary>
	public FileSet Set
	{
		get { return this.settings; }
	}

	public string BasePath
	{
		get { return this.settings.BasePath; }
	}

	/// <summary>
	/// The action the source was made for (none for a source given as a FileSet).
	/// </summary>
	public TransferAction Action
	{
		get { return this.action; }
	}

	/// <summary>
	/// Makes the set from a path and a mode: ContentsOnly, or a last segment ".", takes what lies
	/// beneath the path; otherwise the last segment is the pattern within its parent directory.
	/// </summary>
	protected void setOperationParams(string sourcePath, ArchiveMode mode, TransferAction action)
	{
		this.action = action;
		if (sourcePath == null || sourcePath.Length == 0)
			sourcePath = DefaultPath;
		string path = sourcePath.TrimEnd(PathSeparators);
		int index = path.LastIndexOfAny(PathSeparators);
		string name = path.Substring(index + 1);
		string parent = index < 0 ? "" : sourcePath.Substring(0, index + 1);
		if (path.Length == 0)
		{
			this.settings = new FileSet(sourcePath);
			this.settings.Include("", ArchiveMode.ContentsOnly);
		}
		else if (mode == ArchiveMode.ContentsOnly)
		{
			this.settings = new FileSet(sourcePath);
			this.settings.Include("", ArchiveMode.ContentsOnly);
		}
		else if (name == ".")
		{
			this.settings = new FileSet(parent.Length == 0 ? DefaultPath : parent);
			if (mode == ArchiveMode.Recursive)
				this.settings.Include("", ArchiveMode.ContentsOnly);
			else
				this.settings.Include("*", ArchiveMode.NonRecursive);
		}
		else
		{
			this.settings = new FileSet(parent.Length == 0 ? DefaultPath : parent);
			this.settings.Include(name, mode);
		}
		this.settings.ExactMask = this.exactMask;
	}

	/// <summary>
	/// The part of the path under the base path, or null when the path is not under it.
	/// </summary>
	internal string GetRelativePath(string path, bool caseSensitive)
	{
		string[] baseSegments = FileSet.Split(this.settings.BasePath);
		string[] segments = FileSet.Split(path);
		int start = 0;
		if (baseSegments.Length == 1 && baseSegments[0] == ".")
			baseSegments = new string[0];
		if (segments.Length < baseSegments.Length)
			return null;
		StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
		for (; start < baseSegments.Length; start++)
		{
			if (!string.Equals(segments[start], baseSegments[start], comparison))
				return null;
		}
		return string.Join("/", segments, start, segments.Length - start);
	}

	internal bool Includes(string path, bool caseSensitive)
	{
		string relative = GetRelativePath(path, caseSensitive);
		return relative != null && this.settings.IsMatch(relative, caseSensitive);
	}

	internal bool Enters(string path, bool caseSensitive)
	{
		string relative = GetRelativePath(path, caseSensitive);
		return relative != null && this.settings.ShouldDescend(relative, caseSensitive);
	}

	/// <summary>
	/// Whether the item at the path belongs to the set or may have items of the set beneath it.
	/// </summary>
	public bool IsMatch(string path, bool caseSensitive, MatchOptions options)
	{
		return Includes(path, caseSensitive) || Enters(path, caseSensitive);
	}

	public bool IsMatch(string path, char[] separators, MatchOptions options)
	{
		return IsMatch(path, false, options);
	}
}
