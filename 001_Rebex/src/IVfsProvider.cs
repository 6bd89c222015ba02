using System;
using System.Collections.Generic;

/// <summary>
/// A provider of a virtual file system tree. Its paths are written as the provider's name (Description),
/// a colon, then the path inside the tree: "name:/dir/file".
/// Each operation on a node comes as a pair, one taking the node and one its path; the methods that
/// change a node return the node as the provider holds it afterwards. ObservableSource is the base
/// implementation.
/// </summary>
internal interface IVfsProvider
{
	string Description { get; }

	INodeInfo Children { get; }

	object Tag { get; set; }

	VfsNode Create(VfsNode parentNode, VfsNode childNode);

	VfsNode Create(NodePath parentPath, VfsNode childNode);

	VfsNode Child(VfsNode parent, string name);

	VfsNode Child(NodePath parentPath, string name);

	VfsNode Join(VfsNode first, VfsNode second);

	VfsNode Join(VfsNode first, NodePath secondPath);

	VfsNode Join(NodePath firstPath, VfsNode second);

	VfsNode Move(VfsNode nodeToMove, VfsNode newParentNode);

	VfsNode Move(NodePath nodeToMove, NodePath newParentNodePath);

	VfsNode Move(NodePath nodeToMove, VfsNode newParentNode);

	VfsNode Move(VfsNode nodeToMove, NodePath newParentNodePath);

	VfsNode DetachNode(VfsNode node);

	VfsNode DetachByPath(NodePath path);

	FileContent Lookup(NodePath path, AccessOptions options);

	FileContent Lookup(VfsNode node, AccessOptions options);

	VfsNode SetContent(NodePath path, FileContent content);

	VfsNode SetContent(VfsNode node, FileContent content);

	VfsNode Insert(VfsNode node, NodeAttributes attributes);

	VfsNode Insert(NodePath path, NodeAttributes attributes);

	long GetLength(VfsNode node);

	long GetLengthByPath(NodePath path);

	NodeAttributes GetAttributes(VfsNode node);

	NodeAttributes GetAttributesByPath(NodePath path);

	FileTimes Resolve(VfsNode node);

	FileTimes Resolve(NodePath path);

	VfsNode Attach(VfsNode node, FileTimes times);

	VfsNode Attach(NodePath path, FileTimes times);

	IEnumerable<T> GetChildren<T>(VfsNode node, NodeKind kind = NodeKind.All) where T : class, VfsNode;

	IEnumerable<T> GetChildrenByPath<T>(NodePath path, NodeKind kind = NodeKind.All) where T : class, VfsNode;

	NodePath ToNode(VfsNode node);
}
