using System;
using System.IO;

/// <summary>
/// The file time calls of the System.IO-like facade, by path, against the process-wide shell
/// namespace. Times are kept in universal time; the local-time getters convert on the way out.
/// </summary>
internal static class FileTimeHelper
{
	public static readonly DateTime FileTimeEpoch = DateTime.FromFileTimeUtc(0);
	private static readonly IVfsProvider s_osspecific = ShellNamespace.Default;

	public static void ValidatePath(string path)
	{
		if (path == null) throw new ArgumentNullException("path");
		// Whitespace-only paths are rejected as well as empty ones.
		if (path.Trim() == string.Empty) throw new ArgumentException("path");
	}

	public static DateTime GetCreationTime(string path)
	{
		return GetFileTime(path, i => i.Timestamps.CreateTime).ToLocalTime();
	}

	public static DateTime GetCreationTimeUtc(string path)
	{
		return GetFileTime(path, i => i.Timestamps.CreateTime);
	}

	public static DateTime GetLastAccessTime(string path)
	{
		return GetFileTime(path, i => i.Timestamps.LastAccessTime).ToLocalTime();
	}

	public static DateTime GetLastAccessTimeUtc(string path)
	{
		return GetFileTime(path, i => i.Timestamps.LastAccessTime);
	}

	public static DateTime GetLastWriteTime(string path)
	{
		return GetFileTime(path, i => i.Timestamps.LastWriteTime).ToLocalTime();
	}

	public static DateTime GetLastWriteTimeUtc(string path)
	{
		return GetFileTime(path, i => i.Timestamps.LastWriteTime);
	}

	public static void SetCreationTime(string path, DateTime creationTime)
	{
		// The value is stored in universal time; a DateTime of Unspecified kind is treated as
		// local by ToUniversalTime.
		SetFileTime(path, i => i.SetTimestamps(i.Timestamps.WithCreateTime(creationTime.ToUniversalTime())));
	}

	/// <summary>
	/// Delegates to the local-time setter; a Utc-kind value passes through ToUniversalTime
	/// unchanged, so both setters store the same instant.
	/// </summary>
	public static void SetCreationTimeUtc(string path, DateTime creationTimeUtc) => SetCreationTime(path, creationTimeUtc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(creationTimeUtc, DateTimeKind.Utc) : creationTimeUtc);

	public static void SetLastAccessTime(string path, DateTime lastAccessTime)
	{
		SetFileTime(path, i => i.SetTimestamps(i.Timestamps.WithLastAccessTime(lastAccessTime.ToUniversalTime())));
	}

	public static void SetLastAccessTimeUtc(string path, DateTime lastAccessTimeUtc) => SetLastAccessTime(path, lastAccessTimeUtc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(lastAccessTimeUtc, DateTimeKind.Utc) : lastAccessTimeUtc);

	public static void SetLastWriteTime(string path, DateTime lastWriteTime)
	{
		SetFileTime(path, i => i.SetTimestamps(i.Timestamps.WithLastWriteTime(lastWriteTime.ToUniversalTime())));
	}

	public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc) => SetLastWriteTime(path, lastWriteTimeUtc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(lastWriteTimeUtc, DateTimeKind.Utc) : lastWriteTimeUtc);

	private static DateTime GetFileTime(string path, Func<VfsNode, DateTime> fx)
	{
		ValidatePath(path);
		// A missing path is not an error on read: the caller gets the file-time epoch in UTC (the
		// 1601 origin of Windows file times), and the local-time getters convert that value too.
		if (!((INodeQuery)s_osspecific).CanAdoptPath(path)) return FileTimeEpoch;
		VfsNode node = ((INodeQuery)s_osspecific).ExtractNode(path);
		if (node == null) return FileTimeEpoch;
		return fx(node);
	}

	private static void SetFileTime(string path, Action<VfsNode> fx)
	{
		ValidatePath(path);
		// Unlike the getters, setting a time on a missing path throws FileNotFoundException.
		if (!((INodeQuery)s_osspecific).CanAdoptPath(path)) throw new FileNotFoundException();
		VfsNode node = ((INodeQuery)s_osspecific).ExtractNode(path);
		fx(node);
	}
}
