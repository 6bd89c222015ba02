/*
 * Wraps a directory-like link node under an alias path. NodeBase supplies the aliased path, the
 * provider and the forwarded node members, while each link-resolution member here delegates
 * straight to the wrapped link.
 */
using System.Collections;
using System.Collections.Generic;

internal class ForwardingNode : NodeBase, DirectoryNode, VfsNode, IEnumerable<VfsNode>, IEnumerable
{
	public ForwardingNode(DirectoryNode link, NodePath aliasPath, VfsNode parent, IVfsProvider fileSystem = null) : base(link, aliasPath, parent, fileSystem)
	{
		this.link = link;
	}
	public VfsNode ResolvedTarget
	{
		get
		{
			return this.link.ResolvedTarget;
		}
	}
	public VfsNode GetResolvedTarget()
	{
		return this.link.GetResolvedTarget();
	}
	public NodeResult ResolveTargetNode()
	{
		return this.link.ResolveTargetNode();
	}
	public NodeResult FollowRedirects()
	{
		return this.link.FollowRedirects();
	}
	/// <summary>
	/// This is the same object passed to the base constructor as the wrapped node.
	/// </summary>
	private readonly DirectoryNode link;
}
