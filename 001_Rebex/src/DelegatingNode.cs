/*
 * Adapts ObservableSource to a set of caller-supplied delegates: each protected override forwards
 * its arguments unchanged to the matching property of a FunctionMapping object and returns that
 * delegate's result. The node's behaviour is therefore put together at construction instead of by
 * subclassing. The mapping is held by reference, so a delegate replaced on it later takes effect
 * on the next call. InvokeWith and Dispose are the only overrides that tolerate an absent
 * delegate.
 */
using System;
using System.Collections.Generic;

internal class DelegatingNode : ObservableSource
{
	/// <summary>
	/// Non-null once construction succeeds. The node reads it on every forwarded call and never
	/// copies the delegates.
	/// </summary>
	private readonly DelegatingNode.FunctionMapping functionMapping;

	/// <summary>
	/// Main constructor: the other overloads reach it with null options and/or an empty node array,
	/// and the nodes go straight to the base class.
	/// </summary>
	public DelegatingNode(string description, SessionOptions options, DelegatingNode.FunctionMapping functionMapping, params VfsNode[] nodes)
		: base(description, options, nodes)
	{
		this.functionMapping = functionMapping;
		// The field is assigned just above, but this throw aborts construction, so a node with a
		// null mapping is never returned.
		if (functionMapping == null)
		{
			throw new ArgumentNullException(nameof(functionMapping));
		}

		// Defaults the dispose hook to a no-op so Dispose(true) can call it without a null check.
		// This writes into the caller's own mapping object, which keeps the no-op afterwards.
		functionMapping.DisposeAction = functionMapping.DisposeAction ?? (() => { });
	}

	public DelegatingNode(string description, DelegatingNode.FunctionMapping functionMapping, params VfsNode[] nodes)
		: this(description, null, functionMapping, nodes)
	{
	}

	public DelegatingNode(string description, DelegatingNode.FunctionMapping functionMapping)
		: this(description, null, functionMapping, new VfsNode[0])
	{
	}

	public DelegatingNode(string description, SessionOptions options, DelegatingNode.FunctionMapping functionMapping)
		: this(description, options, functionMapping, new VfsNode[0])
	{
	}

	/// <summary>
	/// The overrides from here down do no checking: each requires its delegate to be set, or
	/// calling it throws NullReferenceException.
	/// </summary>
	protected override NodeAttributes ReadAttributes(VfsNode node) => functionMapping.ReadAttributesFunc(node);

	protected override FileTimes ReadInfo(VfsNode node) => functionMapping.ReadInfoFunc(node);

	protected override VfsNode LinkNode(Attachment parent, Attachment target) => functionMapping.LinkNodeFunc(parent, target);

	protected override VfsNode CreateNode(Attachment parent, DirectoryHandle child) => functionMapping.CreateNodeFunc(parent, child);

	protected override VfsNode CreateExtendedNode(Attachment parent, DirectoryNode child) => functionMapping.CreateExtendedNodeFunc(parent, child);

	protected override VfsNode CreateNode(string name, Attachment parent) => functionMapping.CreateNamedNodeFunc(name, parent);

	protected override IEnumerable<VfsNode> EnumerateChildren(Attachment parent, NodeKind kind) => functionMapping.EnumerateChildrenFunc(parent, kind);

	protected override VfsNode GetParentNode(VfsNode node) => functionMapping.GetParentNodeFunc(node);

	protected override bool IsDirectoryNode(VfsNode node) => functionMapping.IsDirectoryNodeFunc(node);

	protected override long GetNodeSize2(VfsNode node) => functionMapping.GetNodeSizeFunc(node);

	protected override FileContent GetAccess(VfsNode node, AccessOptions access) => functionMapping.GetAccessFunc(node, access);

	protected override Attachment GetRootPath() => functionMapping.GetRootPathFunc();

	protected override VfsNode RenameNode2(VfsNode node, string newName) => functionMapping.RenameNodeFunc(node, newName);

	protected override VfsNode SetAccess(VfsNode node, FileContent content) => functionMapping.SetAccessFunc(node, content);

	protected override VfsNode SetAttributes(VfsNode node, NodeAttributes attributes) => functionMapping.SetAttributesFunc(node, attributes);

	protected override VfsNode SetInfo(VfsNode node, FileTimes times) => functionMapping.SetInfoFunc(node, times);

	protected override Attachment CreateAttribute(string name, Attachment parent, PropertyStore properties) => functionMapping.CreateAttributeFunc(name, parent, properties);

	protected override DirectoryHandle CreateAttachment(string name, Attachment parent, PropertyStore properties) => functionMapping.CreateAttachmentFunc(name, parent, properties);

	protected override DirectoryNode CreateLinkNode(string name, Attachment parent, PropertyStore properties) => functionMapping.CreateLinkNodeFunc(name, parent, properties);

	/// <summary>
	/// The only operation with a fallback: when InvokeWithFunc is null, the base ObservableSource
	/// behaviour is used instead of failing.
	/// </summary>
	protected override VfsNode InvokeWith(VfsNode node, VfsNode argument)
	{
		if (functionMapping.InvokeWithFunc != null)
		{
			return functionMapping.InvokeWithFunc(node, argument);
		}

		return base.InvokeWith(node, argument);
	}

	protected override void Dispose(bool disposing)
	{
		// The hook runs only on the disposing == true path, not when called with false as from a
		// finalizer. It runs before the base class releases its own state.
		if (disposing)
		{
			functionMapping.DisposeAction();
		}

		base.Dispose(disposing);
	}

	/// <summary>
	/// Settable bag of delegates, one per overridable operation of DelegatingNode; the node reads
	/// them at call time rather than caching them.
	/// </summary>
	public class FunctionMapping
	{
		public Func<VfsNode, NodeAttributes> ReadAttributesFunc { get; set; }

		public Func<VfsNode, FileTimes> ReadInfoFunc { get; set; }

		public Func<Attachment, VfsNode, VfsNode> LinkNodeFunc { get; set; }

		public Func<Attachment, VfsNode, VfsNode> CreateNodeFunc { get; set; }

		public Func<Attachment, VfsNode, VfsNode> CreateExtendedNodeFunc { get; set; }

		public Func<string, Attachment, VfsNode> CreateNamedNodeFunc { get; set; }

		public Func<Attachment, NodeKind, IEnumerable<VfsNode>> EnumerateChildrenFunc { get; set; }

		public Func<VfsNode, VfsNode> GetParentNodeFunc { get; set; }

		public Func<VfsNode, bool> IsDirectoryNodeFunc { get; set; }

		public Func<VfsNode, long> GetNodeSizeFunc { get; set; }

		public Func<VfsNode, AccessOptions, FileContent> GetAccessFunc { get; set; }

		public Func<Attachment> GetRootPathFunc { get; set; }

		public Func<VfsNode, string, VfsNode> RenameNodeFunc { get; set; }

		public Func<VfsNode, FileContent, VfsNode> SetAccessFunc { get; set; }

		public Func<VfsNode, NodeAttributes, VfsNode> SetAttributesFunc { get; set; }

		public Func<VfsNode, FileTimes, VfsNode> SetInfoFunc { get; set; }

		public Func<string, Attachment, PropertyStore, DirectoryHandle> CreateAttachmentFunc { get; set; }

		public Func<string, Attachment, PropertyStore, Attachment> CreateAttributeFunc { get; set; }

		public Func<string, Attachment, PropertyStore, DirectoryNode> CreateLinkNodeFunc { get; set; }

		/// <summary>
		/// May stay null; DelegatingNode.InvokeWith then falls back to the base implementation.
		/// </summary>
		public Func<VfsNode, VfsNode, VfsNode> InvokeWithFunc { get; set; }

		/// <summary>
		/// Runs on each Dispose(true) of the owning node; replaced by a no-op at construction when
		/// left null.
		/// </summary>
		public Action DisposeAction { get; set; }
	}
}
