/*
 * A directory link whose child listings and wrapper come from its target. AddChild inserts the new
 * node's mount source into the target, then returns the node re-read by path through the provider,
 * which must implement INodeQuery.
 */
using System.Collections;
using System.Collections.Generic;

internal class LinkedFolderNode : NodeBase, Attachment, VfsNode, IEnumerable<VfsNode>, IEnumerable
{
	private readonly Attachment target;

	public LinkedFolderNode(Attachment target, NodePath path, VfsNode parent, IVfsProvider provider = null)
		: base(target, path, parent, provider) => this.target = target;

	public IEnumerable<Attachment> GetFolderChildren() => Provider.GetChildren<Attachment>(target, NodeKind.Directory);

	public IEnumerable<DirectoryHandle> GetFileChildren() => Provider.GetChildren<DirectoryHandle>(target, NodeKind.File);

	public VfsNode AddChild(VfsNode newNode)
	{
		target.AddChild(VfsNodeExtensions.GetMountSource(newNode));
		return ((INodeQuery)Provider).ExtractNode(newNode.Path);
	}

	public IVfsProvider CreateWrapper() => target.CreateWrapper();
}
