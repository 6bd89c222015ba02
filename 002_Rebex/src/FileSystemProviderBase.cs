using Rebex.IO.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Rebex.Utils.Functional;

/// <summary>
/// Base class for virtual file system providers.
/// </summary>
internal abstract class VfsProviderBase : FileSystemBase2, IDisposable
{
    private const string GetAttributesKey = "GetAttributes";
    private const string GetDateTimeInfoKey = "GetDateTimeInfo";
    private const string GetChildrenKey = "GetChildrenForNode";
    private const string ExistsKey = "Exists";
    private const string GetLengthKey = "GetLength";
    private const string GetContentKey = "GetContent";

    /// <summary>
    /// Initializes a new instance of the <see cref="VfsProviderBase"/> class.
    /// </summary>
    protected VfsProviderBase() : this(ProviderOptions.Default)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VfsProviderBase"/> class.
    /// </summary>
    /// <param name="options">The file system options.</param>
    protected VfsProviderBase(ProviderOptions options) : this((Lazy<NodeScope>)null)
    {
        // A null argument falls back first to the default options and then to the context
        // settings.
        options = options ?? ProviderOptions.Default ?? contextLazy.Value.Settings;
        this.resolvedOptions = options.Clone();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VfsProviderBase"/> class.
    /// </summary>
    /// <param name="valueFactory">The lazily created file system context.</param>
    internal VfsProviderBase(Lazy<NodeScope> valueFactory)
    {
        // This validation and the licence check run before any field is set, so a failure leaves
        // no partly built provider.
        ArgumentValidator.Enter();
        try
        {
            LicenseChecker.Verify(ProductInfoFactory.Create());
        }
        catch (LicenseException ex)
        {
            // Only the message is kept; the original LicenseException is not attached as the
            // inner exception.
            throw new FileSystemException(ex.Message);
        }

        rootFactory = new Func<FileNode>(CreateRoot);
        // Memoizing makes CreateRoot run at most once per provider, so every caller shares one
        // root directory.
        rootFactory = FuncUtils.Memoize(rootFactory);
        this.root = null;
        Func<NodeScope> func = new Func<NodeScope>(CreateFileSystem);
        // The context factory is memoized as well as wrapped in a Lazy, so CreateFileSystem runs at
        // most once even outside the Lazy.
        func = FuncUtils.Memoize(func);
        // A context factory passed in by the caller replaces the one built from CreateFileSystem.
        contextLazy = valueFactory ?? CreateLazy(func);
    }

    #region Fields

    private static readonly IVfsFactory nameGenerator = new NodeRegistry();

    private readonly Func<FileNode> rootFactory;
    private readonly Lazy<NodeScope> contextLazy;
    private readonly ProviderOptions resolvedOptions;
    private Attachment root;
    private DelegatingNode.FunctionMapping hooks;

    #endregion

    #region Abstract members

    protected abstract FileTimes ReadDateTimeInfo(VfsNode2 node);

    protected abstract VfsNode2 CreateItem(string name, FileNode parent);

    protected abstract IEnumerable<VfsNode2> EnumerateChildren(FileNode parent, NodeKind scope);

    protected abstract bool ItemExists(VirtualPath path, NodeKind scope);

    protected abstract long GetItemLength(VfsNode2 node);

    protected abstract FileContent OpenItemContent(VfsNode2 node, AccessOptions options);

    #endregion

    #region Properties

    /// <summary>
    /// Gets the filesystem options this file system was created with.
    /// </summary>
    public ProviderOptions Settings => GetContext().Settings;

    /// <summary>
    /// Gets the root directory node of this file system.
    /// </summary>
    public FileNode RootNode => contextLazy.Value.GetRootNode();

    /// <summary>
    /// Gets the filesystem options used for this file system.
    /// </summary>
    protected ProviderOptions Options => resolvedOptions;

    /// <summary>
    /// Gets or sets the node hooks.
    /// </summary>
    internal DelegatingNode.FunctionMapping Hooks
    {
        get => hooks;
        set => hooks = value;
    }

    /// <summary>
    /// Gets the root value factory function.
    /// </summary>
    internal Func<FileNode> RootFactory => rootFactory;

    /// <summary>
    /// Gets a value determining whether the file system context has been created.
    /// </summary>
    internal bool IsContextCreated => ContextLazy.IsValueCreated;

    /// <summary>
    /// Gets a <see cref="Action{T}"/> that sets the root node of this file system.
    /// </summary>
    internal Action<VfsNode> RootSetter => node =>
    {
        // A null root is rejected; a node that is not an Attachment fails at the cast below.
        if (node == null)
            throw new ArgumentException("root");
        root = (Attachment)node;
    };

    /// <summary>
    /// Gets the lazily created file system context.
    /// </summary>
    internal Lazy<NodeScope> ContextLazy => contextLazy;

    #endregion

    #region Methods

    internal NodeScope GetContext() => ContextLazy.Value;

    public void Dispose() => Dispose(true);

    protected virtual void Dispose(bool disposing)
    {
    }

    internal override object GetPart(Type type)
    {
        // The context is the single part this provider holds.
        NodeScope context = GetContext();
        return type.IsInstanceOfType(context) ? context : null;
    }

    /// <summary>
    /// Gets an object that represents the specified file or directory.
    /// </summary>
    /// <param name="path">The normalized, absolute path to the file or directory of interest.</param>
    /// <returns></returns>
    public FileSystemBase2 OpenNode(VirtualPath path)
    {
        NodeScope entry = GetContext().OpenDirectory(path);
        // The directory is opened right away; the Lazy only hands back that already opened
        // instance.
        Lazy<NodeScope> valueFactory = new Lazy<NodeScope>(() => entry);
        return new LazyProviderWrapper(valueFactory);
    }

    #endregion

    #region Static methods

    /// <summary>
    /// ExecutionAndPublication lets only one thread run the factory; other threads wait and receive
    /// the same instance.
    /// </summary>
    private static Lazy<NodeScope> CreateLazy(Func<NodeScope> valueFactory) => new Lazy<NodeScope>(valueFactory, LazyThreadSafetyMode.ExecutionAndPublication);

    private static IPropertyStore GetLinkTarget(VfsNode node) => ((ExtendedNode)node).CacheStore;

    #endregion

    #region Provider members

    internal virtual string GetName() => nameGenerator.GetUniqueName<VfsProviderBase>(this);

    /// <summary>
    /// Gets file or directory attributes for the node that represents the specified file or directory.
    /// </summary>
    /// <param name="node">The node that represents the file or directory of interest.</param>
    /// <returns></returns>
    protected virtual NodeAttributes GetItemAttributes(VfsNode2 node) => node.Attributes;

    /// <summary>
    /// Creates a directory node with the specified name and parent.
    /// </summary>
    /// <param name="name">The name of the directory.</param>
    /// <param name="parent">The parent directory.</param>
    /// <returns></returns>
    protected virtual FileNode CreateFolder(string name, FileNode parent) => new FileNode(name, parent, null, null);

    protected FileContent LoadFromStream(Stream stream) => CreateContent(stream);

    /// <summary>
    /// Creates a file node with the specified name and parent.
    /// </summary>
    /// <param name="name">The name of the file.</param>
    /// <param name="parent">The parent directory.</param>
    /// <returns></returns>
    protected virtual DirectoryNodeHandler CreateFile(string name, FileNode parent) => new DirectoryNodeHandler(name, parent, null, null);

    /// <summary>
    /// Creates the root directory node.
    /// </summary>
    /// <returns></returns>
    internal virtual FileNode CreateRoot() => this.CreateFolder("/", null);

    internal virtual FileContent CreateContent(Stream stream) => FileContent.FromStream(stream);

    /// <summary>
    /// Returns a <see cref="NodeScope"/> object for the current file system.
    /// </summary>
    /// <returns></returns>
    internal virtual NodeScope CreateFileSystem() => NodeScope.Create(this, resolvedOptions);

    /// <summary>
    /// Builds the root node, applies the callback builders and refreshes the resulting context.
    /// </summary>
    /// <param name="callbackBuilders">Callback builders.</param>
    /// <returns></returns>
    internal INodeContainer ApplyFilters(params Func<INodeContainer, INodeContainer>[] callbackBuilders)
    {
        // Hooks must be assigned before the DelegatingNode is built, because that node receives
        // the mapping at construction.
        Hooks = CreateCallbacks();
        SessionOptions executionOptions = new SessionOptions()
        {
            Verbose = true,
            Mode = MountMode.ReadWrite,
            Recursive = Options.scw,
        };
        INodeContainer target = new DelegatingNode(GetName(), executionOptions, Hooks);
        // Builders wrap in array order, so the first builder wraps the target directly and the
        // last one becomes the outermost layer.
        INodeContainer result = callbackBuilders.Aggregate(target, (current, builder) => builder(current));
        result = VfsProviderExtensions2.WrapVfsProvider(Options, result);
        // Refresh runs on the outermost wrapper when it is a script context; otherwise it falls
        // back to the inner DelegatingNode.
        IIdentified context = result as IIdentified ?? (IIdentified)target;
        context.MarkDisposed();
        return result;
    }

    /// <summary>
    /// Creates the hooks through which nodes query this file system.
    /// </summary>
    /// <returns></returns>
    internal virtual DelegatingNode.FunctionMapping CreateCallbacks()
    {
        DelegatingNode.FunctionMapping mapping = new DelegatingNode.FunctionMapping()
        {
            ReadAttributesFunc = GetAttributesForNode,
            ReadInfoFunc = GetDateTimeInfoForNode,
            CreateNamedNodeFunc = FindChild,
            EnumerateChildrenFunc = GetChildrenForNode,
            IsDirectoryNodeFunc = NodeExists,
            GetNodeSizeFunc = RecursionGuards.WithRecursionGuardKey<long>(GetLengthForNode, GetLengthKey),
            GetAccessFunc = GetContentForNode,
            GetRootPathFunc = GetRoot,
            CreateAttributeFunc = CreateFolderNode,
            CreateAttachmentFunc = CreateFileNode,
            CreateLinkNodeFunc = (name, parent, store) => VfsProviderExtensions.CreateNode(parent.Provider, NodeKind.Link, name, parent, new NodeAttributes(FileAttributes.Normal), null, store, null) as DirectoryNode,
        };
        // Disposal of the mapping is tied to this provider's recursion breaker.
        mapping.DisposeAction = CreateDisposeAction();
        return mapping;
    }

    private Action CreateDisposeAction() => RecursionBreakerExtensions.ToDisposeAction(this);

    private NodeAttributes GetAttributesForNode(VfsNode node)
    {
        // If this lookup re-enters itself for the same node, the guard stops the recursion and
        // returns the attribute value stored on the link target instead of asking the provider
        // again.
        return RecursionGuards.WithRecursionGuardFallback<NodeAttributes>(
            _ => GetItemAttributes(VfsNodeExtensions.GetCachedFor<VfsNode2>(node)),
            GetAttributesKey,
            () => GetLinkTarget(node).ReadExtendedProperty<NodeAttributes>(node, "___Rebex.Vfs_Attributes___")).Invoke(node);
    }

    private FileTimes GetDateTimeInfoForNode(VfsNode node)
    {
        // Same guard as for attributes: on re-entry the stored date and time values are read from
        // the link target rather than from ReadDateTimeInfo.
        return RecursionGuards.WithRecursionGuardFallback<FileTimes>(
            _ => ReadDateTimeInfo(VfsNodeExtensions.GetCachedFor<VfsNode2>(node)),
            GetDateTimeInfoKey,
            () => GetLinkTarget(node).ReadExtendedProperty<FileTimes>(node, "___Rebex.Vfs____DateTimeInfo")).Invoke(node);
    }

    private VfsNode FindChild(string name, Attachment parent) => ItemFactory.ToVfsNode(this.CreateItem(name, VfsNodeExtensions.GetCachedFor<FileNode>(parent)));

    private IEnumerable<VfsNode> GetChildrenForNode(Attachment parent, NodeKind scope)
    {
        // The children are copied to an array inside the guard, so EnumerateChildren is fully
        // enumerated while the re-entry key is held, not later by the caller.
        return RecursionGuards.WithRecursionGuardKey<VfsNode[]>(
            _ => EnumerateChildren(VfsNodeExtensions.GetCachedFor<FileNode>(parent), scope).Select(child => child.GetVfsNode()).ToArray(),
            GetChildrenKey).Invoke(parent);
    }

    private bool NodeExists(VfsNode node)
    {
        return RecursionGuards.WithRecursionGuardKey<bool>(_ =>
        {
            // A node that is already loaded counts as existing without asking the back end, and a
            // mount point is always reported as not existing; only other nodes reach ItemExists.
            if (node.IsLazy)
                return true;
            if (node.IsLink)
                return false;
            return ItemExists(node.Path.GetInfo(), node.Kind);
        }, ExistsKey).Invoke(node);
    }

    private long GetLengthForNode(VfsNode node)
    {
        // Directories report a length of 0 unless the option allows a real size, so GetItemLength
        // is asked only for files or when that option is on.
        if (node.IsDirectory && !Settings.ReportDirectoryLength)
            return 0L;

        return this.GetItemLength(VfsNodeExtensions.GetCachedFor<VfsNode2>(node));
    }

    private FileContent GetContentForNode(VfsNode node, AccessOptions options)
    {
        return RecursionGuards.WithRecursionGuardKey<FileContent>(_ =>
        {
            VfsNode2 entry = VfsNodeExtensions.GetCachedFor<VfsNode2>(node);
            FileContent info;
            // Directories get an empty result unless the option allows content, so OpenItemContent
            // is not called for them in that case.
            if (node.IsDirectory && !Settings.AllowReadOnlyChanges)
            {
                info = FileContent.Empty();
            }
            else
            {
                info = OpenItemContent(entry, options);
            }

            // A result with no back end reference gets the entry's own back end, so callers always
            // receive one, even from an empty directory result.
            if (info.Node == null)
                info.Node = entry.GetVfsNode();
            return info;
        }, GetContentKey).Invoke(node);
    }

    private Attachment GetRoot()
    {
        // A root set through RootSetter takes precedence; otherwise the memoized factory builds
        // the root once and every later call reuses it.
        return root ?? rootFactory.Invoke().ResolveTarget();
    }

    private Attachment CreateFolderNode(string name, Attachment parent, PropertyStore store) => this.CreateFolder(name, VfsNodeExtensions.GetCachedFor<FileNode>(parent)).ResolveTarget();

    private DirectoryHandle CreateFileNode(string name, Attachment parent, PropertyStore store) => this.CreateFile(name, VfsNodeExtensions.GetCachedFor<FileNode>(parent)).GetItem();

    #endregion
}
