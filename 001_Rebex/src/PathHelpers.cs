using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// String helpers for the paths of the virtual file system. A full path starts with a drive
/// (a provider's name) and ":/", as in "data:/dir/file.txt"; '/' and '\' both separate segments.
/// </summary>
internal static class PathHelpers
{
	public static readonly char[] PathSeparators = { '/', '\\' };

	public const char DriveSeparator = ':';

	private static bool IsSeparator(char c) => c == '/' || c == '\\';

	public static bool HasTrailingSlash(string path) => path.Length > 0 && IsSeparator(path[path.Length - 1]);

	public static string EnsureTrailingSlash(string path) => HasTrailingSlash(path) ? path : path + "/";

	public static string TrimTrailingSlash(string path) => path.TrimEnd(PathSeparators);

	public static string EnsureLeadingSlash(string path) => path.Length > 0 && IsSeparator(path[0]) ? path : "/" + path;

	public static string TrimLeadingSlash(string path) => path.TrimStart(PathSeparators);

	/// <summary>
	/// Position of the drive separator of a drive-rooted path, or -1.
	/// </summary>
	private static int DriveEnd(string path)
	{
		int colon = path.IndexOf(DriveSeparator);
		if (colon <= 0) return -1;
		if (path.IndexOfAny(PathSeparators, 0, colon) >= 0) return -1;
		if (colon + 1 < path.Length && !IsSeparator(path[colon + 1])) return -1;
		return colon;
	}

	/// <summary>
	/// True for "drive:/..." (the separator after the colon is required).
	/// </summary>
	public static bool IsDriveRootedPath(string path)
	{
		int colon = DriveEnd(path);
		return colon > 0 && colon + 1 < path.Length;
	}

	/// <summary>
	/// True for a path that names no drive, such as "a/b" or "/a/b".
	/// </summary>
	public static bool IsRelativePath(string path) => path.IndexOf(DriveSeparator) < 0;

	/// <summary>
	/// True for the drive itself: "drive:/".
	/// </summary>
	public static bool IsDriveRoot(string path)
	{
		int colon = DriveEnd(path);
		return colon > 0 && TrimLeadingSlash(path.Substring(colon + 1)).Length == 0;
	}

	public static string GetDriveName(string path)
	{
		int colon = DriveEnd(path);
		return colon > 0 ? path.Substring(0, colon) : string.Empty;
	}

	/// <summary>
	/// The path without its drive and without leading separators: "d:/a/b" gives "a/b".
	/// </summary>
	public static string StripDriveRoot(string path)
	{
		int colon = DriveEnd(path);
		return TrimLeadingSlash(colon > 0 ? path.Substring(colon + 1) : path);
	}

	/// <summary>
	/// The segments before the last one; the drive, if any, is the first of them: "d:/a/b/" gives
	/// "d:", "a".
	/// </summary>
	public static IEnumerable<string> SplitSegments(string path)
	{
		string[] segments = TrimTrailingSlash(path).Split(PathSeparators, StringSplitOptions.RemoveEmptyEntries);
		return segments.Take(segments.Length - 1);
	}

	public static string GetLastSegment(string path)
	{
		string trimmed = TrimTrailingSlash(path);
		int last = trimmed.LastIndexOfAny(PathSeparators);
		return last < 0 ? trimmed : trimmed.Substring(last + 1);
	}

	/// <summary>
	/// The path without its last segment; the parent of "d:/a" is the drive root "d:/".
	/// </summary>
	public static string GetParentPath(string path)
	{
		string trimmed = TrimTrailingSlash(path);
		int last = trimmed.LastIndexOfAny(PathSeparators);
		if (last < 0) return string.Empty;
		string parent = trimmed.Substring(0, last + 1);
		return IsDriveRoot(parent) ? parent : TrimTrailingSlash(parent);
	}

	public static string GetExtension(string path) => Path.GetExtension(GetLastSegment(path));

	public static string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(GetLastSegment(path));

	/// <summary>
	/// Joins the parts with '/' and collapses repeated separators: "d:/a/", "b" gives "d:/a/b"
	/// and "d:", "a" gives "d:/a".
	/// </summary>
	public static string CombinePaths(string[] parts)
	{
		if (parts == null) throw new ArgumentNullException(nameof(parts));
		var segments = new List<string>();
		bool rooted = parts.Length > 0 && parts[0].Length > 0 && IsSeparator(parts[0][0]);
		foreach (string part in parts)
		{
			if (part == null) throw new ArgumentNullException(nameof(parts));
			segments.AddRange(part.Split(PathSeparators, StringSplitOptions.RemoveEmptyEntries));
		}
		string result = string.Join("/", segments);
		if (rooted) result = "/" + result;
		else if (segments.Count == 1 && DriveEnd(segments[0] + "/") > 0) result += "/";
		return result;
	}

	/// <summary>
	/// Makes a drive-rooted path of a drive name and the segments under it: "d", "a/b" gives
	/// "d:/a/b".
	/// </summary>
	public static string JoinPathSegments(string[] parts)
	{
		if (parts == null || parts.Length == 0) throw new ArgumentException(nameof(parts));
		return parts[0] + DriveSeparator + "/" + TrimLeadingSlash(CombinePaths(parts.Skip(1).ToArray()));
	}

	/// <summary>
	/// Separator between a drive name and its root, ":/".
	/// </summary>
	public static readonly string DriveRootSeparator = StringFormatter.Format("{0}{1}", new object[] { DriveSeparator, '/' });

	private const string Wildcard = "*";

	// A simple name holds none of these; the drive separator counts here as well.
	private static readonly char[] NameSeparators = { '/', ':', '\\' };

	private static readonly string escQmark = Regex.Escape("?");
	private static readonly string escWildCard = Regex.Escape("*");

	/// <summary>
	/// Filters items whose name matches the file system mask ("*" and "?"). "*" and the empty mask
	/// return the source itself.
	/// </summary>
	public static IEnumerable<T> WhereNameMatches<T>(IEnumerable<T> source, Func<T, string> nameSelector, string mask)
	{
		if (null == source) throw new ArgumentNullException(nameof(source));
		if (null == nameSelector) throw new ArgumentNullException(nameof(nameSelector));
		if (null == mask) throw new ArgumentNullException(nameof(mask));
		if (mask == Wildcard || mask.Equals(string.Empty)) return source;
		// The checks above run eagerly; only the filtering is deferred.
		return IterateItemsByMask(source, nameSelector, mask);
	}

	public static IEnumerable<string> WhereNodeNamesMatch(IEnumerable<string> nodeNames, string mask)
	{
		if (null == nodeNames) throw new ArgumentNullException(nameof(nodeNames));
		if (null == mask) throw new ArgumentNullException(nameof(mask));
		if (mask == Wildcard || mask.Equals(string.Empty)) return nodeNames;
		return IterateItemsByMask(nodeNames, name => name, mask);
	}

	private static IEnumerable<T> IterateItemsByMask<T>(IEnumerable<T> source, Func<T, string> nameSelector, string mask)
	{
		var visitor = CreateRegexForMask(mask);
		foreach (var item in source)
		{
			if (visitor.IsMatch(nameSelector(item))) yield return item;
		}
	}

	// "a?.txt" becomes "^a.\.txt$"; the match is case-sensitive.
	private static Regex CreateRegexForMask(string mask)
		=> new Regex("^" + Regex.Escape(mask).Replace(escQmark, ".").Replace(escWildCard, ".*") + "$");

	/// <summary>
	/// True if the name equals the accessor with ':' or has no separators.
	/// </summary>
	public static bool IsSimpleName(string name, string accessor = null)
	{
		if (string.IsNullOrEmpty(name)) return false;
		if (null != accessor && name.Equals(accessor + ":", StringComparison.OrdinalIgnoreCase)) return true;
		return name.IndexOfAny(NameSeparators) == -1;
	}

	/// <summary>
	/// Makes the path absolute against the root if it is relative; a path with ':' is already
	/// absolute, and "" or "/" is the root itself.
	/// </summary>
	public static NodePath ResolveAgainst(string path, NodePath rootPath)
	{
		if (null == path) throw new ArgumentNullException(nameof(path));
		if (rootPath == null) throw new ArgumentNullException(nameof(rootPath));
		if (path == string.Empty || path == "/") return (NodePath)rootPath.FullPath;
		return (NodePath)(path.IndexOf(DriveSeparator) > -1 ? path : rootPath.Combine(path.TrimStart('/')).FullPath);
	}

	/// <summary>
	/// Removes trailing ':' characters from the name, so "c::" gives "c".
	/// </summary>
	public static string TrimDriveSeparator(string name)
	{
		if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
		return name.TrimEnd(DriveSeparator);
	}

	public static string NormalizeSeparators(string originalPath)
	{
		if (null == originalPath) throw new ArgumentNullException(nameof(originalPath));
		return originalPath.Replace('\\', '/');
	}

	/// <summary>
	/// A link's target path as stream content: UTF-8 without a byte-order mark, so ReadStreamText
	/// gets back exactly the original string.
	/// </summary>
	public static Stream OpenStream(NodePath path)
	{
		if (null == path) throw new ArgumentNullException(nameof(path));
		return new MemoryStream(Encoding.UTF8.GetBytes(path.FullPath));
	}

	/// <summary>
	/// Reads the whole stream from offset 0, whatever its position; the stream must be seekable.
	/// </summary>
	public static string ReadStreamText(Stream pathStream)
	{
		if (null == pathStream) throw new ArgumentNullException(nameof(pathStream));
		if (pathStream.Position != 0) pathStream.Position = 0;
		var buffer = new byte[pathStream.Length];
		pathStream.Read(buffer, 0, (int)pathStream.Length);
		return Encoding.UTF8.GetString(buffer);
	}
}
