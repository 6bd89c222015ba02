/// <summary>
/// Wraps a node of file kind and exposes it as a DirectoryHandle through GetItem, following a link
/// first.
/// </summary>
internal class DirectoryNodeHandler : VfsNode2
{
	internal DirectoryNodeHandler(VfsNode node, NodeScope scope, string path = null) : base(node, scope, path)
	{
	}

	internal DirectoryNodeHandler(string name, FileNode parent, FileTimes timestamps = null, NodeAttributes attributes = null)
		: base(name, NodeKind.File, parent, timestamps, attributes)
	{
	}

	internal DirectoryHandle GetItem()
	{
		var node = GetVfsNode();
		// A link yields its resolved target; a target or node of another type yields null.
		return node.IsLink ? ((DirectoryNode)node).GetResolvedTarget() as DirectoryHandle : node as DirectoryHandle;
	}
}
