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
internal abstract class FileSystemProviderBase : EntryFilter
{
    private const string GetAttributesKey = "GetAttributes";
    private const string GetDateTimeInfoKey = "GetDateTimeInfo";
    private const string GetChildrenKey = "GetChildrenForNode";
    private const string ExistsKey = "Exists";
    private const string GetLengthKey = "GetLength";
    private const string GetContentKey = "GetContent";

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemProviderBase"/> class.
    /// </summary>
    protected FileSystemProviderBase() : this(ProfileSet.sdb)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemProviderBase"/> class.
    /// </summary>
    /// <param name="options">The file system options.</param>
    protected FileSystemProviderBase(ProfileSet options) : this((Lazy<ReadOnlyFileSystem>)null)
    {
        // A null argument falls back first to the default options and then to the context
        // settings.
        options = options ?? ProfileSet.sdb ?? contextLazy.Value.Settings;
        this.resolvedOptions = options.dpk();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemProviderBase"/> class.
    /// </summary>
    /// <param name="valueFactory">The lazily created file system context.</param>
    internal FileSystemProviderBase(Lazy<ReadOnlyFileSystem> valueFactory)
    {
        // This validation and the build info registration run before any field is set, so a
        // failure leaves no partly built provider.
        ArgumentValidator.ujk();
        try
        {
            AlgorithmResolver.btc(BuildInfoFactory.CreateFileSystemBuildInfo());
        }
        catch (InitializationException ex)
        {
            // Only the message is kept; the original InitializationException is not attached as
            // the inner exception.
            throw new FileSystemException(ex.Message);
        }

        rootFactory = new Func<DirectoryNode>(CreateRoot);
        // Memoizing makes CreateRoot run at most once per provider, so every caller shares one
        // root directory.
        rootFactory = FuncUtils.Memoize(rootFactory);
        this.root = null;
        Func<ReadOnlyFileSystem> func = new Func<ReadOnlyFileSystem>(CreateContext);
        // The context factory is memoized as well as wrapped in a Lazy, so CreateContext runs at
        // most once even outside the Lazy.
        func = FuncUtils.Memoize(func);
        // A context factory passed in by the caller replaces the one built from CreateContext.
        contextLazy = valueFactory ?? CreateLazy(func);
    }

    #region Fields

    private static readonly ITextFormatter2 nameGenerator = new ProtocolNameGenerator();

    private readonly Func<DirectoryNode> rootFactory;
    private readonly Lazy<ReadOnlyFileSystem> contextLazy;
    private readonly ProfileSet resolvedOptions;
    private IGroupNode root;
    private DelegatingNode.FunctionMapping hooks;

    #endregion

    #region Abstract members

    protected abstract FileTimes GetDateTimeInfoCore(VfsNode node);

    protected abstract VfsNode CreateEntryCore(string name, DirectoryNode parent);

    protected abstract IEnumerable<VfsNode> GetChildrenCore(DirectoryNode parent, SearchScope scope);

    protected abstract bool ExistsCore(NodePath path, SearchScope scope);

    protected abstract long GetLengthCore(VfsNode node);

    protected abstract NodeInfo GetContentCore(VfsNode node, AccessOptions options);

    #endregion

    #region Properties

    /// <summary>
    /// Gets the filesystem options this file system was created with.
    /// </summary>
    public ProfileSet Options => GetContext().Settings;

    /// <summary>
    /// Gets the root directory node of this file system.
    /// </summary>
    public DirectoryNode RootNode => contextLazy.Value.GetRootDirectory();

    /// <summary>
    /// Gets the filesystem options used for this file system.
    /// </summary>
    protected ProfileSet ResolvedOptions => resolvedOptions;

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
    internal Func<DirectoryNode> RootFactory => rootFactory;

    /// <summary>
    /// Gets a value determining whether the file system context has been created.
    /// </summary>
    internal bool IsContextCreated => ContextLazy.IsValueCreated;

    /// <summary>
    /// Gets a <see cref="Action{T}"/> that sets the root node of this file system.
    /// </summary>
    internal Action<INode> RootSetter => node =>
    {
        // A null root is rejected; a node that is not an IGroupNode fails at the cast below.
        if (node == null)
            throw new ArgumentException("root");
        root = (IGroupNode)node;
    };

    /// <summary>
    /// Gets the lazily created file system context.
    /// </summary>
    internal Lazy<ReadOnlyFileSystem> ContextLazy => contextLazy;

    #endregion

    #region Methods

    internal ReadOnlyFileSystem GetContext() => ContextLazy.Value;

    internal override IEnumerable<IObjectFactory2> EnumerateNodes()
    {
        // The context is the single node this provider yields.
        yield return GetContext();
    }

    /// <summary>
    /// Gets an object that represents the specified file or directory.
    /// </summary>
    /// <param name="path">The normalized, absolute path to the file or directory of interest.</param>
    /// <returns></returns>
    public sealed override EntryFilter OpenNode(NodePath path)
    {
        ReadOnlyFileSystem entry = GetContext().OpenDirectory(path);
        // The directory is opened right away; the Lazy only hands back that already opened
        // instance.
        Lazy<ReadOnlyFileSystem> valueFactory = new Lazy<ReadOnlyFileSystem>(() => entry);
        return new LazyFileSystem(valueFactory);
    }

    #endregion

    #region Static methods

    /// <summary>
    /// ExecutionAndPublication lets only one thread run the factory; other threads wait and receive
    /// the same instance.
    /// </summary>
    private static Lazy<ReadOnlyFileSystem> CreateLazy(Func<ReadOnlyFileSystem> valueFactory) => new Lazy<ReadOnlyFileSystem>(valueFactory, LazyThreadSafetyMode.ExecutionAndPublication);

    private static IGenericAccessor GetLinkTarget(INode node) => ((INodeBuilder)node).LinkTarget;

    #endregion

    #region Provider members

    internal virtual string GetName() => nameGenerator.GenerateName<FileSystemProviderBase>(this);

    /// <summary>
    /// Gets file or directory attributes for the node that represents the specified file or directory.
    /// </summary>
    /// <param name="node">The node that represents the file or directory of interest.</param>
    /// <returns></returns>
    protected virtual NodeAttributes ReadAttributes(VfsNode node) => node.Attributes;

    /// <summary>
    /// Creates a directory node with the specified name and parent.
    /// </summary>
    /// <param name="name">The name of the directory.</param>
    /// <param name="parent">The parent directory.</param>
    /// <returns></returns>
    protected virtual DirectoryNode CreateFolder(string name, DirectoryNode parent) => new DirectoryNode(name, parent, null, null);

    protected NodeInfo LoadFromStream(Stream stream) => ParseStream(stream);

    /// <summary>
    /// Creates a file node with the specified name and parent.
    /// </summary>
    /// <param name="name">The name of the file.</param>
    /// <param name="parent">The parent directory.</param>
    /// <returns></returns>
    protected virtual FileNode CreateFile(string name, DirectoryNode parent) => new FileNode(name, parent, null, null);

    /// <summary>
    /// Creates the root directory node.
    /// </summary>
    /// <returns></returns>
    internal virtual DirectoryNode CreateRoot() => this.CreateFolder("/", null);

    internal virtual NodeInfo ParseStream(Stream stream) => NodeInfo.kto(stream);

    /// <summary>
    /// Returns a <see cref="ReadOnlyFileSystem"/> object for the current file system.
    /// </summary>
    /// <returns></returns>
    internal virtual ReadOnlyFileSystem CreateContext() => ReadOnlyFileSystem.Create4(this, resolvedOptions);

    /// <summary>
    /// Builds the root node, applies the callback builders and refreshes the resulting context.
    /// </summary>
    /// <param name="callbackBuilders">Callback builders.</param>
    /// <returns></returns>
    internal IDocumentEvents ApplyFilters(params Func<IDocumentEvents, IDocumentEvents>[] callbackBuilders)
    {
        // Hooks must be assigned before the DelegatingNode is built, because that node receives
        // the mapping at construction.
        Hooks = CreateHooks();
        ProcessingOptions executionOptions = new ProcessingOptions()
        {
            Verbose = true,
            DefaultFlags = LookupMode.hvx,
            LogErrors = ResolvedOptions.scw,
        };
        IDocumentEvents target = new DelegatingNode(GetName(), executionOptions, Hooks);
        // Builders wrap in array order, so the first builder wraps the target directly and the
        // last one becomes the outermost layer.
        IDocumentEvents result = callbackBuilders.Aggregate(target, (current, builder) => builder(current));
        result = ProviderExtensions.ResolveRoot(ResolvedOptions, result);
        // Refresh runs on the outermost wrapper when it is a script context; otherwise it falls
        // back to the inner DelegatingNode.
        IScriptContext context = result as IScriptContext ?? (IScriptContext)target;
        context.Refresh();
        return result;
    }

    /// <summary>
    /// Creates the hooks through which nodes query this file system.
    /// </summary>
    /// <returns></returns>
    internal virtual DelegatingNode.FunctionMapping CreateHooks()
    {
        DelegatingNode.FunctionMapping mapping = new DelegatingNode.FunctionMapping()
        {
            GetKind = GetAttributesForNode,
            GetValue = GetDateTimeInfoForNode,
            FindChildByName = FindChild,
            SelectChildren = GetChildrenForNode,
            IsEmpty = NodeExists,
            GetLength = RecursionGuardExtensions.GuardByKey<long>(GetLengthForNode, GetLengthKey),
            GetProperty = GetContentForNode,
            CreateRoot = GetRoot,
            CreateElementFactory = CreateFolderNode,
            CreateAttributeFactory = CreateFileNode,
            CreateTextFactory = (name, parent, store) => VfsProviderExtensions.CreateNode(parent.Provider, SearchScope.tna, name, parent, new NodeAttributes(FileAttributes.Normal), null, store, null) as IParentNode,
        };
        // Disposal of the mapping is tied to this provider's recursion breaker.
        mapping.OnDispose = CreateDisposeAction();
        return mapping;
    }

    private Action CreateDisposeAction() => RecursionBreakerExtensions.ToDisposableAction(this);

    private NodeAttributes GetAttributesForNode(INode node)
    {
        // If this lookup re-enters itself for the same node, the guard stops the recursion and
        // returns the attribute value stored on the link target instead of asking the provider
        // again.
        return RecursionGuardExtensions.GuardWithFallback<NodeAttributes>(
            _ => ReadAttributes(VfsNodeExtensions.GetProviderCache<VfsNode>(node)),
            GetAttributesKey,
            () => GetLinkTarget(node).GetValue<NodeAttributes>(node, "___Rebex.Vfs_Attributes___")).Invoke(node);
    }

    private FileTimes GetDateTimeInfoForNode(INode node)
    {
        // Same guard as for attributes: on re-entry the stored date and time values are read from
        // the link target rather than from GetDateTimeInfoCore.
        return RecursionGuardExtensions.GuardWithFallback<FileTimes>(
            _ => GetDateTimeInfoCore(VfsNodeExtensions.GetProviderCache<VfsNode>(node)),
            GetDateTimeInfoKey,
            () => GetLinkTarget(node).GetValue<FileTimes>(node, "___Rebex.Vfs____DateTimeInfo")).Invoke(node);
    }

    private INode FindChild(string name, IGroupNode parent) => NullSafeExtensions.GetEntryHandle(this.CreateEntryCore(name, VfsNodeExtensions.GetProviderCache<DirectoryNode>(parent)));

    private IEnumerable<INode> GetChildrenForNode(IGroupNode parent, SearchScope scope)
    {
        // The children are copied to an array inside the guard, so GetChildrenCore is fully
        // enumerated while the re-entry key is held, not later by the caller.
        return RecursionGuardExtensions.GuardByKey<INode[]>(
            _ => GetChildrenCore(VfsNodeExtensions.GetProviderCache<DirectoryNode>(parent), scope).Select(child => child.GetBackend()).ToArray(),
            GetChildrenKey).Invoke(parent);
    }

    private bool NodeExists(INode node)
    {
        return RecursionGuardExtensions.GuardByKey<bool>(_ =>
        {
            // A node that is already loaded counts as existing without asking the back end, and a
            // mount point is always reported as not existing; only other nodes reach ExistsCore.
            if (node.IsLoaded)
                return true;
            if (node.IsMountPoint)
                return false;
            return ExistsCore(node.FullPath.efs(), node.Kind);
        }, ExistsKey).Invoke(node);
    }

    private long GetLengthForNode(INode node)
    {
        // Directories report a length of 0 unless the option allows a real size, so GetLengthCore
        // is asked only for files or when that option is on.
        if (node.IsDirectory && !Options.scv)
            return 0L;

        return this.GetLengthCore(VfsNodeExtensions.GetProviderCache<VfsNode>(node));
    }

    private NodeInfo GetContentForNode(INode node, AccessOptions options)
    {
        return RecursionGuardExtensions.GuardByKey<NodeInfo>(_ =>
        {
            VfsNode entry = VfsNodeExtensions.GetProviderCache<VfsNode>(node);
            NodeInfo info;
            // Directories get an empty result unless the option allows content, so GetContentCore
            // is not called for them in that case.
            if (node.IsDirectory && !Options.scx)
            {
                info = NodeInfo.ktq();
            }
            else
            {
                info = GetContentCore(entry, options);
            }

            // A result with no back end reference gets the entry's own back end, so callers always
            // receive one, even from an empty directory result.
            if (info.akr == null)
                info.akr = entry.GetBackend();
            return info;
        }, GetContentKey).Invoke(node);
    }

    private IGroupNode GetRoot()
    {
        // A root set through RootSetter takes precedence; otherwise the memoized factory builds
        // the root once and every later call reuses it.
        return root ?? rootFactory.Invoke().GetDirectory();
    }

    private IGroupNode CreateFolderNode(string name, IGroupNode parent, NodeAttributeStore store) => this.CreateFolder(name, VfsNodeExtensions.GetProviderCache<DirectoryNode>(parent)).GetDirectory();

    private FileHandle CreateFileNode(string name, IGroupNode parent, NodeAttributeStore store) => this.CreateFile(name, VfsNodeExtensions.GetProviderCache<DirectoryNode>(parent)).GetFile();

    #endregion
}
