/*
 * A file handle wrapping a target handle at a given path; all behaviour comes from NodeBase.
 */
using System.Collections;
using System.Collections.Generic;

internal class LinkedFileNode : NodeBase, DirectoryHandle, VfsNode, IEnumerable<VfsNode>, IEnumerable
{
	public LinkedFileNode(DirectoryHandle target, NodePath path, VfsNode parent, IVfsProvider provider = null)
		: base(target, path, parent, provider)
	{
	}
}
