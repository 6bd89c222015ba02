/*
 * Wraps a lower-level VfsNode so that a file or directory can be handled as one object. It holds
 * two nodes: the current node, which is the node itself, and the active node, which is the link
 * target once a link has been resolved. Names, paths, sizes and timestamps come from the current
 * node, while kind, content and child listing come from the active node. A node is either built
 * from a name and a parent, taking its NodeScope from the parent or from the ambient scope, or it
 * wraps an existing VfsNode with an explicit scope. Changing operations go through
 * CreateDerivedEntry, which swaps in the returned node when it still has the same path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.IO.FileSystem;

internal abstract class VfsNode2 : IEnumerable<VfsNode2>, IChangeNotifiable
{
    #region Members

    /// <summary>
    /// Name used for the underlying node of every root, whatever name was passed in.
    /// </summary>
    internal const string RootNodeName = "VFS_ROOT";

    private const string RootParentIsNotNullMessage = "Root directory should not have a parent.";
    private const string VfsNodeIsNullMessage = "Critical error: VFS node is null.";
    private const string RootInvalidNameMessage = "Invalid name for root, expected: / current: {0}.";

    /// <summary>
    /// Overrides Name when set: "/" for roots built here, or the value passed to the wrapping
    /// constructor.
    /// </summary>
    private readonly string rootName;
    /// <summary>
    /// Deferred root builder, created by SetNode when a root has no NodeScope yet; started when
    /// FileSystem is later assigned.
    /// </summary>
    private NodeSelector fileSystemUsersKeeper;
    /// <summary>
    /// Holds the NodeScope, which can be assigned only while it is still null.
    /// </summary>
    private ValueHolder<NodeScope> fileSystemCarrier;
    /// <summary>
    /// Parent given at construction, returned by Parent until a current node exists.
    /// </summary>
    private FileNode originalParent;
    private ValueHolder<VfsNode> nodeCarrier;
    /// <summary>
    /// Link-resolved counterpart of the current node; rebuilt by SetActiveNode whenever the current
    /// node changes.
    /// </summary>
    private ValueHolder<VfsNode> activeNodeCarrier;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new node with the given name, kind and parent, or a root node when <paramref name="isRoot"/> is set.
    /// </summary>
    /// <param name="nodeName">Name of the VFS node.</param>
    /// <param name="type">Kind of the VFS node, e.g. directory.</param>
    /// <param name="parent">Parent of the VFS node. Must be <see langword="null"/> only for a root node.</param>
    /// <param name="content">Timestamps of the node.</param>
    /// <param name="attributes">File attributes e.g. Hidden. When <see langword="null"/>, Normal is used.</param>
    /// <param name="isRoot">If this parameter is true then this object will be a root node.</param>
    protected VfsNode2(
        string nodeName, NodeKind type, FileNode parent, FileTimes content = null, NodeAttributes attributes = null, bool isRoot = false)
    {
        // A null parent is allowed only for a root, and a root must not have a parent.
        if (parent == null)
        {
            if (!isRoot)
            {
                throw new ArgumentNullException(nameof(parent));
            }
        }

        if (parent != null && isRoot)
        {
            throw new ArgumentException(RootParentIsNotNullMessage, nameof(parent));
        }

        // Roots accept only null, empty or "/", so "" and "/" pass while "data" throws.
        if (isRoot && IsInvalidRootName(nodeName))
        {
            throw new ArgumentException(string.Format(RootInvalidNameMessage, nodeName), nameof(nodeName));
        }

        if (isRoot)
        {
            rootName = "/";
        }

        // The carrier must exist before CheckFileSystem assigns FileSystem, or the setter would
        // dereference null.
        CreateFileSystemCarrier();

        originalParent = parent;

        // Missing attributes default to Normal before the creation parameters are built.
        var localAttributes = attributes ?? new NodeAttributes(System.IO.FileAttributes.Normal);

        // Sets FileSystem as a side effect and returns the callback that SetNode calls with the
        // created node.
        var onCreated = CheckFileSystem(parent, isRoot);

        // The isRoot flag is stored as HasParent, and SetNode reads it as "this is a root".
        var creationParams = new CreationParams(nodeName, type, localAttributes, content, parent, isRoot, onCreated);

        SetNode(creationParams);
    }

    internal VfsNode2(VfsNode vfsNode, NodeScope fileSystem, string rootName = null)
    {
        if (vfsNode == null)
        {
            throw new ArgumentNullException(nameof(vfsNode));
        }

        if (fileSystem == null)
        {
            throw new ArgumentNullException(nameof(fileSystem));
        }

        // A null rootName leaves Name to fall back to the wrapped node's own name.
        this.rootName = rootName;

        CreateFileSystemCarrier();
        FileSystem = fileSystem;
        // The current node must be set before SetActiveNode, which reads CurrentNode when the node
        // is a link.
        nodeCarrier = new ValueHolder<VfsNode>(vfsNode);

        SetActiveNode(vfsNode);
    }

    #endregion

    #region Properties

    internal NodeScope FileSystem
    {
        get => fileSystemCarrier.Item;

        set
        {
            // Succeeds only while no scope is stored, so a second assignment throws even with the
            // same value.
            if (!fileSystemCarrier.TryReplace(value, (existing, candidate) => existing == null))
            {
                throw new FileSystemException(
                    "One of the methods ConvertToRFileSystem/CreateReadOnlyFileSystem must be called only once for every instance of the implementor.");
            }

            // Starts a deferred root builder left by SetNode; with none, this does nothing.
            CreateFileSystemUsersKeeper();
        }
    }

    internal string DisplayName => CurrentNode.ProviderName;

    public string Name => rootName ?? CurrentNode.Name;

    public string FileName => ActiveNode.Name;

    public VirtualPath Path => CurrentNode.Path.GetInfo();

    public NodeKind Type => ActiveNode.Kind;

    public FileNode Parent
    {
        get
        {
            // Reads the field once so the null checks and the use below see the same holder.
            var localNodeCarrier = nodeCarrier;
            if (localNodeCarrier == null || localNodeCarrier.Item == null)
            {
                return originalParent;
            }

            // Maps the underlying parent back to its cached FileNode wrapper; a root's null parent
            // gives null.
            return CurrentNode.Parent == null ? null : VfsNodeExtensions.GetCachedFor<FileNode>(CurrentNode.Parent);
        }

        private set => originalParent = value;
    }

    public bool IsDirectory => ActiveNode.IsDirectory;

    public bool IsFile => ActiveNode.IsFile;

    public bool IsReadOnly => ActiveNode.IsDirectory;

    public long Size => CurrentNode.Size;

    public NodeAttributes Attributes => CurrentNode.Attributes;

    public FileTimes Timestamps => CurrentNode.Timestamps;

    public bool IsMissing => CurrentNode.IsMissing;

    public object Tag { get; set; }

    internal VfsNode CurrentNode => nodeCarrier.Item;

    internal VfsNode ActiveNode => activeNodeCarrier.Item;

    #endregion

    #region Public Methods and Operators

    /// <inheritdoc/>
    public IEnumerator<VfsNode2> GetEnumerator()
    {
        // Enumerates the active node, so a link lists its target's content, each mapped to its
        // cached wrapper.
        return ActiveNode.Select(
            insideNode => VfsNodeExtensions.GetCachedFor<VfsNode2>(insideNode)).GetEnumerator();
    }

    /// <inheritdoc/>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public bool IsSameNode(VfsNode2 other)
    {
        if (ReferenceEquals(null, other))
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Two wrappers match when their current nodes are equal under object.Equals, even if the
        // wrappers differ.
        return Equals(nodeCarrier.Item, other.nodeCarrier.Item);
    }

    /// <summary>
    /// Each notification is forwarded to the current node, not the active one.
    /// </summary>
    void IChangeNotifiable.OnClose()
    {
        ((IChangeNotifiable)CurrentNode).OnClose();
    }

    void IChangeNotifiable.OnReset()
    {
        ((IChangeNotifiable)CurrentNode).OnReset();
    }

    void IChangeNotifiable.OnSetProvider(IVfsProvider fileSystem)
    {
        ((IChangeNotifiable)CurrentNode).OnSetProvider(fileSystem);
    }

    void IChangeNotifiable.OnInvalidate()
    {
        ((IChangeNotifiable)CurrentNode).OnInvalidate();
    }

    /// <inheritdoc/>
    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Instances of different derived types are never equal, even when they wrap the same node.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return IsSameNode((VfsNode2)obj);
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // The hash comes from the current node's path, which is recomputed on every call.
        return Path.GetHashCode();
    }

    /// <summary>
    /// Determines if two nodes are equal.
    /// </summary>
    /// <param name="left">Left node</param>
    /// <param name="right">Right node</param>
    /// <returns>True if objects are equal.</returns>
    public static bool operator ==(VfsNode2 left, VfsNode2 right)
    {
        // object.Equals covers null operands and then calls the overridden Equals.
        return Equals(left, right);
    }

    /// <summary>
    /// Determines if two nodes are different.
    /// </summary>
    /// <param name="left">Left node</param>
    /// <param name="right">Right node</param>
    /// <returns>True if objects are different.</returns>
    public static bool operator !=(VfsNode2 left, VfsNode2 right)
    {
        return !Equals(left, right);
    }

    public IEnumerable<VfsNode2> GetChildren()
    {
        return ActiveNode.EnumerateChildren().Select(insideNode => VfsNodeExtensions.GetCachedFor<VfsNode2>(insideNode));
    }

    public IEnumerable<VfsNode2> GetChildrenByKind(NodeKind type)
    {
        return ActiveNode.EnumerateChildren(type).Select(insideNode => VfsNodeExtensions.GetCachedFor<VfsNode2>(insideNode));
    }

    public FileContent Search(AccessOptions name)
    {
        return ActiveNode.OpenContent(name);
    }

    public VfsNode2 Create()
    {
        // These operations all go through CreateDerivedEntry, so their results can replace this
        // wrapper's own node.
        return CreateDerivedEntry(CurrentNode.Create);
    }

    public VfsNode2 CreateCopy()
    {
        return CreateDerivedEntry(CurrentNode.ResolveTarget);
    }

    public VfsNode2 GetChild(string newName)
    {
        return CreateDerivedEntry(() => CurrentNode.GetChild(newName));
    }

    public VfsNode2 MoveTo(FileNode newParent)
    {
        // newParent must not be null; its underlying node is taken through GetVfsNode.
        return CreateDerivedEntry(() => CurrentNode.MoveTo(newParent.GetVfsNode()));
    }

    public VfsNode2 CopyTo(FileNode newParent)
    {
        return CreateDerivedEntry(() => CurrentNode.CopyTo(newParent.GetVfsNode()));
    }

    public VfsNode2 OpenStream(FileContent content)
    {
        return CreateDerivedEntry(() => CurrentNode.SetContent(content));
    }

    public VfsNode2 SetAttributes(NodeAttributes newAttributes)
    {
        return CreateDerivedEntry(() => CurrentNode.SetAttributes(newAttributes));
    }

    public VfsNode2 SetTimestamps(FileTimes newTimestamps)
    {
        return CreateDerivedEntry(() => CurrentNode.SetTimestamps(newTimestamps));
    }

    public bool Exists()
    {
        return CurrentNode.Exists();
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        return $"Name: {Name}, Path: {Path}, Type: {Type}, Attributes: {Attributes}, Exists: {!IsMissing}";
    }

    /// <summary>
    /// Gets the wrapper attached to the mount source of this node.
    /// </summary>
    /// <returns>The wrapper of the mount source, or this object when there is none.</returns>
    public VfsNode2 GetTarget()
    {
        // A mount source whose UserData holds a wrapper yields that wrapper; any other case
        // returns this instance.
        if (VfsNodeExtensions.GetMountSource(CurrentNode).UserData is VfsNode2 wrapper)
        {
            return wrapper;
        }

        return this;
    }

    /// <summary>
    /// Gets the internal <see cref="VfsNode"/> node object.
    /// </summary>
    /// <returns>Internal <see cref="VfsNode"/> file system object.</returns>
    internal VfsNode GetVfsNode()
    {
        return CurrentNode;
    }

    #endregion

    #region Methods

    private Action<VfsNode> CheckFileSystem(FileNode newParent, bool isRoot)
    {
        if (isRoot)
        {
            // A root takes its scope from the ambient NodeScope and commits the created node
            // through it; with no ambient scope, FileSystem stays null.
            var transaction = NodeScope.Current;

            if (transaction == null)
            {
                return _ => { };
            }

            FileSystem = transaction.Scope;
            return transaction.Commit;
        }

        if (newParent != null)
        {
            // A child inherits its parent's scope through the setter, which throws if one is
            // already set.
            FileSystem = newParent.FileSystem;
        }

        return _ => { };
    }

    private bool IsInvalidRootName(string name)
    {
        if (!string.IsNullOrEmpty(name))
        {
            return !name.Equals("/", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    private void SetActiveNode(VfsNode node)
    {
        var localNode = node;

        // For a link, the current node must be a DirectoryNode or the cast throws; its resolved
        // target's path is aliased to the link's path, and the mount chain is followed under that
        // alias.
        if (node.IsLink)
        {
            var rootNode = ((DirectoryNode)CurrentNode).GetResolvedTarget();
            var alias = new PathAlias(rootNode.Path, node.Path);
            var provider = new AliasedNodeProvider((INodeContainer)rootNode.Provider, alias);

            localNode = VfsNodeExtensions.ResolveMountChain(rootNode, alias.AliasPath, provider);
        }

        activeNodeCarrier = new ValueHolder<VfsNode>(localNode);
    }

    private void CreateFileSystemCarrier()
    {
        fileSystemCarrier = new ValueHolder<NodeScope>();
    }

    private void CreateFileSystemUsersKeeper()
    {
        if (fileSystemUsersKeeper != null)
        {
            fileSystemUsersKeeper.Start();
        }
    }

    private VfsNode2 CreateDerivedEntry(Func<VfsNode> factory)
    {
        // A null result from the factory is an error rather than an empty result.
        var wrapped = factory();

        if (wrapped == null)
        {
            throw new FileSystemException(VfsNodeIsNullMessage);
        }

        // A node with a different path is returned without touching this wrapper and has its
        // UserData cleared; a node with the same path replaces the current node and its active
        // node.
        if (ItemFromOtherRoot(wrapped))
        {
            wrapped.UserData = null;
        }
        else
        {
            nodeCarrier.Replace(wrapped);
            SetActiveNode(wrapped);
        }

        return VfsNodeExtensions.GetCachedFor<VfsNode2>(wrapped);
    }

    private bool ItemFromOtherRoot(VfsNode wrapped)
    {
        // Compares with the current path, so a rename or move counts as another node while a
        // change of attributes or timestamps does not.
        return !wrapped.Path.Equals(nodeCarrier.Item.Path);
    }

    private VfsNode SetNode(CreationParams customAttributes)
    {
        // Roots are created under RootNodeName; other nodes keep the requested name.
        var nodeName = customAttributes.HasParent ? RootNodeName : customAttributes.SourceName;

        if (FileSystem == null)
        {
            // With no scope yet, a root returns a NodeSelector that runs this method again, with
            // the same parameters, once a scope exists.
            if (customAttributes.HasParent)
            {
                fileSystemUsersKeeper = new NodeSelector(
                    () => (Attachment)SetNode(new CreationParams(
                        nodeName,
                        customAttributes.Kind,
                        customAttributes.AttributesValue,
                        customAttributes.TimestampsValue,
                        customAttributes.ParentValue,
                        true,
                        customAttributes.OnCreated)),
                    () => FileSystem.Provider);
                return fileSystemUsersKeeper;
            }
        }

        // A root gets no attachment; a child is attached to the mount source of its parent's
        // resolved target.
        VfsNode newNode = VfsProviderExtensions.CreateNode(
            FileSystem,
            customAttributes.Kind,
            nodeName,
            customAttributes.HasParent
                ? null
                : (Attachment)VfsNodeExtensions.GetMountSource(customAttributes.ParentValue.ResolveTarget()),
            customAttributes.AttributesValue,
            customAttributes.TimestampsValue,
            null,
            null);

        // Link resolution uses the parent's underlying node for a child and none for a root.
        newNode = VfsNodeExtensions.ResolveLinkTarget(
            newNode,
            customAttributes.HasParent ? null : customAttributes.ParentValue.GetVfsNode());

        // Links the node back to this wrapper, which GetCachedFor and GetTarget rely on.
        newNode.UserData = this;

        nodeCarrier = new ValueHolder<VfsNode>(newNode);

        SetActiveNode(nodeCarrier.Item);

        // Calls the callback from CheckFileSystem, which commits a root to the ambient scope or
        // does nothing.
        customAttributes.OnCreated(CurrentNode);

        return CurrentNode;
    }

    /// <summary>
    /// Immutable bundle of constructor inputs so that SetNode can be run again later for a deferred
    /// root.
    /// </summary>
    private class CreationParams
    {
        public CreationParams(string sourceName, NodeKind kind, NodeAttributes attributesValue, FileTimes timestampsValue, FileNode parentValue, bool hasParent, Action<VfsNode> onCreated)
        {
            SourceName = sourceName;
            Kind = kind;
            AttributesValue = attributesValue;
            TimestampsValue = timestampsValue;
            ParentValue = parentValue;
            HasParent = hasParent;
            OnCreated = onCreated;
        }

        public string SourceName { get; private set; }

        public NodeKind Kind { get; private set; }

        public NodeAttributes AttributesValue { get; private set; }

        public FileTimes TimestampsValue { get; private set; }

        public FileNode ParentValue { get; private set; }

        public bool HasParent { get; private set; }

        public Action<VfsNode> OnCreated { get; private set; }
    }

    #endregion
}
