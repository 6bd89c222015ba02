/*
 * Static path-based directory operations over one node document, taken from ThisPcNode.Instance in
 * the static constructor. Most public methods validate the path with FileTimes2.ValidatePath,
 * check document.HasPath, then select a node, turning missing nodes into
 * DirectoryNotFoundException and wrong node kinds into IOException. Each enumeration overload
 * passes a selector that picks nodes from a group node, and EnumeratePaths applies it, filters by
 * pattern and yields full paths. The Get* array methods simply materialize those enumerations;
 * time accessors forward to FileTimes2, and access-control and encryption calls throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rebex.IO.FileSystem;

internal static class VirtualFile
{
	private static readonly IDocument document;

	static VirtualFile()
	{
		document = ThisPcNode.Instance;
	}

	public static RamDirectory OpenDirectory(string path)
	{
		FileTimes2.ValidatePath(path);
		// An existing path must resolve to a group node, otherwise IOException; a missing path has
		// its whole chain built by CreateDirectoryTree.
		if (document.HasPath(path))
		{
			if (!(document.SelectNode(path) is IGroupNode node))
			{
				throw new IOException();
			}
			return new RamDirectory(node);
		}
		return new RamDirectory(CreateDirectoryTree(path));
	}

	public static RamDirectory OpenDirectory(string path, DirectoryAccessControl accessControl)
	{
		// The access-control argument is ignored.
		return OpenDirectory(path);
	}

	public static void DeleteTree(string path)
	{
		// Passes false, so a node with children may still be deleted.
		DeleteNode(path, false);
	}

	public static void DeleteDirectory(string path, bool recursive)
	{ 
		// Non-recursive deletion requires the node to have no children.
		DeleteNode(path, !recursive);
	}

	public static IEnumerable<string> EnumerateDirectories(string path)
	{ 
		return EnumerateDirectories(path, "*");
	}

	public static IEnumerable<string> EnumerateDirectories(string path, string searchPattern)
	{
		return EnumeratePaths(path, searchPattern, (IGroupNode group) => group.GetNodes().Cast<INode>());
	}

	public static IEnumerable<string> EnumerateDirectories(string path, string searchPattern, SearchOption searchOption)
	{
		if (searchOption == SearchOption.TopDirectoryOnly)
		{
			return EnumerateDirectories(path, searchPattern);
		}
		// The selector is declared first so the lambda can call itself. Each level yields its
		// direct group nodes, then the descendants of each one: with A holding B and C, and B
		// holding D, the result is B, C, D.
		Func<IGroupNode, IEnumerable<INode>> selector = null;
		selector = (IGroupNode group) => group.GetNodes().Cast<INode>().Concat(group.GetNodes().SelectMany(selector));
		return EnumeratePaths(path, searchPattern, selector);
	}

	public static IEnumerable<string> EnumerateFiles(string path)
	{ 
		return EnumerateFiles(path, "*");
	}

	public static IEnumerable<string> EnumerateFiles(string path, string searchPattern)
	{
		return EnumeratePaths(path, searchPattern, (IGroupNode group) => group.GetLinks().Cast<INode>());
	}

	public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
	{
		if (searchOption == SearchOption.TopDirectoryOnly)
		{
			return EnumerateFiles(path, searchPattern);
		}
		Func<IGroupNode, IEnumerable<INode>> selector = null;
		// Links of this group come first, then links found by recursing into each nested group
		// node.
		selector = (IGroupNode group) => group.GetLinks().Cast<INode>().Concat(group.GetNodes().SelectMany(selector));
		return EnumeratePaths(path, searchPattern, selector);
	}

	public static IEnumerable<string> EnumerateEntries(string path)
	{ 
		return EnumerateEntries(path, "*");
	}

	public static IEnumerable<string> EnumerateEntries(string path, string searchPattern)
	{
		// All children are listed except those flagged as mount points.
		return EnumeratePaths(path, searchPattern, (IGroupNode group) => group.GetChildren()
			.Where((INode node) => !node.IsMountPoint));
	}

	public static IEnumerable<string> EnumerateEntries(string path, string searchPattern, SearchOption searchOption)
	{
		if (searchOption == SearchOption.TopDirectoryOnly)
		{
			return EnumerateEntries(path, searchPattern);
		}
		Func<IGroupNode, IEnumerable<INode>> selector = null;
		// Non-mount-point children of this level first, then recursion descends only through the
		// group nodes returned by GetNodes.
		selector = (IGroupNode group) => group.GetChildren()
			.Where((INode node) => !node.IsMountPoint)
			.Concat(group.GetNodes().SelectMany(selector));
		return EnumeratePaths(path, searchPattern, selector);
	}

	public static bool FileExists(string path)
	{
		INode node;
		// No ValidatePath call is made first; any exception thrown by SelectNode makes the result
		// false.
		try
		{
			node = document.SelectNode(path);
		}
		catch (Exception)
		{
			return false;
		}
		return node.IsDirectory;
	}

	public static DateTime GetCreationTime(string path)
	{
		return FileTimes2.GetCreationTime(path);
	}

	public static DateTime GetCreationTimeUtc(string path)
	{
		return FileTimes2.GetCreationTimeUtc(path);
	}

	public static DateTime GetLastAccessTime(string path)
	{
		return FileTimes2.GetLastWriteTime(path);
	}

	public static DateTime GetLastAccessTimeUtc(string path)
	{
		return FileTimes2.GetLastWriteTimeUtc(path);
	}

	public static DateTime GetLastWriteTime(string path)
	{
		return FileTimes2.GetLastAccessTime(path);
	}

	public static DateTime GetLastWriteTimeUtc(string path)
	{
		return FileTimes2.GetLastAccessTimeUtc(path);
	}

	public static void SetCreationTime(string path, DateTime time)
	{ 
		FileTimes2.SetCreationTime(path, time);
	}

	public static void SetCreationTimeUtc(string path, DateTime time)
	{
		FileTimes2.SetCreationTimeUtc(path, time);
	}

	public static void SetLastAccessTime(string path, DateTime time)
	{
		FileTimes2.SetLastWriteTime(path, time);
	}

	public static void SetLastAccessTimeUtc(string path, DateTime time)
	{
		FileTimes2.SetLastWriteTimeUtc(path, time);
	}

	public static void SetLastWriteTime(string path, DateTime time)
	{
		FileTimes2.SetLastAccessTime(path, time);
	}

	public static void SetLastWriteTimeUtc(string path, DateTime time)
	{
		FileTimes2.SetLastAccessTimeUtc(path, time);
	}

	public static DirectoryAccessControl GetAccessControl(string path)
	{
		throw new PlatformNotSupportedException();
	}

	public static DirectoryAccessControl GetAccessControl(string path, ConnectionFlags sections)
	{
		throw new PlatformNotSupportedException();
	}

	public static string GetTempFileName()
	{
		throw new NotSupportedException();
	}

	public static string[] GetDirectories(string path)
	{
		return EnumerateDirectories(path).ToArray();
	}

	public static string[] GetDirectories(string path, string searchPattern)
	{ 
		return EnumerateDirectories(path, searchPattern).ToArray();
	}

	public static string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
	{ 
		return EnumerateDirectories(path, searchPattern, searchOption).ToArray();
	}

	public static string GetDirectoryName(string path)
	{
		FileTimes2.ValidatePath(path);
		return PathUtil.GetScheme(path) + PathUtil.SchemeSeparator;
	}

	public static string[] GetFiles(string path)
	{
		return EnumerateFiles(path).ToArray();
	}

	public static string[] GetFiles(string path, string searchPattern)
	{ 
		return EnumerateFiles(path, searchPattern).ToArray();
	}

	public static string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
	{ 
		return EnumerateFiles(path, searchPattern, searchOption).ToArray();
	}

	public static string[] GetFileSystemEntries(string path)
	{
		return EnumerateEntries(path).ToArray();
	}

	public static string[] GetFileSystemEntries(string path, string searchPattern)
	{ 
		return EnumerateEntries(path, searchPattern).ToArray();
	}

	public static string[] GetFileSystemEntries(string path, string searchPattern, SearchOption searchOption)
	{ 
		return EnumerateEntries(path, searchPattern, searchOption).ToArray();
	}

	public static string[] GetLogicalDrives()
	{
		// Each registered protocol becomes a root string of the protocol followed by
		// PathUtil.SchemeSeparator.
		return VfsProviderRegistry.GetRegisteredProtocols().Select((string protocol) => protocol + PathUtil.SchemeSeparator).ToArray();
	}

	/// <summary>
	/// Returns null when the node has no parent. The cast throws when the parent is not a
	/// group node.
	/// </summary>
	public static RamDirectory GetDirectoryNode(string path)
	{
		FileTimes2.ValidatePath(path);
		try
		{
			INode node = document.SelectNode(path);
			return (node.Parent == null) ? null : new RamDirectory((IGroupNode)node.Parent);
		}
		catch (MissingNodeException)
		{
			// Only a missing node is translated; other failures from selection or the cast pass
			// through unchanged.
			throw new DirectoryNotFoundException(path);
		}
	}

	public static void MoveDirectory(string sourcePath, string destinationPath)
	{
		FileTimes2.ValidatePath(sourcePath);
		FileTimes2.ValidatePath(destinationPath);
		// A source and destination that differ only in case are rejected before any lookup.
		if (sourcePath.Equals(destinationPath, StringComparison.OrdinalIgnoreCase))
		{
			throw new IOException();
		}
		// The destination must not exist, while the source and the destination's parent must both
		// exist.
		if (document.HasPath(destinationPath))
		{
			throw new IOException();
		}
		if (!document.HasPath(sourcePath))
		{
			throw new DirectoryNotFoundException();
		}
		string parentPath = PathUtil.GetDirectoryName(destinationPath);
		if (!document.HasPath(parentPath))
		{
			throw new DirectoryNotFoundException();
		}
		try
		{
			INode source = document.SelectNode(sourcePath);
			// The node is first moved under the destination parent keeping its name, then renamed
			// only if the final segment differs ignoring case: moving "x/Docs" to "y/docs" keeps
			// the name "Docs".
			INode moved = source.MoveTo(document.SelectNode(parentPath));
			string newName = PathUtil.GetFileName(destinationPath);
			if (!source.FileName.Equals(newName, StringComparison.OrdinalIgnoreCase))
			{
				moved.Rename(newName);
			}
		}
		catch (FileSystemException)
		{
			// Filesystem errors from the move or rename surface as a plain IOException.
			throw new IOException();
		}
	}

	public static void SetAccessControl(string path, DirectoryAccessControl accessControl)
	{
		throw new PlatformNotSupportedException();
	}

	public static void Encrypt(string path)
	{
		throw new NotSupportedException();
	}

	private static IGroupNode CreateDirectoryTree(string path)
	{
		// The walk starts at the root of the provider chosen by the path's scheme.
		IGroupNode current = VfsProviderRegistry.GetProvider(PathUtil.GetScheme(path)).GetRoot();
		string name = PathUtil.GetFileName(path);
		// The first segment from EnumerateSegments is skipped, since the walk already starts at
		// the provider root.
		foreach (string item in PathUtil.EnumerateSegments(path).Skip(1))
		{
			string segment = item;
			// Existing group children are matched by name ignoring case, and a missing one is
			// created as a new element node.
			IGroupNode child = current.GetNodes().FirstOrDefault((IGroupNode node) => node.FileName.Equals(segment, StringComparison.OrdinalIgnoreCase));
			if (child == null)
			{
				child = document.CreateElementNode(segment, current, new NodeAttributeStore());
			}
			current = child;
			// Create runs only for nodes not yet present, so existing intermediate directories are
			// reused.
			if (!current.Exists())
			{
				current.Create();
			}
		}
		// The final node is always created as a new element under the last segment reached, and
		// Create is called on it.
		IGroupNode created = document.CreateElementNode(name, current, new NodeAttributeStore());
		created.Create();
		return created;
	}

	private static IEnumerable<string> EnumeratePaths(string path, string searchPattern, Func<IGroupNode, IEnumerable<INode>> selector)
	{
		// Because this is an iterator, validation and the DirectoryNotFoundException are deferred
		// until enumeration starts, not thrown at call time.
		FileTimes2.ValidatePath(path);
		if (!document.HasPath(path))
		{
			throw new DirectoryNotFoundException(path);
		}
		IGroupNode group = GetGroupNode(path);
		IEnumerable<INode> source;
		// Only the exact pattern "*" skips filtering; a null pattern fails IsMatchAll and goes
		// through name matching.
		if (IsMatchAll(searchPattern))
		{
			source = selector(group);
		}
		else
		{
			// The selector runs twice, once to gather matching names and once to pick the nodes. A
			// node is kept when its FileName appears in that name list, compared with the default
			// string equality.
			IEnumerable<string> names = PathUtil.WhereNodeNameMatches(selector(group).Select((INode node) => node.FileName), searchPattern);
			source = selector(group).Where((INode node) => names.Contains(node.FileName));
		}
		foreach (INode node in source)
		{
			// Yields full path strings, not bare names.
			yield return node.FullPath.Value;
		}
	}

	private static bool IsMatchAll(string searchPattern)
	{ 
		// "*".Equals(null) is false, so a null pattern is not treated as match-all.
		return "*".Equals(searchPattern, StringComparison.OrdinalIgnoreCase);
	}

	private static IGroupNode GetGroupNode(string path)
	{
		try
		{
			// A node that exists but is not a group node gives IOException, while a
			// MissingNodeException gives DirectoryNotFoundException.
			if (!(document.SelectNode(path) is IGroupNode result))
			{
				throw new IOException();
			}
			return result;
		}
		catch (MissingNodeException)
		{
			throw new DirectoryNotFoundException(path);
		}
	}

	private static void DeleteNode(string path, bool mustBeEmpty)
	{
		FileTimes2.ValidatePath(path);
		if (!document.HasPath(path))
		{
			throw new DirectoryNotFoundException(path);
		}
		INode node = document.SelectNode(path);
		// A non-directory node always fails; a directory fails only when mustBeEmpty is set and it
		// has children.
		if (!node.IsDirectory || (mustBeEmpty && node.GetChildren().Any()))
		{
			throw new IOException();
		}
		node.Clone();
	}
}
