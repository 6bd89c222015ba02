/*
 * Keeps a thread-safe registry of link nodes keyed by path, and separately of registered nodes
 * grouped under their parent path. ResolveAliasPath rewrites a path lying under a registered link
 * into the same relative path under the link's resolved target. AddNode fills both maps and
 * RemoveNode drops the path from both, while ReplaceNode moves only the link entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

internal class NodeRegistry2
{
	public NodeRegistry2()
	{
		this.links = new ConcurrentDictionary<NodePath, DirectoryNode>();
		this.children = new ConcurrentDictionary<NodePath, ConcurrentBag<VfsNode>>();
	}
	public Tuple<bool, NodePath> ResolveAliasPath(NodePath path)
	{
		// Ordering by PartCount picks the shortest matching alias key; a path that is itself an alias
		// key is not rewritten.
		NodePath aliasPath = this.FindAliasRoot(path);
		bool isAliased = aliasPath != null && !aliasPath.Equals(path);
		NodePath ret = path;
		if (isAliased)
		{
			VfsNode target = this.links[aliasPath].ResolvedTarget;
			ret = NodePath.CombineWith(target.Path, path.Parts.Skip(aliasPath.PartCount()).ToArray<string>());
		}
		return Tuple.Create<bool, NodePath>(isAliased, ret);
	}
	private NodePath FindAliasRoot(NodePath path)
	{
		return this.links.Keys.Where(new Func<NodePath, bool>(path.IsUnder)).OrderBy(key => key.PartCount()).FirstOrDefault<NodePath>();
	}
	public void ReplaceNode(VfsNode oldNode, NodePath oldPath, VfsNode newNode)
	{
		// Only links are re-keyed; a non-link replacement leaves the registry unchanged.
		if (!oldNode.IsLink)
		{
			return;
		}
		DirectoryNode removed;
		this.links.TryRemove(oldPath, out removed);
		this.links.TryAdd(newNode.Path, newNode as DirectoryNode);
	}
	public void AddNode(VfsNode node)
	{
		this.links.TryAdd(node.Path, node as DirectoryNode);
		this.AddToParent(node);
	}
	private void AddToParent(VfsNode node)
	{
		NodePath parentPath = node.Path.Parent;
		ConcurrentBag<VfsNode> siblings;
		// AddOrUpdate stores a new bag built from the union of the existing bag and siblings, so
		// duplicates are dropped by the nodes' own equality.
		this.children.TryGetValue(parentPath, out siblings);
		siblings = siblings ?? new ConcurrentBag<VfsNode>();
		siblings.Add(node);
		this.children.AddOrUpdate(parentPath, siblings, (key, existing) => new ConcurrentBag<VfsNode>(existing.Union(siblings)));
	}
	public VfsNode GetNode(NodePath path)
	{
		DirectoryNode link;
		this.links.TryGetValue(path, out link);
		return link;
	}
	public void RemoveNode(VfsNode node)
	{
		DirectoryNode link;
		this.links.TryRemove(node.Path, out link);
		// The node also leaves its parent's bag, so GetChildren no longer lists it.
		this.children.AddOrUpdate(node.Path.Parent, new ConcurrentBag<VfsNode>(), (key, existing) => new ConcurrentBag<VfsNode>(existing.Where(child => !child.Path.Equals(node.Path))));
	}
	public bool ContainsPath(NodePath path)
	{
		return this.links.ContainsKey(path);
	}
	public IEnumerable<VfsNode> GetChildren(VfsNode node)
	{
		ConcurrentBag<VfsNode> bag;
		this.children.TryGetValue(node.Path, out bag);
		// An unknown parent path yields an empty sequence rather than null.
		return (IEnumerable<VfsNode>)bag ?? Enumerable.Empty<VfsNode>();
	}
	private readonly ConcurrentDictionary<NodePath, DirectoryNode> links;
	private readonly ConcurrentDictionary<NodePath, ConcurrentBag<VfsNode>> children;
}
