/*
 * Stands in as the provider for a node that is not attached yet: nearly every query, lookup,
 * factory and mutation throws DetachedNodeException with DetachedMessage. The exceptions are Tag,
 * DetachedName2 and Create(INode, INode), which records the parent-child pair in a thread-safe
 * queue and hands the child straight back. Dispose later drains that queue in insertion order,
 * mounting each child on its parent and creating it when it does not exist, so the deferred
 * attachments take effect only once the instance is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Rebex.IO.FileSystem.Internal;

/// <summary>
/// The DetachedNode2 class represents provider of a node that is not attached yet.
/// Child nodes created meanwhile are attached when the instance is disposed.
/// </summary>
internal sealed class DetachedNode2 : IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver
{
    /// <summary>
    /// One message shared by every member that refuses to work while detached.
    /// </summary>
    public const string DetachedMessage = "Operation on detached (lazy) node is not valid.";
    public const string DetachedName = "!!DETACHED!!";

    /// <summary>
    /// The only state that can be read and written while detached; nothing else in this class reads
    /// it.
    /// </summary>
    private object tag;
    /// <summary>
    /// Pairs of (parent, child) in the order Create was called; a ConcurrentQueue lets Create be
    /// called from several threads without extra locking.
    /// </summary>
    private readonly ConcurrentQueue<Tuple<INode, INode>> pendingChildren = new ConcurrentQueue<Tuple<INode, INode>>();

    /// <summary>
    /// Generic value access is refused before attachment.
    /// </summary>
    public T GetValue<T>(object owner, string key) => throw new DetachedNodeException(DetachedMessage);
    public void SetValue<T>(object owner, string key, T value) => throw new DetachedNodeException(DetachedMessage);

    /// <summary>
    /// The node factories throw as well, so no new node can be produced through this provider while
    /// detached.
    /// </summary>
    public IParentNode CreateTextNode(string name, IGroupNode parent, NodeAttributeStore store) => throw new DetachedNodeException(DetachedMessage);
    public FileHandle CreateAttributeNode(string name, IGroupNode parent, NodeAttributeStore store) => throw new DetachedNodeException(DetachedMessage);
    public IGroupNode CreateElementNode(string name, IGroupNode parent, NodeAttributeStore store) => throw new DetachedNodeException(DetachedMessage);

    public string DetachedName2 => DetachedName;

    public ChildCollection Document => throw new DetachedNodeException(DetachedMessage);

    /// <summary>
    /// Tag is the one settable member that does not throw.
    /// </summary>
    public object Tag
    {
        get => tag;
        set => tag = value;
    }

    public IGroupNode GetRoot() => throw new DetachedNodeException(DetachedMessage);
    public IEnumerable<INode> SelectNodes(IEnumerable<INodePath> paths) => throw new DetachedNodeException(DetachedMessage);
    public INode SelectNode(INodePath path) => throw new DetachedNodeException(DetachedMessage);
    public bool HasPath(INodePath path) => throw new DetachedNodeException(DetachedMessage);
    public bool HasNode(INode node) => throw new DetachedNodeException(DetachedMessage);

    /// <summary>
    /// Defers the attachment instead of performing it: nothing is mounted or created until Dispose.
    /// The same pair passed twice is queued twice and handled twice. The returned node is the
    /// argument itself.
    /// </summary>
    public INode Create(INode parentNode, INode childNode)
    {
        pendingChildren.Enqueue(Tuple.Create(parentNode, childNode));
        return childNode;
    }

    /// <summary>
    /// Only the node overload is deferred; the path overload throws like the rest.
    /// </summary>
    public INode Create(INodePath parentPath, INode childNode) => throw new DetachedNodeException(DetachedMessage);

    public INode FindChild(INode parent, string name) => throw new DetachedNodeException(DetachedMessage);
    public INode FindChildByPath(INodePath parent, string name) => throw new DetachedNodeException(DetachedMessage);

    public INode AddChild(INode parent, INode child) => throw new DetachedNodeException(DetachedMessage);
    public INode AddChildPath(INode parent, INodePath child) => throw new DetachedNodeException(DetachedMessage);
    public INode AddChildByPath(INodePath parent, INode child) => throw new DetachedNodeException(DetachedMessage);

    public INode MoveNode(INode source, INode target) => throw new DetachedNodeException(DetachedMessage);
    public INode MoveNodePath(INodePath source, INodePath target) => throw new DetachedNodeException(DetachedMessage);
    public INode MoveNodeFromPath(INodePath source, INode target) => throw new DetachedNodeException(DetachedMessage);
    public INode MoveNodeToPath(INode source, INodePath target) => throw new DetachedNodeException(DetachedMessage);

    public INode RemoveNode(INode node) => throw new DetachedNodeException(DetachedMessage);
    public INode RemoveNodePath(INodePath path) => throw new DetachedNodeException(DetachedMessage);

    public NodeInfo GetEntry(INodePath path, AccessOptions options) => throw new DetachedNodeException(DetachedMessage);
    public NodeInfo GetNodeEntry(INode node, AccessOptions options) => throw new DetachedNodeException(DetachedMessage);

    public INode SetEntry(INodePath path, NodeInfo info) => throw new DetachedNodeException(DetachedMessage);
    public INode SetNodeEntry(INode node, NodeInfo info) => throw new DetachedNodeException(DetachedMessage);

    public INode SetProperty(INode node, NodeAttributes attributes) => throw new DetachedNodeException(DetachedMessage);
    public INode SetPropertyByPath(INodePath path, NodeAttributes attributes) => throw new DetachedNodeException(DetachedMessage);

    public long GetSize(INode node) => throw new DetachedNodeException(DetachedMessage);
    public long GetSizeByPath(INodePath path) => throw new DetachedNodeException(DetachedMessage);

    public NodeAttributes GetProperty(INode node) => throw new DetachedNodeException(DetachedMessage);
    public NodeAttributes GetPropertyByPath(INodePath path) => throw new DetachedNodeException(DetachedMessage);

    public FileTimes GetAttribute(INode node) => throw new DetachedNodeException(DetachedMessage);
    public FileTimes GetAttributeByPath(INodePath path) => throw new DetachedNodeException(DetachedMessage);

    public INode SetAttribute(INode node, FileTimes times) => throw new DetachedNodeException(DetachedMessage);
    public INode SetAttributeByPath(INodePath path, FileTimes times) => throw new DetachedNodeException(DetachedMessage);

    public IEnumerable<T> GetChildren<T>(INode node, SearchScope scope = SearchScope.Default2) where T : class, INode
        => throw new DetachedNodeException(DetachedMessage);
    public IEnumerable<T> GetChildrenByPath<T>(INodePath path, SearchScope scope = SearchScope.Default2) where T : class, INode
        => throw new DetachedNodeException(DetachedMessage);

    public INodePath GetPath(INode node) => throw new DetachedNodeException(DetachedMessage);

    public IEnumerable<T> SelectNodes<T>(IEnumerable<INodePath> paths) where T : class, INode
        => throw new DetachedNodeException(DetachedMessage);
    public T SelectNode<T>(INodePath path) where T : class, INode
        => throw new DetachedNodeException(DetachedMessage);

    /// <summary>
    /// Loops until TryDequeue fails, so pairs enqueued while the loop runs are handled too, and a
    /// second Dispose with nothing queued does nothing. Because the queue is first in, first out, a
    /// parent queued before its child is mounted and created before the child is reached.
    /// </summary>
    public void Dispose()
    {
        while (pendingChildren.TryDequeue(out var pair))
        {
            INode parentNode = pair.Item1;
            INode childNode = pair.Item2;
            // The stored parent must be an IGroupNode; any other type makes this cast throw
            // InvalidCastException, which ends the loop and leaves the remaining pairs queued.
            childNode.Mount((IGroupNode)parentNode);
            // Create is called only for a child that does not exist; an existing child is mounted and
            // nothing more.
            if (!childNode.Exists())
                childNode.Create();
        }
    }
}
