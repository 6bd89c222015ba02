/*
 * Wraps a backend INode of a ReadOnlyFileSystem as a VfsNode that is both an enumerable tree and
 * an IPipeline. A node is built either from a name, kind and parent, which creates its backend in
 * the file system, or around an existing INode. Backend is the node itself, while Content is what
 * it presents; for a mount point, Content is the node resolved through its target. Operations run
 * through Execute, which refreshes Backend and Content when the result stays at the same path.
 * Child and parent nodes are mapped back to wrappers through VfsNodeExtensions.GetProviderCache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rebex.IO.FileSystem;

internal abstract class VfsNode : IEnumerable<VfsNode>, IPipeline
{
    /// <summary>
    /// The file system node name for the filesystem root.
    /// </summary>
    internal const string RootName = "VFS_ROOT";

    /// <summary>
    /// Root directory should not have a parent
    /// </summary>
    private const string RootWithParentMessage = "Root directory should not have a parent.";

    /// <summary>
    /// The VFS node is missing
    /// </summary>
    private const string NullNodeMessage = "Critical error: VFS node is null.";

    /// <summary>
    /// Invalid name for root
    /// </summary>
    private const string InvalidRootNameMessage = "Invalid name for root, expected: / current: {0}.";

    /// <summary>
    /// Name of this file system entry.
    /// </summary>
    private readonly string name;

    /// <summary>
    /// Holds the owning file system, which the FileSystem setter accepts only while the holder is
    /// empty. This makes it a once-only slot for each holder that ResetFileSystem creates.
    /// </summary>
    private ValueHolder<ReadOnlyFileSystem> fileSystem;

    /// <summary>
    /// Set only for a root built before any file system was available. Assigning FileSystem later
    /// triggers its initialization through OnFileSystemChanged.
    /// </summary>
    private LazyDirectory lazyDirectory;

    /// <summary>
    /// Parent node of this file system entry.
    /// </summary>
    private DirectoryNode parent;

    /// <summary>
    /// What the node presents: either the backend itself or, for a mount point, the node resolved
    /// from its target (see SetContent).
    /// </summary>
    private ValueHolder<INode> content;

    /// <summary>
    /// The underlying file system node. Execute replaces it only with a node at the same full path.
    /// </summary>
    private ValueHolder<INode> backend;

    private object tag;

    /// <summary>
    /// Only non-root nodes may have a parent. A root with a parent, or a non-root without one, is
    /// rejected before any state is set.
    /// </summary>
    protected VfsNode(string nodeName, SearchScope kind, DirectoryNode parent, FileTimes times = null, NodeAttributes attributes = null, bool isRoot = false)
    {
        if (parent == null && !isRoot)
        {
            throw new ArgumentNullException("parent");
        }

        if (parent != null && isRoot)
        {
            throw new ArgumentException(RootWithParentMessage, "parent");
        }

        if (isRoot)
        {
            // The root is expected to have no name of its own.
            if (IsNamed(nodeName))
            {
                // For example, null, empty or "/" pass for a root, while "data" ends here.
                throw new ArgumentException(StringFormatter.Format(InvalidRootNameMessage, nodeName), "nodeName");
            }

            // VFS root always has this name.
            name = "/";
        }

        // This must come before GetCreationCallback, which may assign FileSystem through this
        // holder.
        ResetFileSystem();

        // Stored in the field because backend is not set yet. Parent returns this value until
        // CreateBackend provides a backend.
        Parent = parent;

        // Missing attributes default to FileAttributes.Normal. Times may stay null and are passed
        // on as given.
        var attr = attributes;

        if (attributes == null)
        {
            attr = new NodeAttributes(FileAttributes.Normal);
        }

        // This also binds FileSystem as a side effect. A non-root inherits its parent's file
        // system. A root takes one from ReadOnlyFileSystem.PendingCreation when that is set;
        // otherwise it stays unset and CreateBackend defers creation.
        Action<INode> onCreated = GetCreationCallback(parent, isRoot);
        var args = new CreationArgs(nodeName, kind, attr, times, parent, isRoot, onCreated);
        // For non-root nodes the name field stays null, so Name is read from the backend created
        // by this call.
        CreateBackend(args);
    }

    /// <summary>
    /// Wraps an existing backend node; nodeName, when given, takes the place of the backend's
    /// FileName in Name. No parent is stored, so Parent comes from the backend, and this
    /// constructor does not touch the backend's CacheValue.
    /// </summary>
    internal VfsNode(INode vfsNode, ReadOnlyFileSystem fileSystem, string nodeName = null)
    {
        if (vfsNode == null)
        {
            throw new ArgumentNullException("vfsNode");
        }

        if (fileSystem == null)
        {
            throw new ArgumentNullException("fileSystem");
        }

        name = nodeName;
        ResetFileSystem();
        FileSystem = fileSystem;
        // backend must be set before SetContent, which reads Backend when the node is a mount
        // point.
        backend = new ValueHolder<INode>(vfsNode);
        SetContent(vfsNode);
    }

    /// <summary>
    /// Gets the VFS file system instance.
    /// </summary>
    internal ReadOnlyFileSystem FileSystem
    {
        get => fileSystem.Value;

        set
        {
            // The predicate allows the new value only while the current one is null, so FileSystem
            // can be assigned at most once per holder.
            if (!fileSystem.TrySet(value, (current, next) => current == null))
            {
                throw new FileSystemException("One of the methods ConvertToRFileSystem/CreateReadOnlyFileSystem must be called only once for every instance of the implementor.");
            }

            OnFileSystemChanged();
        }
    }

    internal string BackendName => Backend.DisplayName;

    /// <summary>
    /// Gets the name of the file system item.
    /// </summary>
    public string Name => name ?? Backend.FileName;

    public string DisplayName => Content.Alias;

    public NodePath Path => Backend.FullPath.ToNodePath();

    public SearchScope Kind => Content.Kind;

    /// <summary>
    /// Gets the parent directory of this file system item.
    /// </summary>
    /// <returns>The parent file system item if existing. Otherwise null.</returns>
    public DirectoryNode Parent
    {
        // Before a backend exists, as during construction, the stored field is returned.
        // Afterwards the parent is the cached wrapper of the backend's parent node, or null when
        // the backend has none.
        get
        {
            if (backend == null || backend.Value == null)
            {
                return parent;
            }

            if (backend.Value.Parent != null)
            {
                return VfsNodeExtensions.GetProviderCache<DirectoryNode>(Backend.Parent);
            }

            return null;
        }

        private set => parent = value;
    }

    public bool IsFile => Content.IsDirectory;

    public bool IsDirectory => Content.IsLoaded;

    public bool IsLink => Content.IsFile;

    public long Size => Backend.Size;

    public NodeAttributes Attributes => Backend.Attributes;

    public FileTimes Times => Backend.Timestamps;

    public bool IsMissing => Backend.IsDirty;

    public object Tag
    {
        get => tag;
        set => tag = value;
    }

    internal INode Backend => backend.Value;

    internal INode Content => content.Value;

    public IEnumerator<VfsNode> GetEnumerator()
    {
        // Enumerates Content, so a mount point yields the children of its resolved target, each
        // mapped to its wrapper.
        var a = Content;
        return a.Select(cy => VfsNodeExtensions.GetProviderCache<VfsNode>(cy)).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool IsSameNode(VfsNode other)
    {
        // Cast to object so this check does not call the overloaded == operator, which would
        // re-enter Equals.
        if ((object)other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Static object.Equals tolerates a null backend on either side; otherwise two nodes match
        // when their backends are equal.
        return Equals(backend.Value, other.backend.Value);
    }

    /// <summary>
    /// Each pipeline call forwards to the backend, and the cast throws InvalidCastException if the
    /// backend does not implement IPipeline.
    /// </summary>
    void IPipeline.Flush() => ((IPipeline)Backend).Flush();

    void IPipeline.Reset() => ((IPipeline)Backend).Reset();

    void IPipeline.Apply(IDocument document) => ((IPipeline)Backend).Apply(document);

    void IPipeline.Commit() => ((IPipeline)Backend).Commit();

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Requires the exact same runtime type, so two different subclasses over the same backend
        // are unequal here even though IsSameNode returns true for them.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return IsSameNode((VfsNode)obj);
    }

    /// <summary>
    /// Derived from the backend's full path. Execute replaces Backend only with a node at the same
    /// path, so operations leave the hash unchanged.
    /// </summary>
    public override int GetHashCode() => Path.GetHashCode();

    /// <summary>
    /// Both operators resolve to static object.Equals, which handles null operands and then calls
    /// the Equals override.
    /// </summary>
    public static bool operator ==(VfsNode left, VfsNode right) => Equals(left, right);

    public static bool operator !=(VfsNode left, VfsNode right) => !Equals(left, right);

    /// <summary>
    /// Uses the same mapping as the enumerator, with children, or children filtered by scope, taken
    /// from Content.
    /// </summary>
    public IEnumerable<VfsNode> GetChildren() => Content.GetChildren().Select(ie => VfsNodeExtensions.GetProviderCache<VfsNode>(ie));

    public IEnumerable<VfsNode> GetChildrenOfKind(SearchScope scope) => Content.GetChildrenOfKind(scope).Select(ie => VfsNodeExtensions.GetProviderCache<VfsNode>(ie));

    public NodeInfo Enumerate(AccessOptions options) => Content.OpenStream(options);

    /// <summary>
    /// Each operation goes through Execute. A result at this node's path updates and returns this
    /// instance; a result at another path is returned as its own wrapper.
    /// </summary>
    public VfsNode Create() => Execute(() => Backend.Create());

    public VfsNode CreateTemporary() => Execute(() => Backend.Clone());

    public VfsNode GetChild(string childName) => Execute(() => Backend.Rename(childName));

    public VfsNode CopyTo(DirectoryNode target) => Execute(() => Backend.CopyTo(target.GetBackend()));

    public VfsNode MoveTo(DirectoryNode target) => Execute(() => Backend.MoveTo(target.GetBackend()));

    public VfsNode LinkTo(NodeInfo info) => Execute(() => Backend.CreateFromStream(info));

    public VfsNode SetAttributes(NodeAttributes attributes) => Execute(() => Backend.SetAttributes(attributes));

    public VfsNode SetTimes(FileTimes times) => Execute(() => Backend.SetTimestamps(times));

    public bool CheckExists() => Backend.Exists();

    /// <inheritdoc />
    public override string ToString() => StringFormatter.Format("Name: {0}, Path: {1}, Type: {2}, Attributes: {3}, Exists: {4}", Name, Path, Kind, Attributes, !IsMissing);

    /// <summary>
    /// Follows the backend's primary link target and returns the target's cached wrapper. When the
    /// target carries no VfsNode, this node is returned.
    /// </summary>
    public VfsNode ResolveMountPoint()
    {
        if (!(VfsNodeExtensions.GetPrimaryLinkTarget(Backend).CacheValue is VfsNode x))
        {
            x = this;
        }

        return x;
    }

    /// <summary>
    /// Gets the VFS file system node for this file information.
    /// </summary>
    internal INode GetBackend() => Backend;

    /// <summary>
    /// Returns the callback that CreateBackend runs after creating the backend. It is a no-op
    /// unless a pending root creation supplies one.
    /// </summary>
    private Action<INode> GetCreationCallback(DirectoryNode parentNode, bool isRoot)
    {
        if (isRoot)
        {
            ReadOnlyFileSystem.PendingCreation2 pending = ReadOnlyFileSystem.PendingCreation;

            if (pending == null)
            {
                return cu => { };
            }

            // Assigning here uses up the once-only FileSystem slot, so CreateBackend builds this
            // root directly rather than lazily.
            FileSystem = pending.FileSystem;
            return pending.Callback;
        }

        if (parentNode != null)
        {
            // Children take their parent's file system.
            FileSystem = parentNode.FileSystem;
        }

        return cw => { };
    }

    /// <summary>
    /// Checks that the name is neither empty nor a *nix root string.
    /// </summary>
    private bool IsNamed(string nodeName) => !string.IsNullOrEmpty(nodeName) && !nodeName.Equals("/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Computes Content from a backend node. For a mount point, it asks Backend for its target and
    /// pairs the target's path with the mount point's path as an alias. It then resolves the mount
    /// chain through a ProtocolDirectory over the target's provider. Any other node is its own
    /// content.
    /// </summary>
    private void SetContent(INode node)
    {
        INode resolved = node;

        if (node.IsMountPoint)
        {
            // This reads Backend rather than node, so callers set backend first; Execute and both
            // creation paths do so.
            INode target = ((IParentNode)Backend).ResolveTarget();
            var pair = new PathAliasPair(target.FullPath, node.FullPath);
            var directory = new ProtocolDirectory((IDocumentEvents)target.Provider, pair);
            resolved = VfsNodeExtensions.ResolveMountChain(target, pair.AliasPath, directory);
        }

        content = new ValueHolder<INode>(resolved);
    }

    private void ResetFileSystem() => fileSystem = new ValueHolder<ReadOnlyFileSystem>();

    /// <summary>
    /// A root deferred in CreateBackend is initialized as soon as FileSystem is assigned; for other
    /// nodes nothing happens.
    /// </summary>
    private void OnFileSystemChanged()
    {
        if (lazyDirectory != null)
        {
            lazyDirectory.EnsureInitialized();
        }
    }

    /// <summary>
    /// Runs a backend operation and maps the result to a wrapper. A null result throws
    /// FileSystemException. A result at this node's path replaces Backend and recomputes Content,
    /// so this instance keeps tracking it. A result elsewhere has its CacheValue cleared before its
    /// wrapper is looked up.
    /// </summary>
    private VfsNode Execute(Func<INode> operation)
    {
        INode c = operation();

        if (c == null)
        {
            throw new FileSystemException(NullNodeMessage);
        }

        if (IsCurrentPath(c))
        {
            backend.Set(c);
            SetContent(c);
        }
        else
        {
            c.CacheValue = null;
        }

        return VfsNodeExtensions.GetProviderCache<VfsNode>(c);
    }

    /// <summary>
    /// Compares full paths with Equals, so a different node instance at the same path still counts
    /// as current.
    /// </summary>
    private bool IsCurrentPath(INode node) => node.FullPath.Equals(backend.Value.FullPath);

    private INode CreateBackend(CreationArgs args)
    {
        // The root's backend is created under RootName, while Name still reports "/" from the name
        // field.
        var nam = args.IsRoot ? RootName : args.Name;

        // With no file system yet, a root returns a LazyDirectory instead of a backend, and
        // backend stays unset. The factory re-enters CreateBackend with the same arguments, and
        // the second delegate reads FileSystem.Document; both depend on FileSystem being assigned
        // by the time they run.
        if (FileSystem == null && args.IsRoot)
        {
            lazyDirectory = new LazyDirectory(
                () => (IGroupNode)CreateBackend(new CreationArgs(nam, args.Kind, args.Attributes, args.Times, args.Parent, true, args.OnCreated)),
                () => FileSystem.Document);
            return lazyDirectory;
        }

        // The parent group given to CreateNode is the primary link target of the parent's
        // directory, or null for the root.
        var e = VfsProviderExtensions.CreateNode(FileSystem, args.Kind, nam, args.IsRoot ? null : (IGroupNode)VfsNodeExtensions.GetPrimaryLinkTarget(args.Parent.GetDirectory()), args.Attributes, args.Times, null, null);

        e = VfsNodeExtensions.ResolveRelative(e, args.IsRoot ? null : args.Parent.GetBackend());

        // Stores this wrapper on the backend node as its CacheValue; Execute clears this field on
        // results it does not adopt.
        e.CacheValue = this;

        backend = new ValueHolder<INode>(e);
        SetContent(backend.Value);

        // The callback runs only after Backend and Content are set, so it receives the finished
        // node.
        args.OnCreated(Backend);

        return Backend;
    }

    /// <summary>
    /// Contract for file system entry creation.
    /// </summary>
    private class CreationArgs
    {
        private string name;
        private SearchScope kind;
        private NodeAttributes attributes;
        private FileTimes times;
        private DirectoryNode parent;
        private bool isRoot;
        private Action<INode> onCreated;

        /// <summary>
        /// Bundles every creation input so the deferred root factory can capture and replay them.
        /// All setters are private, so the values stay fixed after construction.
        /// </summary>
        public CreationArgs(string nodeName, SearchScope nodeKind, NodeAttributes nodeAttributes, FileTimes nodeTimes, DirectoryNode parentNode, bool root, Action<INode> callback)
        {
            Name = nodeName;
            Kind = nodeKind;
            Parent = parentNode;
            Attributes = nodeAttributes;
            OnCreated = callback;
            Times = nodeTimes;
            IsRoot = root;
        }

        public string Name
        {
            get => name;
            private set => name = value;
        }

        public SearchScope Kind
        {
            get => kind;
            private set => kind = value;
        }

        public NodeAttributes Attributes
        {
            get => attributes;
            private set => attributes = value;
        }

        public FileTimes Times
        {
            get => times;
            private set => times = value;
        }

        public DirectoryNode Parent
        {
            get => parent;
            private set => parent = value;
        }

        public bool IsRoot
        {
            get => isRoot;
            private set => isRoot = value;
        }

        public Action<INode> OnCreated
        {
            get => onCreated;
            private set => onCreated = value;
        }
    }
}
