using System;
using System.Collections.Generic;

/// <summary>
/// Path settings of a file system: its separators, whether it can flush to disk, whether names
/// compare case-insensitively, and the characters a name may not hold. Combine joins and
/// normalizes paths in its form.
/// </summary>
internal class IItemEnumerator2
{
	private readonly char directorySeparator;
	private readonly char altDirectorySeparator;
	private readonly char volumeSeparator;
	private readonly bool supportsFlush;
	private readonly bool ignoreCase;
	private readonly char[] invalidChars;

	public IItemEnumerator2(char directorySeparator, char altDirectorySeparator, char volumeSeparator, bool supportsFlush, bool ignoreCase, char[] invalidChars)
	{
		this.directorySeparator = directorySeparator;
		this.altDirectorySeparator = altDirectorySeparator;
		this.volumeSeparator = volumeSeparator;
		this.supportsFlush = supportsFlush;
		this.ignoreCase = ignoreCase;
		this.invalidChars = invalidChars ?? new char[0];
	}

	public char DirectorySeparator => directorySeparator;

	public char AltDirectorySeparator => altDirectorySeparator;

	public char VolumeSeparator => volumeSeparator;

	public bool SupportsFlush => supportsFlush;

	public bool IgnoreCase => ignoreCase;

	/// <summary>
	/// Returns a copy, so callers cannot change the settings.
	/// </summary>
	public char[] GetInvalidChars() => (char[])invalidChars.Clone();

	/// <summary>
	/// Joins <paramref name="path"/> onto <paramref name="basePath"/> (an absolute path replaces
	/// it) and resolves "." and ".." segments. ".." never climbs above the root, so the result
	/// always starts with the directory separator: "/a/b" + "../../../c" gives "/c".
	/// </summary>
	/// <exception cref="ArgumentException">A segment holds an invalid character.</exception>
	public string Combine(string basePath, string path)
	{
		if (basePath == null) throw new ArgumentNullException(nameof(basePath));
		if (path == null) throw new ArgumentNullException(nameof(path));

		string full = path;
		if (!(path.Length > 0 && IsSeparator(path[0])))
			full = basePath + directorySeparator + path;

		var segments = new List<string>();
		foreach (string segment in full.Split(new[] { directorySeparator, altDirectorySeparator }))
		{
			if (segment.Length == 0 || segment == ".")
				continue;

			if (segment == "..")
			{
				if (segments.Count > 0)
					segments.RemoveAt(segments.Count - 1);
				continue;
			}

			if (segment.IndexOfAny(invalidChars) >= 0)
				throw new ArgumentException("Invalid character in path.", nameof(path));

			segments.Add(segment);
		}

		return directorySeparator + string.Join(directorySeparator.ToString(), segments);
	}

	private bool IsSeparator(char c) => c == directorySeparator || c == altDirectorySeparator;
}
