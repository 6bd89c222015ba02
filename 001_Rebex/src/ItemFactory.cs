/// <summary>
/// Null-safe steps from the facade's node handlers down to the library's nodes.
/// </summary>
internal static class ItemFactory
{
	public static Attachment ToAttachment(this FileNode directoryNode)
	{
		// Returns null for a missing node, so callers can chain without checking first.
		if (directoryNode == null) return null;
		return directoryNode.ResolveTarget();
	}

	public static DirectoryHandle ToDirectoryHandle(this DirectoryNodeHandler fileNode)
	{
		if (fileNode == null) return null;
		return fileNode.GetItem();
	}

	/// <summary>
	/// Works for any node kind; null input gives null.
	/// </summary>
	public static VfsNode ToVfsNode(this VfsNode2 node)
	{
		if (node == null) return null;
		return node.GetVfsNode();
	}
}
