/*
 * Turns user paths into archive entry names: ConvertPath picks ResolveRelativePath when
 * settings.ResolveDotSegments is set, and SanitizeEntryName otherwise. Both scan the path
 * character by character and treat any of settings.SeparatorChars as a separator. They emit the
 * given separator and pass other characters through ReplaceInvalidChar. Each borrows a
 * StringBuilder from settings and releases it before every later return. The name helpers split
 * only on the last '/'.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal static class PathHelper
{
	public static readonly char[] PathSeparators = new char[] { ArgumentValidator.DirectorySeparator, ArgumentValidator.AltDirectorySeparator };

	public static readonly char[] InvalidPathChars = ArgumentValidator.GetInvalidPathChars();

	public static readonly char[] InvalidFileNameChars = ArgumentValidator.GetInvalidFileNameChars();

	/// <summary>
	/// Converts the path to an archive entry name using '/' as the separator.
	/// </summary>
	public static string ToArchiveName(ArchiveSettings settings, string path, bool allowWildcards) => ConvertPath(settings, path, '/', allowWildcards);

	/// <summary>
	/// Converts the path using the given separator, resolving '.' and '..' segments when the settings ask for it.
	/// </summary>
	public static string ConvertPath(ArchiveSettings settings, string path, char separator, bool allowWildcards)
	{
		if (settings.ResolveDotSegments)
			return ResolveRelativePath(settings, path, separator, allowWildcards);

		return SanitizeEntryName(settings, path, separator, allowWildcards);
	}

	/// <summary>
	/// Collapses repeated separators, removes leading and trailing separators and replaces invalid characters.
	/// </summary>
	public static string SanitizeEntryName(ArchiveSettings settings, string path, char separator, bool allowWildcards)
	{
		if (path.Length == 0)
			return path;

		StringBuilder sb = settings.AcquireBuilder();
		bool inName = false;
		for (int i = 0; i < path.Length; i++)
		{
			char c = path[i];
			// A separator is written only after a name character, so leading and repeated
			// separators vanish: "//a///b/" builds "a/b/", and the trailing separator is trimmed
			// below.
			if (Array.IndexOf(settings.SeparatorChars, c) >= 0)
			{
				if (inName)
					sb.Append(separator);
				inName = false;
			}
			else
			{
				sb.Append(ReplaceInvalidChar(settings, c, allowWildcards));
				inName = true;
			}
		}

		if (!inName && sb.Length > 0)
			sb.Length -= 1;

		string result = sb.ToString();
		settings.ReleaseBuilder(sb);
		return result;
	}

	private static char ReplaceInvalidChar(ArchiveSettings settings, char c, bool allowWildcards)
	{
		// Wildcards are checked first, so with allowWildcards they survive even when settings list
		// them as invalid; other listed characters become '_'.
		if (allowWildcards && Array.IndexOf(ArgumentValidator.WildcardChars, c) >= 0)
			return c;

		if (settings.InvalidChars.Length == 0)
			return c;

		if (Array.IndexOf(settings.InvalidChars, c) >= 0)
			return '_';

		return c;
	}

	/// <summary>
	/// Like <see cref="SanitizeEntryName"/>, but also resolves '.' and '..' segments.
	/// </summary>
	public static string ResolveRelativePath(ArchiveSettings settings, string path, char separator, bool allowWildcards)
	{
		if (path.Length == 0)
			return path;

		StringBuilder sb = settings.AcquireBuilder();
		SegmentState state = SegmentState.Start;
		// Holds the builder length just after each written separator, which is where the following
		// segment starts; ".." truncates back to these marks.
		List<int> segmentEnds = new List<int>();
		for (int i = 0; i < path.Length; i++)
		{
			char c = path[i];
			bool isSeparator = Array.IndexOf(settings.SeparatorChars, c) >= 0;
			// Start means at a segment boundary, and Normal means inside a kept segment. Dot and
			// DoubleDot mean the segment so far is "." or "..", which is held back until the next
			// character decides what it is.
			switch (state)
			{
				case SegmentState.Normal:
					if (isSeparator)
					{
						if (sb.Length > 0)
						{
							sb.Append(separator);
							segmentEnds.Add(sb.Length);
						}
						state = SegmentState.Start;
					}
					else
					{
						sb.Append(ReplaceInvalidChar(settings, c, allowWildcards));
					}
					break;

				case SegmentState.Start:
					if (isSeparator)
						break;

					if (c == '.')
					{
						state = SegmentState.Dot;
						break;
					}

					sb.Append(ReplaceInvalidChar(settings, c, allowWildcards));
					state = SegmentState.Normal;
					break;

				case SegmentState.Dot:
					if (isSeparator)
					{
						state = SegmentState.Start;
						break;
					}

					if (c == '.')
					{
						state = SegmentState.DoubleDot;
						break;
					}

					// A dot followed by a name character is an ordinary name such as ".x", so the
					// withheld dot is written back.
					sb.Append('.');
					sb.Append(ReplaceInvalidChar(settings, c, allowWildcards));
					state = SegmentState.Normal;
					break;

				case SegmentState.DoubleDot:
					if (isSeparator)
					{
						// Pops the last segment: "a/b/../c" has marks 2 and 4, truncates to 2
						// giving "a/", and ends as "a/c". With one mark everything is cleared, and
						// with none the ".." is dropped.
						if (segmentEnds.Count == 1)
						{
							sb.Length = 0;
							segmentEnds.Clear();
						}
						else if (segmentEnds.Count > 1)
						{
							sb.Length = segmentEnds[segmentEnds.Count - 2];
							segmentEnds.RemoveAt(segmentEnds.Count - 1);
						}
						state = SegmentState.Start;
						break;
					}

					sb.Append("..");
					sb.Append(ReplaceInvalidChar(settings, c, allowWildcards));
					state = SegmentState.Normal;
					break;
			}
		}

		if (sb.Length == 0)
		{
			settings.ReleaseBuilder(sb);
			return string.Empty;
		}

		// Ending at a boundary or on a lone "." leaves a trailing separator, which is trimmed
		// here: "a/." gives "a".
		if (state == SegmentState.Start || state == SegmentState.Dot)
		{
			sb.Length -= 1;
		}
		else if (state == SegmentState.DoubleDot)
		{
			// A trailing ".." with one mark empties the result; with more marks it cuts before the
			// previous separator, so "a/b/.." with marks 2 and 4 yields "a".
			if (segmentEnds.Count == 1)
			{
				settings.ReleaseBuilder(sb);
				return string.Empty;
			}

			if (segmentEnds.Count > 1)
				sb.Length = segmentEnds[segmentEnds.Count - 2] - 1;
		}

		string result = sb.ToString();
		settings.ReleaseBuilder(sb);
		return result;
	}

	/// <summary>
	/// Gets the file name part of the path.
	/// </summary>
	public static string GetFileName(string path)
	{
		int separatorIndex = path.LastIndexOf('/');
		if (separatorIndex < 0)
			return path;

		return path.Substring(separatorIndex + 1);
	}

	/// <summary>
	/// Gets path of the parent directory (returns an empty string when there is no directory part).
	/// </summary>
	public static string GetDirectoryName(string path)
	{
		// Only '/' counts, so "a/b/c" gives "a/b", and a name without '/' gives an empty string.
		int separatorIndex = path.LastIndexOf('/');
		if (separatorIndex < 0)
			return string.Empty;

		return path.Substring(0, separatorIndex);
	}

	/// <summary>
	/// Replaces the file name part of the path.
	/// </summary>
	public static string ReplaceFileName(string path, string fileName)
	{
		int separatorIndex = path.LastIndexOf('/');
		if (separatorIndex < 0)
			return fileName;

		// Keeps everything through the last '/', so "a/b" with "c" gives "a/c".
		return path.Substring(0, separatorIndex + 1) + fileName;
	}

	private enum SegmentState
	{
		Normal = 0,
		Start = 1,
		Dot = 2,
		DoubleDot = 3,
	}
}
