/*
 * Acts as the provider for a node not yet attached to a real file system: almost every query or
 * mutation throws DetachedNodeException with one fixed message. The one operation that does work,
 * Create(VfsNode, VfsNode), only records the parent/child pair and returns the child. The recorded
 * pairs are replayed when the object is disposed: each child is navigated under its parent and
 * created if it does not already exist. Disposal is therefore the point where deferred creations
 * are carried out, and the queue lets pairs be recorded from several threads before that.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Rebex.IO.FileSystem.Internal;

internal sealed class DetachedNode2 : IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery
{
	/// <summary>
	/// Shared text for every DetachedNodeException thrown here, so callers see the same message
	/// whichever member they touched.
	/// </summary>
	public const string OperationOnDetachedMessage = "Operation on detached (lazy) node is not valid.";
	/// <summary>
	/// Description returns this marker so a detached provider can be told apart by its name.
	/// </summary>
	public const string DetachedMarker = "!!DETACHED!!";

	/// <summary>
	/// Parent/child pairs recorded by Create and drained by Dispose in first-in, first-out order;
	/// ConcurrentQueue allows concurrent Create calls without extra locking.
	/// </summary>
	private readonly ConcurrentQueue<Tuple<VfsNode, VfsNode>> pendingChildren = new ConcurrentQueue<Tuple<VfsNode, VfsNode>>();

	public T ReadExtendedProperty<T>(object owner, string name) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public void WriteExtendedProperty<T>(object owner, string name, T value) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public DirectoryNode CreateDirectoryNode(string name, Attachment parent, PropertyStore properties) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public DirectoryHandle CreateFileNode(string name, Attachment parent, PropertyStore properties) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public Attachment CreateFolderEntry(string name, Attachment parent, PropertyStore properties) => throw new DetachedNodeException(OperationOnDetachedMessage);

	/// <summary>
	/// Along with Tag, the only readable member that does not throw, so code can identify a
	/// detached provider by name.
	/// </summary>
	public string Description => DetachedMarker;

	public INodeInfo Children => throw new DetachedNodeException(OperationOnDetachedMessage);

	/// <summary>
	/// Plain storage that this class never reads; it works even while detached.
	/// </summary>
	public object Tag { get; set; }

	public Attachment Root() => throw new DetachedNodeException(OperationOnDetachedMessage);

	public IEnumerable<VfsNode> GetChildren(IEnumerable<NodePath> paths) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode ExtractNode(NodePath path) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public bool CanAdoptPath(NodePath path) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public bool CanAdoptNode(VfsNode node) => throw new DetachedNodeException(OperationOnDetachedMessage);

	/// <summary>
	/// Touches neither node: it queues the pair and returns the same child instance the caller
	/// passed in, so actual creation is deferred to Dispose.
	/// </summary>
	public VfsNode Create(VfsNode parentNode, VfsNode childNode)
	{
		pendingChildren.Enqueue(Tuple.Create(parentNode, childNode));
		return childNode;
	}

	/// <summary>
	/// The path-based overload still throws; only node-to-node creation can be deferred.
	/// </summary>
	public VfsNode Create(NodePath parentPath, VfsNode childNode) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Child(VfsNode node, string name) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Child(NodePath path, string name) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Join(VfsNode first, VfsNode second) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Join(VfsNode first, NodePath second) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Join(NodePath first, VfsNode second) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Move(VfsNode source, VfsNode target) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Move(NodePath source, NodePath target) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Move(NodePath source, VfsNode target) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Move(VfsNode source, NodePath target) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode DetachNode(VfsNode node) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode DetachByPath(NodePath path) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public FileContent Lookup(NodePath path, AccessOptions access) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public FileContent Lookup(VfsNode node, AccessOptions access) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode SetContent(NodePath path, FileContent content) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode SetContent(VfsNode node, FileContent content) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Insert(VfsNode node, NodeAttributes attributes) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Insert(NodePath path, NodeAttributes attributes) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public long GetLength(VfsNode node) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public long GetLengthByPath(NodePath path) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public NodeAttributes GetAttributes(VfsNode node) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public NodeAttributes GetAttributesByPath(NodePath path) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public FileTimes Resolve(VfsNode node) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public FileTimes Resolve(NodePath path) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Attach(VfsNode node, FileTimes times) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public VfsNode Attach(NodePath path, FileTimes times) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public IEnumerable<T> GetChildren<T>(VfsNode node, NodeKind kind = NodeKind.All) where T : class, VfsNode => throw new DetachedNodeException(OperationOnDetachedMessage);

	public IEnumerable<T> GetChildrenByPath<T>(NodePath path, NodeKind kind = NodeKind.All) where T : class, VfsNode => throw new DetachedNodeException(OperationOnDetachedMessage);

	public NodePath ToNode(VfsNode node) => throw new DetachedNodeException(OperationOnDetachedMessage);

	public IEnumerable<T> GetChildren<T>(IEnumerable<NodePath> paths) where T : class, VfsNode => throw new DetachedNodeException(OperationOnDetachedMessage);

	public T ExtractNode<T>(NodePath path) where T : class, VfsNode => throw new DetachedNodeException(OperationOnDetachedMessage);

	/// <summary>
	/// Replays queued creations in the order Create was called, so a parent queued before its child
	/// is handled first. Each pair is dequeued before it is processed. If Navigate or Create
	/// throws, the pairs handled so far are gone and the rest stay queued for a later Dispose.
	/// After a full drain, another Dispose does nothing.
	/// </summary>
	public void Dispose()
	{
		while (pendingChildren.TryDequeue(out var pending))
		{
			var parent = pending.Item1;
			var child = pending.Item2;
			// Re-parents the child under the recorded parent before the existence check; the cast
			// requires the parent to be an Attachment and throws InvalidCastException otherwise.
			child.Navigate((Attachment)parent);
			// Children that already exist are left alone, so a duplicate pair or a node created
			// elsewhere in the meantime is not created twice.
			if (!child.Exists())
			{
				child.Create();
			}
		}
	}
}
