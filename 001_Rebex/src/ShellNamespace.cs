using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// The "This PC" namespace. It owns a memory root with a link node per provider, and it sends each
/// node or path operation to the provider its resolver picks. Subscriptions are repeated on every
/// child container, so this class never raises events itself.
/// </summary>
internal sealed class ShellNamespace : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IIdentified
{
    public const string RootName = "ThisPC";

    /// <summary>
    /// A process-wide instance that uses a DefaultResolver. It is built in the static constructor,
    /// so the first use of the type also registers it with its own NodeRegistry.
    /// </summary>
    private static readonly ShellNamespace _Default;
    private static readonly ValueHolder<IVfsProvider> _Roots;

    private readonly string _Name;
    private bool _Disposed;
    private EventHandlerRegistry _Handlers;
    private INodeContainer _Container;
    private NodeRegistry _Registry;
    private ValueHolder<IFilterStage> _Resolver;
    private ValueHolder<IEnumerable<INodeContainer>> _ChildContainers;
    private FlagHolder _Options;

    static ShellNamespace()
    {
        _Default = new ShellNamespace();
        _Roots = new ValueHolder<IVfsProvider>();
    }

    /// <summary>
    /// This constructor builds no container, so members that use _Container, such as NodeKind, Tag
    /// and GetPath, cannot be used on an instance made this way.
    /// </summary>
    public ShellNamespace(IFilterStage resolver)
    {
        if (resolver == null)
            throw new ArgumentNullException("resolver");

        Initialize();
        // The name comes from the registry rather than from a protocol name, so each such instance
        // gets a name generated at registration.
        _Name = _Registry.Register(this);
        _Resolver.Set(resolver);
    }

    public ShellNamespace(string protocolName, IFilterStage resolver, FlagHolder options = null)
    {
        // Options is set before the argument checks, because ApplyReadOnlyBehavior inside
        // BuildContainer reads it.
        if (options == null)
            options = new FlagHolder();
        Options = options;
        if (resolver == null)
            throw new ArgumentNullException("resolver");
        if (string.IsNullOrEmpty(protocolName))
            throw new ArgumentException("protocolName");

        Initialize();
        _Name = protocolName;
        _Resolver.Set(resolver);
        BuildContainer();
        // The resolver that is finally stored is the child resolver derived from the caller's
        // resolver and the built container, not the caller's resolver itself.
        var childResolver = resolver.CreateChildResolver(ProtocolName, _Container);
        ApplyResolver(childResolver);
    }

    private ShellNamespace() : this(new DefaultResolver())
    {
    }

    public FlagHolder Options
    {
        get { return _Options; }
        private set { _Options = value; }
    }

    public static IVfsProvider Default
    {
        get { return _Default; }
    }

    public static IVfsProvider Roots
    {
        get
        {
            EnsureRootsInitialized();
            return _Roots.Value;
        }
    }

    public IFilterStage Resolver
    {
        get { return _Resolver.Value; }
    }

    private IEnumerable<INodeContainer> ChildContainers
    {
        get { return _ChildContainers.Value; }
    }

    public string ProtocolName
    {
        get { return _Name; }
    }

    /// <summary>
    /// These forward to _Container and so require a container built by the protocol-name
    /// constructor.
    /// </summary>
    public INodeInfo NodeKind
    {
        get { return _Container.NodeKind; }
    }

    public object Tag
    {
        get { return _Container.Tag; }
        set { _Container.Tag = value; }
    }

    #region Node operations =========================================================================================

    /// <summary>
    /// Only VfsNode values are accepted. The owning provider must also implement IPropertyStore, or
    /// the cast throws InvalidCastException.
    /// </summary>
    public T ReadValue<T>(object obj, string name)
    {
        if (!(obj is VfsNode node))
            throw new ArgumentException("obj");
        return ((IPropertyStore)Resolver.ProviderFor(node)).ReadValue<T>(obj, name);
    }

    public void WriteValue<T>(object obj, string name, T value)
    {
        if (!(obj is VfsNode node))
            throw new ArgumentException("obj");
        ((IPropertyStore)Resolver.ProviderFor(node)).WriteValue<T>(obj, name, value);
    }

    /// <summary>
    /// parent must be a VfsNode, or the cast throws InvalidCastException. Routing uses the parent,
    /// so the child is created by the parent's provider.
    /// </summary>
    public DirectoryNode CreateChild(string name, Attachment parent, PropertyStore properties)
        => Resolver.ProviderFor((VfsNode)parent).CreateChild(name, parent, properties);

    public DirectoryHandle OpenChild(string name, Attachment parent, PropertyStore properties)
        => Resolver.ProviderFor((VfsNode)parent).OpenChild(name, parent, properties);

    public Attachment RenameNode(string name, Attachment parent, PropertyStore properties)
        => Resolver.ProviderFor((VfsNode)parent).RenameNode(name, parent, properties);

    public Attachment GetPath() => _Container.GetPath();

    /// <summary>
    /// Paths are grouped by protocol so each provider resolves its own batch in a single call.
    /// ToArray runs the query once, right away. An empty input gives an empty array.
    /// </summary>
    public IEnumerable<VfsNode> ResolveNodes(IEnumerable<NodePath> paths)
        => paths.GroupBy(p => p.Protocol).SelectMany(ResolveGroup).ToArray();

    public IEnumerable<T> ResolveNodes<T>(IEnumerable<NodePath> paths) where T : class, VfsNode
        => paths.GroupBy(p => p.Protocol).SelectMany(g => ResolveGroup<T>(g)).ToArray();

    public VfsNode ResolveNode(NodePath path) => ((INodeQuery)Resolver.ProviderForPath(path)).ResolveNode(path);

    public T ResolveNode<T>(NodePath path) where T : class, VfsNode => ((INodeQuery)Resolver.ProviderForPath(path)).ResolveNode<T>(path);

    public bool IsFolder(NodePath path) => ((INodeQuery)Resolver.ProviderForPath(path)).IsFolder(path);

    public bool IsFolderNode(VfsNode node) => ((INodeQuery)Resolver.ProviderFor(node)).IsFolderNode(node);

    public VfsNode Create(VfsNode parentNode, VfsNode childNode) => Resolver.ProviderFor(parentNode).Create(parentNode, childNode);

    public VfsNode Create(NodePath parentPath, VfsNode childNode) => Resolver.ProviderForPath(parentPath).Create(parentPath, childNode);

    public VfsNode SetLabel(VfsNode node, string label) => Resolver.ProviderFor(node).SetLabel(node, label);

    public VfsNode SetPathLabel(NodePath path, string label) => Resolver.ProviderForPath(path).SetPathLabel(path, label);

    public VfsNode LinkNode(VfsNode source, VfsNode target) => Resolver.ProviderFor(source).LinkNode(source, target);

    public VfsNode LinkNodeToPath(VfsNode source, NodePath target) => Resolver.ProviderFor(source).LinkNodeToPath(source, target);

    public VfsNode LinkPathToNode(NodePath source, VfsNode target) => Resolver.ProviderForPath(source).LinkPathToNode(source, target);

    /// <summary>
    /// Moves are routed by the destination, so the destination's provider also handles sources that
    /// belong to other providers.
    /// </summary>
    public VfsNode MoveNode(VfsNode source, VfsNode destination) => Resolver.ProviderFor(destination).MoveNode(source, destination);

    public VfsNode MovePath(NodePath source, NodePath destination) => Resolver.ProviderForPath(destination).MovePath(source, destination);

    public VfsNode MovePathToNode(NodePath source, VfsNode destination) => Resolver.ProviderFor(destination).MovePathToNode(source, destination);

    public VfsNode MoveNodeToPath(VfsNode source, NodePath destination) => Resolver.ProviderForPath(destination).MoveNodeToPath(source, destination);

    public VfsNode DeleteNode(VfsNode node) => Resolver.ProviderFor(node).DeleteNode(node);

    public VfsNode DeletePath(NodePath path) => Resolver.ProviderForPath(path).DeletePath(path);

    public FileContent GetEntryByPath(NodePath path, AccessOptions options) => Resolver.ProviderForPath(path).GetEntryByPath(path, options);

    public FileContent GetEntryByNode(VfsNode node, AccessOptions options) => Resolver.ProviderFor(node).GetEntryByNode(node, options);

    public VfsNode SetEntryByPath(NodePath path, FileContent content) => Resolver.ProviderForPath(path).SetEntryByPath(path, content);

    public VfsNode SetEntryByNode(VfsNode node, FileContent content) => Resolver.ProviderFor(node).SetEntryByNode(node, content);

    public VfsNode SetAttributeByNode(VfsNode node, NodeAttributes attributes) => Resolver.ProviderFor(node).SetAttributeByNode(node, attributes);

    public VfsNode SetAttributeByPath(NodePath path, NodeAttributes attributes) => Resolver.ProviderForPath(path).SetAttributeByPath(path, attributes);

    public long GetSizeByNode(VfsNode node) => Resolver.ProviderFor(node).GetSizeByNode(node);

    public long GetSizeByPath(NodePath path) => Resolver.ProviderForPath(path).GetSizeByPath(path);

    public NodeAttributes GetAttributesByNode(VfsNode node) => Resolver.ProviderFor(node).GetAttributesByNode(node);

    public NodeAttributes GetAttributesByPath(NodePath path) => Resolver.ProviderForPath(path).GetAttributesByPath(path);

    public FileTimes GetSecurityByNode(VfsNode node) => Resolver.ProviderFor(node).GetSecurityByNode(node);

    public FileTimes GetSecurityByPath(NodePath path) => Resolver.ProviderForPath(path).GetSecurityByPath(path);

    public VfsNode SetSecurityByNode(VfsNode node, FileTimes times) => Resolver.ProviderFor(node).SetSecurityByNode(node, times);

    public VfsNode SetSecurityByPath(NodePath path, FileTimes times) => Resolver.ProviderForPath(path).SetSecurityByPath(path, times);

    public IEnumerable<T> GetChildrenOfType<T>(VfsNode parentNode, NodeKind kind = global::NodeKind.All) where T : class, VfsNode
        => Resolver.ProviderFor(parentNode).GetChildrenOfType<T>(parentNode, kind);

    public IEnumerable<T> GetChildrenOfTypeByPath<T>(NodePath parentPath, NodeKind kind = global::NodeKind.All) where T : class, VfsNode
        => Resolver.ProviderForPath(parentPath).GetChildrenOfTypeByPath<T>(parentPath, kind);

    public NodePath GetPathOf(VfsNode node) => Resolver.ProviderFor(node).GetPathOf(node);

    #endregion

    public void Dispose()
    {
        // Repeated calls do nothing. The flag is set only after every provider and the handlers
        // are disposed, so if one of them throws, a later call tries again.
        if (_Disposed)
            return;
        EnumerableExtensions.ForEach(Resolver.GetProviders(), p => p.Dispose());
        _Handlers.Dispose();
        _Disposed = true;
    }

    #region Events ==================================================================================================

    public event EventHandler<ActivatableHolder<object>> ValueChanged
    {
        add
        {
            // Handlers added here are never invoked by this class directly. They run only when a
            // child container raises the event.
            _Handlers.AddHandler(SentinelKeys.LookupKey01, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey01, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Attachment>> ItemCreated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey03, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemCreated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey03, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemCreated -= value);
        }
    }

    public event EventHandler<ChangeArgs<Attachment>> ItemDeleted
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey02, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemDeleted += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey02, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemDeleted -= value);
        }
    }

    public event EventHandler<ActivatableHolder<IEnumerable<NodePath>>> PathsChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey04, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PathsChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey04, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PathsChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> ItemMoved
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey08, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemMoved += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey08, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemMoved -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> ItemCopied
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey09, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemCopied += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey09, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemCopied -= value);
        }
    }

    public event EventHandler<ActivatableHolder<NodePath>> ItemLinked
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey07, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemLinked += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey07, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemLinked -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> ChildAdded
    {
        add
        {
            // ChildAdded uses the same key as ItemMoved, LookupKey08.
            _Handlers.AddHandler(SentinelKeys.LookupKey08, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ChildAdded += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey08, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ChildAdded -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> ChildRemoved
    {
        add
        {
            // ChildRemoved uses the same key as ItemCopied, LookupKey09.
            _Handlers.AddHandler(SentinelKeys.LookupKey09, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ChildRemoved += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey09, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ChildRemoved -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> NodeUpdated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey10, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NodeUpdated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey10, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NodeUpdated -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> FlagChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey11, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.FlagChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey11, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.FlagChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> DeletePending
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey12, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.DeletePending += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey12, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.DeletePending -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ItemOpened
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey13, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemOpened += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey13, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemOpened -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemClosed
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey14, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemClosed += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey14, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemClosed -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemLocked
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey15, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemLocked += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey15, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemLocked -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> ItemUnlocked
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey16, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemUnlocked += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey16, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemUnlocked -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<string, VfsNode>>> ItemSecured
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey17, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemSecured += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey17, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemSecured -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> ItemReady
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey18, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemReady += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey18, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemReady -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ItemSaved
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey19, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemSaved += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey19, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemSaved -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> ItemLoaded
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey20, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemLoaded += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey20, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemLoaded -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> ItemUnloaded
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey21, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemUnloaded += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey21, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemUnloaded -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> PairChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey22, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey22, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode, VfsNode>>> TripleChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey23, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.TripleChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey23, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.TripleChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairCreated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey24, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairCreated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey24, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairCreated -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> PairDeleted
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey25, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairDeleted += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey25, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairDeleted -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairMoved
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey26, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairMoved += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey26, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairMoved -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairCopied
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey27, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairCopied += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey27, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairCopied -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ItemTouched
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey28, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemTouched += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey28, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemTouched -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemHidden
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey29, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemHidden += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey29, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemHidden -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemShown
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey30, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemShown += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey30, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemShown -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> TupleChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey31, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.TupleChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey31, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.TupleChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> TupleUpdated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey33, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.TupleUpdated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey33, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.TupleUpdated -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemExpired
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey35, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemExpired += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey35, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemExpired -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>> EntryChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey36, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey36, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> EntryUpdated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey37, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryUpdated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey37, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryUpdated -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemRestored
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey38, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemRestored += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey38, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemRestored -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, string>>> NamedChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey57, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NamedChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey57, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NamedChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> NamedAdded
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey58, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NamedAdded += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey58, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NamedAdded -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> NamedSet
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey59, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NamedSet += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey59, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NamedSet -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>> NamedRemoved
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey60, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NamedRemoved += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey60, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NamedRemoved -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> NamedUpdated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey61, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NamedUpdated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey61, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NamedUpdated -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string>>> NamedRenamed
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey62, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NamedRenamed += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey62, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NamedRenamed -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, FileTimes>>> SecurityChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey39, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.SecurityChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey39, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.SecurityChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> SecurityUpdated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey40, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.SecurityUpdated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey40, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.SecurityUpdated -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemQueued
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey41, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemQueued += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey41, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemQueued -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ItemDequeued
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey42, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemDequeued += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey42, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemDequeued -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> SizeChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey43, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.SizeChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey43, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.SizeChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> SizeUpdated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey44, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.SizeUpdated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey44, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.SizeUpdated -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ItemStarted
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey45, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemStarted += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey45, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemStarted -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> AttributeChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey46, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.AttributeChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey46, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.AttributeChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> AttributeUpdated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey47, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.AttributeUpdated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey47, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.AttributeUpdated -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ItemStopped
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey48, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemStopped += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey48, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemStopped -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> ItemPaused
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey49, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemPaused += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey49, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemPaused -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> SecurityAdded
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey50, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.SecurityAdded += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey50, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.SecurityAdded -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ItemResumed
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey51, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemResumed += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey51, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemResumed -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> ChildrenChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey52, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ChildrenChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey52, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ChildrenChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> ChildrenUpdated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey53, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ChildrenUpdated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey53, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ChildrenUpdated -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, AccessOptions>>> EntryAdded
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey54, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryAdded += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey54, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryAdded -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> EntryTagged
    {
        // Every event below follows one pattern. The handler is kept in _Handlers under its key,
        // so containers that join later receive it in AttachHandlers, and it is also added
        // straight to each current child container.
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey55, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryTagged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey55, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryTagged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> EntryTagChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey56, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryTagChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey56, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryTagChanged -= value);
        }
    }

    #endregion

    #region Resolver ================================================================================================

    /// <summary>
    /// This does nothing. The container's Flush is called directly during construction instead.
    /// </summary>
    public void Flush()
    {
    }

    public void AttachResolver(IFilterStage resolver) => ((IIdentified)_Container).AttachResolver(resolver);

    /// <summary>
    /// The container is updated first. Resolver.Swap then gives the resolver that ApplyResolver
    /// installs and pushes down to the providers.
    /// </summary>
    public void SwapResolver(IFilterStage resolver)
    {
        ((IIdentified)_Container).SwapResolver(resolver);
        var swapped = Resolver.Swap(resolver);
        ApplyResolver(swapped);
    }

    public IFilterStage GetResolver() => Resolver;

    public void TransformResolver(Func<IFilterStage, IFilterStage> transform)
    {
        ((IIdentified)_Container).TransformResolver(transform);
        var transformed = Resolver.Transform(transform);
        ApplyResolver(transformed);
    }

    public NodeRegistry2 GetView() => ((IIdentified)_Container).GetView();

    #endregion

    #region Initialization ==========================================================================================

    private void Initialize()
    {
        // The resolver starts out empty. Each constructor must set it before anything calls
        // Resolver.
        _Resolver = new ValueHolder<IFilterStage>((IFilterStage)null);
        _Registry = new NodeRegistry();
        // Starting with an empty list lets the first UpdateChildContainers treat every provider as
        // added.
        _ChildContainers = new ValueHolder<IEnumerable<INodeContainer>>(Enumerable.Empty<INodeContainer>());
        _Handlers = new EventHandlerRegistry();
        _Disposed = false;
    }

    /// <summary>
    /// The order matters: child containers are compared against the previous resolver's set before
    /// _Resolver changes, and providers receive the new resolver before it becomes visible through
    /// Resolver.
    /// </summary>
    private void ApplyResolver(IFilterStage resolver)
    {
        UpdateChildContainers(resolver);
        PropagateResolver(resolver);
        _Resolver.Set(resolver);
    }

    private void PropagateResolver(IFilterStage resolver)
    {
        EnumerableExtensions.ForEach(resolver.GetProviders().OfType<IIdentified>(), p => p.SwapResolver(resolver));
    }

    /// <summary>
    /// Only containers that enter or leave the set have handlers attached or detached, so a
    /// container kept across a resolver change never gets a subscriber twice. For example, going
    /// from providers {A, B} to {B, C} attaches to C, detaches from A and leaves B alone.
    /// </summary>
    private void UpdateChildContainers(IFilterStage resolver)
    {
        // This must be read before _ChildContainers.Set below, because after the set the previous
        // list is gone and removed containers could not be detached.
        var previous = ChildContainers;
        // ToArray takes a snapshot of the providers, so the stored list does not change if the
        // resolver's provider sequence changes later.
        var current = resolver.GetProviders().OfType<INodeContainer>().ToArray();
        var added = current.Except(previous, new NodeEqualityComparer<INodeContainer>());
        AttachHandlers(added);
        var removed = previous.Except(current, new NodeEqualityComparer<INodeContainer>());
        DetachHandlers(removed);
        _ChildContainers.Set(current);
    }

    private void AttachHandlers(IEnumerable<INodeContainer> containers)
    {
        // The sequence is materialized once, so the Except query in the caller runs only a single
        // time.
        var items = containers as INodeContainer[] ?? containers.ToArray();
        // With nothing to attach, the method returns early and the registry's handler list is
        // never read.
        if (!items.Any())
            return;
        var handlers = _Handlers.GetHandlers();
        EnumerableExtensions.ForEach(items, c => VfsProviderExtensions.AttachEventHandlers(c, handlers));
    }

    private void DetachHandlers(IEnumerable<INodeContainer> containers)
    {
        var items = containers as INodeContainer[] ?? containers.ToArray();
        if (!items.Any())
            return;
        var handlers = _Handlers.GetHandlers();
        EnumerableExtensions.ForEach(items, c => VfsProviderExtensions.DetachEventHandlers(c, handlers));
    }

    /// <summary>
    /// The order is fixed: the read-only filters wrap the memory root before providers are linked,
    /// so the link nodes are created through the filtered container, and routing is added last.
    /// </summary>
    private void BuildContainer()
    {
        _Container = new MemoryFileSystem(ProtocolName);
        ((IIdentified)_Container).Flush();
        ApplyReadOnlyBehavior();
        // This runs while Resolver still holds the caller's resolver, because the constructor only
        // applies the child resolver after BuildContainer returns.
        LinkProviders(_Container.GetPath(), Resolver.GetProviders());
        // The router is built over the finished, filtered tree, so every call that reaches
        // _Container after construction passes through the read-only filters and the linked
        // provider nodes.
        _Container = new RoutingVfsProvider(VfsProviderExtensions.WrapProviderLayer2(_Container));
    }

    private void ApplyReadOnlyBehavior()
    {
        // The read-only filters are used only when the options enable them. Otherwise _Container
        // stays the plain memory file system.
        if (!Options.Enabled)
            return;
        var behavior = new ReadOnlyFileSystem.ReadOnlyBehavior
        {
            CanCreate = CanCreate,
            CanDelete = CanDelete,
            CanListen = () => false,
            CanConnect = () => false,
            CanOpen = CanOpen
        };
        _Container = VfsProviderExtensions.WrapWithFilters(_Container, behavior);
    }

    private bool IsMounted(NodePath path) => VfsNodeExtensions.IsMounted(ResolveNode(path));

    /// <summary>
    /// One child link node is created under root for each provider, named after its ProtocolName
    /// and pointing at that provider's path. Aggregate always returns root as the parent, so the
    /// tree stays flat and every link is a direct child of the root.
    /// </summary>
    private void LinkProviders(Attachment root, IEnumerable<IVfsProvider> providers)
    {
        // Children are created through the root's own provider rather than through this namespace,
        // so the call does not go through Resolver's routing.
        var target = root.Provider;
        providers.Aggregate(root, (parent, provider) =>
        {
            var name = provider.ProtocolName;
            var properties = new PropertyStore();
            properties.Set("Extended property - link node target", provider.GetPath());
            target.CreateChild(name, parent, properties).Create();
            return parent;
        });
    }

    /// <summary>
    /// Ensures that the drive roots of this computer are initialized.
    /// </summary>
    private static void EnsureRootsInitialized()
    {
        var drives = DriveInfo.GetDrives()
            .Select(drive => LinkFileSystem.CreateInMemory(drive.Name.First().ToString(), drive.Name))
            .ToArray();
        var container = VfsProviderExtensions.WrapProviderLayer2(new MemoryFileSystem(RootName, drives.Select(d => d.GetPath()).Cast<VfsNode>().ToArray()));
        // SetIf only stores the candidate while no value is held, so concurrent or repeated
        // callers all see the same Roots instance.
        _Roots.SetIf(container, (current, candidate) => current == null);
    }

    private IEnumerable<VfsNode> ResolveGroup(IGrouping<string, NodePath> group)
        => ((INodeQuery)Resolver.ProviderForProtocol(group.Key)).ResolveNodes(group);

    private IEnumerable<T> ResolveGroup<T>(IGrouping<string, NodePath> group) where T : class, VfsNode
        => ((INodeQuery)Resolver.ProviderForProtocol(group.Key)).ResolveNodes<T>(group);

    /// <summary>
    /// Creation is refused for a protected or mounted node, and for a path outside this namespace's
    /// root. Inside the root it is refused only when the view already holds the path, so a
    /// duplicate create is denied.
    /// </summary>
    private bool CanCreate(NodePath path, VfsNode node)
    {
        bool denied;
        if (node.IsProtected || VfsNodeExtensions.IsMounted(node) || !path.IsUnder(GetPath().Path))
            denied = true;
        else
            denied = GetView().ContainsPath(path);
        return !denied;
    }

    /// <summary>
    /// ResolveNode goes through the resolver, so a path whose provider cannot resolve it fails here
    /// rather than being allowed.
    /// </summary>
    private bool CanDelete(NodePath path) => !IsMounted(path);

    /// <summary>
    /// Opening is blocked only by the node's IsProtected flag. Mounted nodes can still be opened.
    /// </summary>
    private bool CanOpen(NodePath path, FileContent content) => !ResolveNode(path).IsProtected;

    #endregion
}
