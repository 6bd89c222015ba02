using System;
using System.Collections.Generic;
using System.IO;
using Rebex.IO;

/// <summary>
/// A set of files and directories under a base directory, chosen by patterns relative to it. A
/// pattern is a path whose segments may hold * (any run of characters) and ? (one character); with
/// ArchiveMode.Recursive it takes the items it matches and everything beneath them, NonRecursive
/// (MatchFilesShallow) only the items themselves, and ContentsOnly only what lies beneath them (an
/// empty pattern stands for the base directory).
/// </summary>
internal class FileSet
{
	private static readonly char[] separators = { '/', '\\' };

	private readonly string basePath;
	private readonly List<KeyValuePair<string[], ArchiveMode>> rules = new List<KeyValuePair<string[], ArchiveMode>>();

	public FileSet(string basePath)
	{
		if (basePath == null)
			throw new ArgumentNullException("basePath");
		this.basePath = basePath;
	}

	public string BasePath
	{
		get { return basePath; }
	}

	/// <summary>
	/// Whether the patterns are taken literally, * and ? matching only themselves.
	/// </summary>
	internal bool ExactMask { get; set; }

	internal bool TrimLeadingSeparators { get; set; }

	public void Include(string pattern)
	{
		Include(pattern, ArchiveMode.Recursive);
	}

	public void Include(string pattern, ArchiveMode mode)
	{
		if (pattern == null)
			throw new ArgumentNullException("pattern");
		rules.Add(new KeyValuePair<string[], ArchiveMode>(Split(pattern), mode));
	}

	internal static string[] Split(string path)
	{
		return path.Split(separators, StringSplitOptions.RemoveEmptyEntries);
	}

	/// <summary>
	/// Whether the item at the relative path belongs to the set.
	/// </summary>
	internal bool IsMatch(string relativePath, bool caseSensitive)
	{
		string[] path = Split(relativePath);
		foreach (KeyValuePair<string[], ArchiveMode> rule in rules)
		{
			string[] pattern = rule.Key;
			if (path.Length < pattern.Length || !MatchesPrefix(path, pattern, pattern.Length, caseSensitive))
				continue;
			switch (rule.Value)
			{
				case ArchiveMode.Recursive:
					if (path.Length > 0)
						return true;
					break;
				case ArchiveMode.NonRecursive:
					if (path.Length == pattern.Length)
						return true;
					break;
				case ArchiveMode.ContentsOnly:
					if (path.Length > pattern.Length)
						return true;
					break;
			}
		}
		return false;
	}

	/// <summary>
	/// Whether items of the set may lie beneath the directory at the relative path.
	/// </summary>
	internal bool ShouldDescend(string relativePath, bool caseSensitive)
	{
		string[] path = Split(relativePath);
		foreach (KeyValuePair<string[], ArchiveMode> rule in rules)
		{
			string[] pattern = rule.Key;
			int length = Math.Min(path.Length, pattern.Length);
			if (!MatchesPrefix(path, pattern, length, caseSensitive))
				continue;
			if (path.Length < pattern.Length)
				return true;
			if (rule.Value == ArchiveMode.Recursive || rule.Value == ArchiveMode.ContentsOnly)
				return true;
		}
		return false;
	}

	private bool MatchesPrefix(string[] path, string[] pattern, int length, bool caseSensitive)
	{
		for (int i = 0; i < length; i++)
		{
			if (!MatchesSegment(path[i], pattern[i], caseSensitive))
				return false;
		}
		return true;
	}

	private bool MatchesSegment(string name, string pattern, bool caseSensitive)
	{
		StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
		if (ExactMask)
			return string.Equals(name, pattern, comparison);
		return MatchesWildcard(name, 0, pattern, 0, comparison);
	}

	private static bool MatchesWildcard(string name, int n, string pattern, int p, StringComparison comparison)
	{
		while (p < pattern.Length)
		{
			char c = pattern[p];
			if (c == '*')
			{
				for (int i = n; i <= name.Length; i++)
				{
					if (MatchesWildcard(name, i, pattern, p + 1, comparison))
						return true;
				}
				return false;
			}
			if (n >= name.Length)
				return false;
			if (c != '?' && string.Compare(name, n, pattern, p, 1, comparison) != 0)
				return false;
			n++;
			p++;
		}
		return n == name.Length;
	}

	/// <summary>
	/// The local files and directories of the set, a directory before what lies beneath it.
	/// </summary>
	public IEnumerable<LocalItem> EnumerateItems()
	{
		bool caseSensitive = Path.DirectorySeparatorChar == '/';
		Stack<string> directories = new Stack<string>();
		directories.Push(basePath);
		while (directories.Count > 0)
		{
			string directory = directories.Pop();
			List<string> entries = new List<string>(Directory.EnumerateFileSystemEntries(directory));
			entries.Sort(StringComparer.Ordinal);
			for (int i = entries.Count - 1; i >= 0; i--)
			{
				string relative = Path.GetRelativePath(basePath, entries[i]);
				if (Directory.Exists(entries[i]) && ShouldDescend(relative, caseSensitive))
					directories.Push(entries[i]);
			}
			foreach (string entry in entries)
			{
				string relative = Path.GetRelativePath(basePath, entry);
				if (IsMatch(relative, caseSensitive))
					yield return new LocalItem(entry);
			}
		}
	}
}
