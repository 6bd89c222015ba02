using System;
using Rebex.IO.FileSystem;

/// <summary>
/// Decorator that makes the wrapped file system read-only. Write operations are refused
/// either always or as decided by a <see cref="ReadOnlyPolicy"/>.
/// </summary>
internal class ReadOnlyFileSystem2 : FileSystemProxy {

    public const string ReadOnlyMessage = "Operation is not supported on read-only file system.";

    private readonly ReadOnlyPolicy decoratorBehavior;

    /// <summary>
    /// Creates new instance of the <see cref="ReadOnlyFileSystem2"/> class.
    /// </summary>
    /// <param name="inner">Wrapped file system.</param>
    public ReadOnlyFileSystem2(IDocumentEvents inner)
        : base(inner) {
        // The one-argument constructor always installs the shared default policy, which refuses
        // every checked operation; the two-argument constructor chains here and replaces it
        // afterwards.
        this.decoratorBehavior = ReadOnlyPolicy.Default;
        // Handlers are attached here only, so both constructors subscribe exactly once; Dispose
        // detaches them, and the handler lists must stay in step.
        AttachEventHandlers();
    }

    /// <summary>
    /// Creates new instance of the <see cref="ReadOnlyFileSystem2"/> class.
    /// </summary>
    /// <param name="inner">Wrapped file system.</param>
    /// <param name="decoratorBehavior">Defines the behavior of a <see cref="ReadOnlyFileSystem2"/> instance.</param>
    public ReadOnlyFileSystem2(
        IDocumentEvents inner,
        ReadOnlyPolicy decoratorBehavior)
        : this(inner) {
        // A null policy falls back to the shared default, so decoratorBehavior is never null after
        // construction.
        this.decoratorBehavior = decoratorBehavior ?? ReadOnlyPolicy.Default;
    }

    /// <summary>
    /// Creates the specified child node under the specified parent node, unless the policy refuses it.
    /// </summary>
    public override INode Create(INode parentNode, INode childNode) {
        EnsureNotDisposed();
        // A policy predicate that returns true refuses the operation, so the check runs before
        // anything reaches the wrapped file system.
        CheckCreateAllowed(parentNode.FullPath, childNode);
        return ((IDocument)Inner).Create(parentNode, childNode);
    }

    /// <summary>
    /// Creates the specified child node under the specified parent path, unless the policy refuses it.
    /// </summary>
    public override INode Create(INodePath parentPath, INode childNode) {
        EnsureNotDisposed();
        CheckCreateAllowed(parentPath, childNode);
        return ((IDocument)Inner).Create(parentPath, childNode);
    }

    public override INode AddChild(INode parentNode, INode childNode) {
        EnsureNotDisposed();
        // These overloads throw regardless of policy; only Create, RemoveNode, RemoveNodePath,
        // SetNodeEntry and SetEntry consult it.
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override INode AddChildPath(INode parentNode, INodePath childPath) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override INode AddChildByPath(INodePath parentPath, INode childNode) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override INode MoveNode(INode sourceNode, INode targetNode) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override INode MoveNodePath(INodePath sourcePath, INodePath targetPath) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override INode MoveNodeFromPath(INodePath sourcePath, INode targetNode) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override INode MoveNodeToPath(INode sourceNode, INodePath targetPath) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    /// <summary>
    /// Removes the specified node, unless the policy refuses it.
    /// </summary>
    public override INode RemoveNode(INode node) {
        EnsureNotDisposed();
        // The node's full path is handed to the policy, so path-based and node-based removal are
        // judged by the same rule.
        CheckDeleteAllowed(node.FullPath);
        return ((IDocument)Inner).RemoveNode(node);
    }

    /// <summary>
    /// Removes the node at the specified path, unless the policy refuses it.
    /// </summary>
    public override INode RemoveNodePath(INodePath path) {
        EnsureNotDisposed();
        CheckDeleteAllowed(path);
        return ((IDocument)Inner).RemoveNodePath(path);
    }

    public override INode FindChild(INode node, string name) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override INode FindChildByPath(INodePath path, string name) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override INode SetProperty(INode node, NodeAttributes attributes) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override INode SetPropertyByPath(INodePath path, NodeAttributes attributes) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override INode SetAttribute(INode node, FileTimes times) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override INode SetAttributeByPath(INodePath path, FileTimes times) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override void SetValue<T>(object target, string name, T value) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    /// <summary>
    /// Sets the entry of the specified node, unless the policy refuses it.
    /// </summary>
    public override INode SetNodeEntry(INode node, NodeInfo info) {
        EnsureNotDisposed();
        CheckSetPropertiesAllowed(node.FullPath, info);
        return ((IDocument)Inner).SetNodeEntry(node, info);
    }

    /// <summary>
    /// Sets the entry of the node at the specified path, unless the policy refuses it.
    /// </summary>
    public override INode SetEntry(INodePath path, NodeInfo info) {
        EnsureNotDisposed();
        CheckSetPropertiesAllowed(path, info);
        return ((IDocument)Inner).SetEntry(path, info);
    }

    public override IGroupNode CreateElementNode(string name, IGroupNode parent, NodeAttributeStore attributes) {
        EnsureNotDisposed();
        // DenyCreateFolder returning true refuses the call, matching the other predicates; with the
        // default policy every call throws.
        if (decoratorBehavior.DenyCreateFolder()) {
            throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
        }

        return Inner.CreateElementNode(name, parent, attributes);
    }

    public override FileHandle CreateAttributeNode(string name, IGroupNode parent, NodeAttributeStore attributes) {
        EnsureNotDisposed();
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    public override IParentNode CreateTextNode(string name, IGroupNode parent, NodeAttributeStore attributes) {
        EnsureNotDisposed();
        // DenyCreateLink returning true refuses the call; with the default policy every call
        // throws.
        if (decoratorBehavior.DenyCreateLink()) {
            throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
        }

        return Inner.CreateTextNode(name, parent, attributes);
    }

    /// <summary>
    /// Creates a new read-only decorator over the specified file system with a copy of the current behavior.
    /// </summary>
    /// <param name="inner">File system to be wrapped.</param>
    /// <returns>A new decorator.</returns>
    public override IDocumentEvents Reparent(IDocumentEvents inner) {
        EnsureNotDisposed();
        // The copy takes over the same delegate references, so the new decorator refuses what this
        // one refuses, but assigning a predicate on one policy later does not affect the other.
        var settings = new ReadOnlyPolicy(this.decoratorBehavior);
        return new ReadOnlyFileSystem2(inner, settings);
    }

    public override NodeInfo GetNodeEntry(INode node, AccessOptions options) {
        EnsureNotDisposed();
        // The request is refused whenever the Write flag is set, whatever the policy says, and the
        // returned entry is wrapped read-only.
        CheckAccessAllowed(options);
        return base.GetNodeEntry(node, options).AsReadOnly();
    }

    private static void CheckAccessAllowed(AccessOptions options) {
        if (IsWriteRequested(options)) {
            throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
        }
    }

    private static bool IsWriteRequested(AccessOptions options) {
        // Every bit of AuthMethods.Write has to be present; a value with only some of those bits
        // set passes.
        return (options.Flags & AuthMethods.Write) == AuthMethods.Write;
    }

    public override NodeInfo GetEntry(INodePath path, AccessOptions options) {
        // Unlike GetNodeEntry, this method does not check for disposal before reaching the base
        // class.
        CheckAccessAllowed(options);
        return base.GetEntry(path, options).AsReadOnly();
    }

    protected override void Dispose(bool disposing) {
        // When called from a finalizer nothing is detached and the base Dispose is not called.
        if (!disposing) {
            return;
        }

        // Detaching first means the wrapped file system no longer holds a reference to this
        // instance once it is disposed.
        DetachEventHandlers();
        base.Dispose(disposing);
    }

    private void CheckSetPropertiesAllowed(INodePath path, NodeInfo info) {
        if (decoratorBehavior.DenySetContent(path, info)) {
            throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
        }
    }

    private void CheckDeleteAllowed(INodePath path) {
        if (decoratorBehavior.DenyDelete(path)) {
            throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
        }
    }

    private void CheckCreateAllowed(INodePath path, INode node) {
        if (decoratorBehavior.DenyCreate(path, node)) {
            throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
        }
    }

    private void AttachEventHandlers() {
        // These handlers throw from inside the wrapped file system's event raising, so a change
        // made directly on the inner file system fails at the point the event is raised.
        Inner.NodeDeleted += ExceptionOnCreateEventWrapper;
        Inner.LinkRemoved += ExceptionOnWrite;
        Inner.LinkChanged += ExceptionOnWrite;
        // NodeUpdated is checked with the delete predicate, and NodeDeleted above with the create
        // predicate; the two wrappers must be kept paired with these events.
        Inner.NodeUpdated += ExceptionOnRemoveEventWrapper;
        Inner.NamedNodeRemoved += ExceptionOnWrite;
        Inner.PropertyUpdated += ExceptionOnWrite;
        Inner.ExtentUpdated += ExceptionOnWrite;
        Inner.NamedValueSet += ExceptionOnWrite;
        Inner.EntryUpdated += ExceptionOnChangeEventWrapper;
    }

    private void ExceptionOnRemoveEventWrapper(
        object sender,
        ValueChangedEventArgs<INode> e) {
        // Throws only when the delete predicate refuses the node's full path.
        if (decoratorBehavior.DenyDelete(e.Value.FullPath)) {
            ExceptionOnWrite(sender, e);
        }
    }

    private void ExceptionOnCreateEventWrapper(
        object sender,
        ValueChangedEventArgs<INode> e) {
        INode parent = e.Value.Parent;
        // A node without a parent is refused whatever the policy says; otherwise the create
        // predicate receives the parent path.
        if (parent == null || decoratorBehavior.DenyCreate(parent.FullPath, e.Value)) {
            ExceptionOnWrite(sender, e);
        }
    }

    private void ExceptionOnWrite(object sender, EventArgs e) {
        throw new FileSystemIsReadOnlyException(ReadOnlyMessage);
    }

    private void DetachEventHandlers() {
        Inner.NodeDeleted -= ExceptionOnCreateEventWrapper;
        Inner.LinkRemoved -= ExceptionOnWrite;
        Inner.LinkChanged -= ExceptionOnWrite;
        Inner.NodeUpdated -= ExceptionOnRemoveEventWrapper;
        Inner.NamedNodeRemoved -= ExceptionOnWrite;
        Inner.PropertyUpdated -= ExceptionOnWrite;
        Inner.ExtentUpdated -= ExceptionOnWrite;
        Inner.NamedValueSet -= ExceptionOnWrite;
        Inner.EntryUpdated -= ExceptionOnChangeEventWrapper;
    }

    private void ExceptionOnChangeEventWrapper(
        object sender,
        ValueChangedEventArgs<Tuple<INode, NodeInfo>> e) {
        // Item1 supplies the path and Item2 the new entry, so the same predicate as SetEntry
        // decides.
        if (decoratorBehavior.DenySetContent(e.Value.Item1.FullPath, e.Value.Item2)) {
            ExceptionOnWrite(sender, e);
        }
    }


    /// <summary>
    /// Defines the behavior of a <see cref="ReadOnlyFileSystem2"/> instance.
    /// Each predicate refuses the operation when it returns <b>true</b>.
    /// </summary>
    public class ReadOnlyPolicy {

        /// <summary>
        /// One shared instance; because its predicates are settable, assigning one changes the
        /// behavior of every decorator that uses the default.
        /// </summary>
        public static ReadOnlyPolicy Default {
            get => DefaultFileSystemDecoratorBehavior;
        }

        private static readonly ReadOnlyPolicy DefaultFileSystemDecoratorBehavior = new ReadOnlyPolicy();

        /// <summary>
        /// Initializes a new instance of the <see cref="ReadOnlyPolicy"/> class that refuses all operations.
        /// </summary>
        public ReadOnlyPolicy() {
            // Each predicate returns true, meaning refuse, so a new policy denies everything until
            // predicates are replaced.
            this.DenyCreate = delegate { return true; };
            this.DenyDelete = delegate { return true; };
            this.DenySetContent = delegate { return true; };
            this.DenyCreateLink = delegate { return true; };
            this.DenyCreateFolder = delegate { return true; };
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ReadOnlyPolicy"/> class based on the original behavior.
        /// </summary>
        /// <param name="originalDecoratorBehavior">Original behavior to copy.</param>
        /// <exception cref="ArgumentNullException"><paramref name="originalDecoratorBehavior"/> is null.</exception>
        public ReadOnlyPolicy(ReadOnlyPolicy originalDecoratorBehavior) {
            if (null == originalDecoratorBehavior) {
                throw new ArgumentNullException(nameof(originalDecoratorBehavior));
            }

            // Only delegate references are copied; later assignments on either policy do not
            // affect the other.
            this.DenyCreate = originalDecoratorBehavior.DenyCreate;
            this.DenyDelete = originalDecoratorBehavior.DenyDelete;
            this.DenySetContent = originalDecoratorBehavior.DenySetContent;
            this.DenyCreateLink = originalDecoratorBehavior.DenyCreateLink;
            this.DenyCreateFolder = originalDecoratorBehavior.DenyCreateFolder;
        }

        /// <summary>
        /// A function that refuses creating a node within the path specified in the first parameter.
        /// </summary>
        /// <remarks>The first argument is a parent path, the second argument is the node concerned.</remarks>
        public Func<INodePath, INode, bool> DenyCreate {
            get;
            set;
        }

        /// <summary>
        /// A function that refuses deleting the node at the specified path.
        /// </summary>
        public Func<INodePath, bool> DenyDelete {
            get;
            set;
        }

        /// <summary>
        /// A function that refuses creating text nodes.
        /// </summary>
        public Func<bool> DenyCreateLink {
            get;
            set;
        }

        /// <summary>
        /// A function that refuses creating element nodes.
        /// </summary>
        public Func<bool> DenyCreateFolder {
            get;
            set;
        }

        /// <summary>
        /// A function that refuses setting the entry of the node at the specified path.
        /// </summary>
        public Func<INodePath, NodeInfo, bool> DenySetContent {
            get;
            set;
        }
    }
}
