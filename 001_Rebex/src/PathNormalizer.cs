/*
 * Normalizes archive entry paths so segments are joined by one chosen separator: any character in
 * encoder.Separators splits segments, runs of separators collapse, leading and trailing separators
 * are dropped, and characters in encoder.TrimChars become '_'. Normalize picks NormalizeFull when
 * ValidateNames is set, which also resolves "." and ".." segments, and NormalizeFlat otherwise.
 * Both rent a StringBuilder from the encoder and hand it back before returning. The name helpers
 * split only on '/', which is what NormalizeSeparators writes.
 */
using System;
using System.Text;
using System.Collections.Generic;

internal static partial class PathNormalizer
{
	public static string NormalizeSeparators(ArchiveOptions encoder, string text, bool user_pos_sensitive) =>
		Normalize(encoder, text, '/', user_pos_sensitive);

	public static string Normalize(ArchiveOptions encoder, string text, char sep, bool user_pos_sensitive)
	{
		if (encoder.ValidateNames)
		{
			return NormalizeFull(encoder, text, sep, user_pos_sensitive);
		}

		return NormalizeFlat(encoder, text, sep, user_pos_sensitive);
	}

	/// <summary>
	/// A separator is written only when it follows data, so leading and repeated separators vanish
	/// and a trailing one is cut at the end; with both slashes as separators, //a\\b/ gives a/b.
	/// </summary>
	public static string NormalizeFlat(
		ArchiveOptions encoder, string text, char sep, bool user_pos_sensitive)
	{
		// skip encoding empty strings
		if (text.Length == 0)
		{
			return text;
		}

		// build result manually
		StringBuilder result = encoder.RentStringBuilder();

		// remember if the last character was data to avoid slash duplicates
		bool lastCharData = false;

		// encode each character separately
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];

			// convert slashes?
			if (Array.IndexOf(encoder.Separators, c) >= 0)
			{
				// avoid duplicities
				if (lastCharData)
				{
					// write slash
					result.Append(sep);
				}

				lastCharData = false;
				continue;
			}

			// this character is not a slash
			result.Append(GetCharacter(encoder, c, user_pos_sensitive));
			lastCharData = true;
		}

		// drop trailing slash
		if (!lastCharData && result.Length > 0)
		{
			// Reached only when the last appended character was a separator, so exactly that
			// character is removed.
			result.Length -= 1;
		}

		string output = result.ToString();
		encoder.ReturnStringBuilder(result);
		return output;
	}

	/// <summary>
	/// start_offsets records the result length just after each written separator, which is where
	/// the next segment begins, so a ".." can cut back to the previous segment. Example:
	/// "a/./b/../c" writes "a/", skips ".", builds "a/b/" with offsets [2,4], then ".." truncates
	/// to length 2 and drops an offset, and "c" gives "a/c".
	/// </summary>
	public static string NormalizeFull(ArchiveOptions encoder, string text, char sep, bool user_pos_sensitive)
	{
		int length = text.Length;

		// skip encoding empty strings
		if (length == 0)
		{
			return text;
		}

		// build result manually
		StringBuilder result = encoder.RentStringBuilder();

		PathParserState state = PathParserState.SegmentStart;

		List<int> start_offsets = new List<int>();

		// encode each character separately
		for (int i = 0; i < length; i++)
		{
			char c = text[i];
			bool isSeparator = Array.IndexOf(encoder.Separators, c) >= 0;

			// parse character
			switch (state)
			{
				case PathParserState.Data:
					if (isSeparator)
					{
						if (result.Length > 0)
						{
							result.Append(sep);
							start_offsets.Add(result.Length);
						}
						state = PathParserState.SegmentStart;
					}
					else
					{
						result.Append(GetCharacter(encoder, c, user_pos_sensitive));
					}
					break;

				case PathParserState.SegmentStart:
					if (isSeparator)
					{
						// avoid duplicities
						break;
					}
					// A leading dot is held back, since the segment may turn out to be "." or
					// "..".
					if (c == '.')
					{
						state = PathParserState.AfterDot;
						break;
					}
					result.Append(GetCharacter(encoder, c, user_pos_sensitive));
					state = PathParserState.Data;
					break;

				case PathParserState.AfterDot:
					if (isSeparator)
					{
						// skip "current directory" reference
						state = PathParserState.SegmentStart;
						break;
					}
					if (c == '.')
					{
						state = PathParserState.AfterDoubleDot;
						break;
					}
					// The held dot is written literally, not through GetCharacter, as are both
					// dots below; ".x" and "..x" stay ordinary names.
					result.Append('.');
					result.Append(GetCharacter(encoder, c, user_pos_sensitive));
					state = PathParserState.Data;
					break;

				// With one recorded offset the whole result is cleared; with none, a ".." has no
				// parent and is dropped, so the path never rises above its root.
				case PathParserState.AfterDoubleDot:
					if (isSeparator)
					{
						// consume "parent directory" reference
						if (start_offsets.Count == 1)
						{
							result.Length = 0;
							start_offsets.Clear();
						}
						else if (start_offsets.Count > 1)
						{
							// Cut back to the start of the previous segment, keeping its
							// separator, and forget the removed segment's offset.
							result.Length = start_offsets[start_offsets.Count - 2];
							start_offsets.RemoveAt(start_offsets.Count - 1);
						}
						state = PathParserState.SegmentStart;
						break;
					}
					result.Append("..");
					result.Append(GetCharacter(encoder, c, user_pos_sensitive));
					state = PathParserState.Data;
					break;
			}
		}

		// Input made only of separators, "." or leading ".." segments leaves nothing, e.g. "./.."
		// returns an empty string.
		if (result.Length == 0)
		{
			encoder.ReturnStringBuilder(result);
			return string.Empty;
		}

		// In SegmentStart or AfterDot the result ends with a separator, which is dropped; a
		// trailing ".." removes the last segment and the separator before it, so "a/b/.." gives
		// "a" and "a/.." gives an empty string.
		switch (state)
		{
			case PathParserState.SegmentStart:
			case PathParserState.AfterDot:
				result.Length -= 1;
				break;

			case PathParserState.AfterDoubleDot:
				if (start_offsets.Count == 1)
				{
					// The only part of requested path is "value/..", in this case we have to ommit everything.
					encoder.ReturnStringBuilder(result);
					return string.Empty;
				}
				if (start_offsets.Count > 1)
				{
					result.Length = start_offsets[start_offsets.Count - 2] - 1;
				}
				break;

			case PathParserState.Data:
				break;
		}

		string output = result.ToString();
		encoder.ReturnStringBuilder(result);
		return output;
	}

	/// <summary>
	/// Returns the text after the last '/', or the whole path: "a/b/c" gives "c".
	/// </summary>
	public static string GetFileName(string path)
	{
		int last_sep = path.LastIndexOf('/');

		if (last_sep < 0)
		{
			return path;
		}

		return path.Substring(last_sep + 1);
	}

	/// <summary>
	/// Returns the text before the last '/', or an empty string: "a/b/c" gives "a/b".
	/// </summary>
	public static string GetDirectoryName(string path)
	{
		int last_sep = path.LastIndexOf('/');

		if (last_sep < 0)
		{
			return string.Empty;
		}

		return path.Substring(0, last_sep);
	}

	/// <summary>
	/// Replaces the last segment of path with other: ("a/b/c", "d") gives "a/b/d", and a path
	/// without '/' yields other.
	/// </summary>
	public static string CombinePath(string path, string other)
	{
		int last_sep = path.LastIndexOf('/');

		if (last_sep < 0)
		{
			return other;
		}

		return path.Substring(0, last_sep + 1) + other;
	}

	private static char GetCharacter(ArchiveOptions encoder, char c, bool user_pos_sensitive)
	{
		// When the flag is set, the wildcard characters pass through unchanged, even if they are
		// trim characters too.
		if (user_pos_sensitive && Array.IndexOf<char>(ArgumentValidator.InvalidPathChars, c) >= 0)
		{
			return c;
		}

		// Any other character listed in encoder.TrimChars is replaced; a trim set containing ':'
		// turns "a:b" into "a_b".
		if (encoder.TrimChars.Length != 0 && Array.IndexOf<char>(encoder.TrimChars, c) >= 0)
		{
			return '_';
		}

		return c;
	}
}
