/*
 * Each extension returns null when its receiver is null and otherwise forwards to the node's own
 * accessor, so a caller can fetch the handle of an optional node without checking for null first.
 */
#pragma warning disable CS1591

/// <summary>
/// Provides null-safe extension methods for virtual file system nodes.
/// </summary>
internal static class NullSafeExtensions
{
	public static IGroupNode GetFileHandle(this DirectoryNode directoryNode)
	{
		if (directoryNode == null) return null;
		return directoryNode.GetDirectory();
	}

	public static FileHandle GetStreamHandle(this FileNode fileNode)
	{
		if (fileNode == null) return null;
		return fileNode.GetFile();
	}

	public static INode GetEntryHandle(this VfsNode node)
	{
		if (node == null) return null;
		return node.GetBackend();
	}
}
#pragma warning restore CS1591
