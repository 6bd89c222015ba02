/*
 * Wraps another provider so that changes to it are refused with FileSystemIsReadOnlyException,
 * while reads still pass through. Each mutating override first checks disposal and then does one
 * of two things: it throws outright, or it asks one predicate of a ReadOnlyBehavior and forwards
 * to WrappedProvider only when that predicate returns false. Reads are forwarded with Write access
 * refused, and the content returned is passed through AsReadOnly. The constructor also hooks nine
 * events of the wrapped provider, so changes raised there are checked by the same predicates;
 * Dispose unhooks them. Under the default behavior every predicate returns true, so every gated
 * operation is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rebex.IO;
using Rebex.IO.FileSystem;

internal class ReadOnlyFileSystem : ProviderWrapper {

	/// <summary>
	/// Message used in all exceptions thrown by the <see cref='ReadOnlyFileSystem'/>.
	/// </summary>
	public const string ReadOnlyMessage = "Operation is not supported on read-only file system.";

	/// <summary>
	/// The field is read each time a check or an event handler runs. Because it is readonly, only
	/// the constructors set it. Holding ReadOnlyBehavior.Default means sharing that one static
	/// instance with every other wrapper that uses it.
	/// </summary>
	private readonly ReadOnlyFileSystem.ReadOnlyBehavior behavior;

	/// <summary>
	/// Initializes a new instance of the <see cref='ReadOnlyFileSystem'/> class.
	/// </summary>
	public ReadOnlyFileSystem(INodeContainer fileSystem) :base(fileSystem) {
		behavior = ReadOnlyBehavior.Default;
		// Both constructors pass through here, so every instance is subscribed once before it can
		// be used.
		MakeFullyReadOnly();
	}

	/// <summary>
	/// Initializes a new instance of the <see cref='ReadOnlyFileSystem'/> class with custom properties.
	/// </summary>
	public ReadOnlyFileSystem(INodeContainer fileSystem, ReadOnlyBehavior properties) : this(fileSystem) {
		// This runs after the chained constructor has already hooked the events. The handlers read
		// the field only when an event fires, so they use this value. A null argument falls back
		// to the shared default.
		behavior = properties ?? ReadOnlyBehavior.Default;
	}

	/// <inheritdoc />
	public override VfsNode Create(VfsNode parentNode, VfsNode childNode) {
		EnsureNotDisposed();
		// With DenyCreate set to (p, n) => false, the check passes and the call reaches the
		// wrapped provider unchanged. With the default, it throws before the wrapped provider is
		// touched.
		CheckOperation(parentNode.Path, childNode);
		return ((IVfsProvider)this.WrappedProvider).Create(parentNode, childNode);
	}

	public override VfsNode Create(NodePath parentPath, VfsNode childNode) {
		EnsureNotDisposed();
		CheckOperation(parentPath, childNode);
		return ((IVfsProvider)this.WrappedProvider).Create(parentPath, childNode);
	}

	/// <inheritdoc />
	public override VfsNode Join(VfsNode sourceNode, VfsNode destinationParentNode) {
		EnsureNotDisposed();
		// Join, Move, Child, Insert, Attach, WriteExtendedProperty and CreateFileNode have no predicate and
		// always throw once the disposal check passes.
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	public override VfsNode Join(VfsNode sourceNode, NodePath destinationParentPath) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	public override VfsNode Join(NodePath sourcePath, VfsNode destinationParentNode) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	/// <inheritdoc />
	public override VfsNode Move(VfsNode sourceNode, VfsNode destinationParentNode) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	public override VfsNode Move(NodePath sourcePath, NodePath destinationParentPath) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	public override VfsNode Move(NodePath sourcePath, VfsNode destinationParentNode) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	public override VfsNode Move(VfsNode sourceNode, NodePath destinationParentPath) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	/// <inheritdoc />
	public override VfsNode DetachNode(VfsNode node) {
		EnsureNotDisposed();
		// Throws when DenyDelete returns true for the node's path. With the default behavior that
		// is every path.
		CheckNoPreviewMode(node.Path);
		return ((IVfsProvider)this.WrappedProvider).DetachNode(node);
	}

	public override VfsNode DetachByPath(NodePath path) {
		EnsureNotDisposed();
		CheckNoPreviewMode(path);
		return ((IVfsProvider)this.WrappedProvider).DetachByPath(path);
	}

	/// <inheritdoc />
	public override VfsNode Child(VfsNode node, string newName) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	public override VfsNode Child(NodePath node, string newName) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	/// <inheritdoc />
	public override VfsNode Insert(VfsNode parentNode, NodeAttributes properties) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	public override VfsNode Insert(NodePath parentPath, NodeAttributes properties) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	/// <inheritdoc />
	public override VfsNode Attach(VfsNode parentNode, FileTimes properties) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	public override VfsNode Attach(NodePath parentPath, FileTimes properties) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	/// <inheritdoc />
	public override void WriteExtendedProperty<T>(object context, string name, T properties) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	/// <inheritdoc />
	public override VfsNode SetContent(VfsNode node, FileContent properties) {
		EnsureNotDisposed();
		// Throws when DenySetContent returns true for this path and content. Under the default behavior
		// every call is refused.
		CheckArgument2(node.Path, properties);
		return ((IVfsProvider)this.WrappedProvider).SetContent(node, properties);
	}

	public override VfsNode SetContent(NodePath path, FileContent properties) {
		EnsureNotDisposed();
		CheckArgument2(path, properties);
		return ((IVfsProvider)this.WrappedProvider).SetContent(path, properties);
	}

	/// <inheritdoc />
	public override Attachment CreateFolderEntry(string name, Attachment parameters, PropertyStore context) {
		EnsureNotDisposed();
		// Throws when DenyCreateFolder returns true. The default returns true, so CreateFolderEntry is refused
		// unless a custom behavior supplies a predicate that returns false.
		if (behavior.DenyCreateFolder())
			throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
		return base.WrappedProvider.CreateFolderEntry(name, parameters, context);
	}

	/// <inheritdoc />
	public override DirectoryHandle CreateFileNode(string name, Attachment parameters, PropertyStore context) {
		EnsureNotDisposed();
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	/// <inheritdoc />
	public override DirectoryNode CreateDirectoryNode(string name, Attachment parameters, PropertyStore context) {
		EnsureNotDisposed();
		// Same rule as Prepare, but driven by DenyCreateLink.
		if (behavior.DenyCreateLink())
			throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
		return base.WrappedProvider.CreateDirectoryNode(name, parameters, context);
	}

	/// <inheritdoc />
	public override INodeContainer WrapProvider(INodeContainer context) {
		EnsureNotDisposed();
		// The copy gives the new wrapper its own behavior object holding the same predicates.
		// Reassigning a predicate on this instance afterwards therefore doesn't change the new
		// wrapper.
		ReadOnlyBehavior properties = new ReadOnlyBehavior(behavior);
		return new ReadOnlyFileSystem(context, properties);
	}

	#region helper methods

	/// <inheritdoc />
	public override FileContent Lookup(VfsNode node, AccessOptions options) {
		EnsureNotDisposed();
		CheckAccessMode(options);
		// Write access is refused before the wrapped provider is called; whatever it returns is
		// then wrapped with AsReadOnly.
		return base.Lookup(node, options).AsReadOnly();
	}

	static void CheckAccessMode(AccessOptions options) {
		if (IsWriteRequested(options))
			throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	static bool IsWriteRequested(AccessOptions options) {
		// Only the Write bit is tested. Any options value containing it, alone or with other
		// flags, gives true and makes CheckAccessMode throw; a value without it gives false.
		var rslt = (options & AccessOptions.Write) == AccessOptions.Write;
		return rslt;
	}

	/// <inheritdoc />
	public override FileContent Lookup(NodePath path, AccessOptions options) {
		CheckAccessMode(options);
		return base.Lookup(path, options).AsReadOnly();
	}

	#endregion helper methods

	/// <inheritdoc />
	protected override void Dispose(bool disposing) {
		// On the finalizer path (disposing false) the method returns at once, so the handlers are
		// removed only through an explicit Dispose.
		if (!(disposing)) // finalizing
			return;
		// Removes the nine handlers, so the wrapped provider stops calling into this wrapper once
		// it is disposed.
		UnregisterEventHandlers();
		base.Dispose(disposing);
	}

	private void CheckArgument2(NodePath referenceNodePath, FileContent properties) {
		// Shared by both SetContent overloads; the predicate receives the node's path and the
		// content about to be written.
		if (behavior.DenySetContent(referenceNodePath, properties))
			throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	private void CheckNoPreviewMode(NodePath aPath) {
		// Shared by both detach overloads, which pass the path of the node being detached.
		if (behavior.DenyDelete(aPath))
			throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	private void CheckOperation(NodePath parentPath, VfsNode newNode) {
		// Shared by both Create overloads; DenyCreate receives the parent's path and the child
		// node.
		if (behavior.DenyCreate(parentPath, newNode))
			throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	/// <summary>
	/// Six events go straight to ThrowReadOnly. ValuesReset, ItemRemoved2 and EntryRemoved2 go to
	/// handlers that ask DenyCreate, DenyDelete and DenySetContent. UnregisterEventHandlers must
	/// remove the same nine pairs, or a handler stays attached after disposal.
	/// </summary>
	private void MakeFullyReadOnly() {
		WrappedProvider.ValuesReset += OnNodeRemoved;
		WrappedProvider.PairReplaced += ThrowReadOnly;
		WrappedProvider.TripleChanged += ThrowReadOnly;
		WrappedProvider.ItemRemoved2 += OnNodeScanning;
		WrappedProvider.EntryRenamed += ThrowReadOnly;
		WrappedProvider.Progressed += ThrowReadOnly;
		WrappedProvider.ItemUpdated += ThrowReadOnly;
		WrappedProvider.Rejected += ThrowReadOnly;
		WrappedProvider.EntryRemoved2 += OnBindingCreating;
	}

	private void OnNodeScanning(object sender, ChangeArgs<VfsNode> args) {
		// The event of DetachNode is gated by the same DenyDelete predicate that DetachNode uses.
		var isCheckMyOpe = behavior.DenyDelete(args.Value.Path);
		if (isCheckMyOpe) ThrowReadOnly(sender, args);
	}

	void OnNodeRemoved(object sender, ChangeArgs<VfsNode> args) {
		var parentNode = args.Value.Parent;
		// The creation passes silently only when the node has a parent and DenyCreate returns false
		// for that parent path. A node without a parent always throws.
		if (parentNode != null && !behavior.DenyCreate(args.Value.Parent.Path, args.Value))
			return;
		ThrowReadOnly(sender, args);
	}

	/// <summary>
	/// It takes plain EventArgs so that one method can serve the six events refused without a check
	/// and can also be called from the three checking handlers.
	/// </summary>
	private void ThrowReadOnly(object sender, EventArgs args) {
		throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
	}

	private void UnregisterEventHandlers() {
		WrappedProvider.ValuesReset -= OnNodeRemoved;
		WrappedProvider.PairReplaced -= ThrowReadOnly;
		WrappedProvider.TripleChanged -= ThrowReadOnly;
		WrappedProvider.ItemRemoved2 -= OnNodeScanning;
		WrappedProvider.EntryRenamed -= ThrowReadOnly;
		WrappedProvider.Progressed -= ThrowReadOnly;
		WrappedProvider.ItemUpdated -= ThrowReadOnly;
		WrappedProvider.Rejected -= ThrowReadOnly;
		WrappedProvider.EntryRemoved2 -= OnBindingCreating;
	}

	private void OnBindingCreating(object sender, ChangeArgs<Tuple<VfsNode, FileContent>> args) {
		// Item1 is the node and Item2 the new content, the same pair that SetContent passes to
		// DenySetContent.
		if (behavior.DenySetContent(args.Value.Item1.Path, args.Value.Item2))
			ThrowReadOnly(sender, args);
	}

	/// <summary>
	/// Filesystem decorator properties.
	/// </summary>
	public class ReadOnlyBehavior {

		/// <summary>
		/// Every predicate starts as always-true, so a fresh instance refuses every gated operation
		/// until its predicates are replaced.
		/// </summary>
		public ReadOnlyBehavior() {
			DenyCreate = (path, node) => true;
			DenyDelete = path => true;
			DenySetContent = (path, content) => true;
			DenyCreateLink = () => true;
			DenyCreateFolder = () => true;
		}

		/// <summary>
		/// Copy constructor. Copies settings from the source object to the newly
		/// created object.
		/// </summary>
		public ReadOnlyBehavior(ReadOnlyBehavior original) {
			if (original == null) {
				throw new System.ArgumentNullException("originalDecoratorBehavior");
			}
			// Only delegate references are copied. The copy and the original share the same
			// predicate objects but can be reassigned independently.
			DenyCreate = original.DenyCreate;
			DenyDelete = original.DenyDelete;
			DenySetContent = original.DenySetContent;
			DenyCreateLink = original.DenyCreateLink;
			DenyCreateFolder = original.DenyCreateFolder;
		}

		/// <summary>
		/// Each predicate returns true to refuse an operation and false to let it through to the
		/// wrapped provider.
		/// </summary>
		public System.Func<NodePath, VfsNode, bool> DenyCreate {
			get; set;
		}

		public System.Func<NodePath, bool> DenyDelete {
			get; set;
		}

		public System.Func<bool> DenyCreateLink {
			get; set;
		}

		public System.Func<bool> DenyCreateFolder {
			get; set;
		}

		public System.Func<NodePath, FileContent, bool> DenySetContent {
			get; set;
		}

		#region standard configurations

		/// <summary>
		/// This is one static instance: assigning a predicate on it changes every wrapper that
		/// holds the default.
		/// </summary>
		public static ReadOnlyBehavior Default {
			get => defaultBehavior;
		}

		private static readonly ReadOnlyBehavior defaultBehavior = new ReadOnlyBehavior();

		#endregion
	}
}
