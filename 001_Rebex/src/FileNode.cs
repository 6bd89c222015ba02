/*
 * Wraps a node of directory kind and lists, adds and views children through the Attachment that
 * ResolveTarget returns: the active node for a link, else the node itself. ChildNodes yields
 * folder children first, then child nodes of directory kind that report IsDirectory, each mapped
 * through VfsNodeExtensions.GetCachedFor. ChildItems maps file children the same way. ResolveNode
 * adds a node under the target and returns the mapped result of AddChild.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class FileNode : VfsNode2
{
	internal FileNode(VfsNode node, NodeScope scope, string path = null) : base(node, scope, path)
	{
	}

	/// <summary>
	/// A new directory under the parent; with no parent, the root of a new tree.
	/// </summary>
	internal FileNode(string name, FileNode parent, FileTimes timestamps = null, NodeAttributes attributes = null)
		: base(name, NodeKind.Directory, parent, timestamps, attributes, parent == null)
	{
	}

	internal Attachment ResolveTarget()
	{
		var node = GetVfsNode();
		return node.IsLink ? ActiveNode as Attachment : node as Attachment;
	}

	public IEnumerable<FileNode> ChildNodes()
	{
		var target = ResolveTarget();
		var attachments = target.GetFolderChildren().Select(attachment => VfsNodeExtensions.GetCachedFor<FileNode>(attachment));
		var directories = ((VfsNode)target).EnumerateChildren(NodeKind.Directory)
			.Select(node => VfsNodeExtensions.GetCachedFor<VfsNode2>(node))
			.Where(node => node.IsDirectory)
			.Cast<FileNode>();
		return attachments.Concat(directories);
	}

	public IEnumerable<DirectoryNodeHandler> ChildItems()
	{
		return ResolveTarget().GetFileChildren().Select(handle => VfsNodeExtensions.GetCachedFor<DirectoryNodeHandler>(handle));
	}

	internal VfsNode2 ResolveNode(VfsNode2 node)
	{
		if (node == null) throw new ArgumentNullException(nameof(node));
		var target = ResolveTarget();
		var vfsNode = node.GetVfsNode();
		return VfsNodeExtensions.GetCachedFor<VfsNode2>(target.AddChild(vfsNode));
	}

	public FileSystemBase2 CreateLazyView()
	{
		var container = ResolveTarget().CreateWrapper() as INodeContainer;
		// The container is taken now, but NodeScope.Create runs only when the Lazy value is first
		// read.
		return new LazyProviderWrapper(new Lazy<NodeScope>(() => NodeScope.Create(container)));
	}
}
