using System;
using System.Collections.Generic;

/// <summary>
/// Looks up nodes of a provider's tree by path.
/// </summary>
internal interface INodeQuery
{
	IEnumerable<VfsNode> GetChildren(IEnumerable<NodePath> paths);

	IEnumerable<T> GetChildren<T>(IEnumerable<NodePath> paths) where T : class, VfsNode;

	VfsNode ExtractNode(NodePath nodePath);

	T ExtractNode<T>(NodePath path) where T : class, VfsNode;

	/// <summary>
	/// Whether a node stands at the path.
	/// </summary>
	bool CanAdoptPath(NodePath nodePath);

	/// <summary>
	/// Whether the node stands in the provider's tree.
	/// </summary>
	bool CanAdoptNode(VfsNode node);

	Attachment Root();
}
