/*
 * Presents several virtual file system providers as one namespace, forwarding almost every node,
 * path and property operation to the provider that the current IFilterStage resolver picks for the
 * node or path involved. The protocolName constructor builds an in-memory container whose root
 * holds one directory node per provider, optionally wraps it with read-only filters, adds a
 * routing layer, and then installs the resolver returned by the resolver's Save. Installing a
 * resolver through ApplyResolver does three things in order: it rewires event subscriptions onto
 * the providers that are node containers, hands the resolver to providers that are IIdentified,
 * and stores it. Event subscribers are kept both in a handler registry and on each current child
 * container, so containers that join later can be given the registered handlers. Static members
 * expose a default instance and a tree of this computer's drive roots, which is built when Roots
 * is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Nearly every member here only forwards, so what a call does depends on the provider the resolver
/// returns for it. Only the protocolName constructor creates _Container and calls ApplyResolver, so
/// the two construction paths leave an instance in quite different states.
/// </summary>
internal sealed class ShellNamespace : INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, IDisposable, INodeQuery, IIdentified
{
    /// <summary>
    /// Used as the name of the in-memory file system that EnsureRootsInitialized builds over the
    /// drive roots.
    /// </summary>
    public const string RootName = "ThisPC";

    /// <summary>
    /// Built in the static constructor through the private constructor, so it has a DefaultResolver
    /// and a registry-generated name but no container.
    /// </summary>
    private static readonly ShellNamespace _Default;
    /// <summary>
    /// Empty until Roots is first read; EnsureRootsInitialized fills it.
    /// </summary>
    private static readonly ValueHolder<IVfsProvider> _Roots;

    /// <summary>
    /// Set once by either constructor and exposed as Description. BuildContainer uses it to name
    /// the in-memory container, and the protocolName constructor passes it to the resolver's Save.
    /// </summary>
    private readonly string _Name;
    /// <summary>
    /// Set only after every provider and the handler registry have been disposed, so if one of
    /// those calls throws, the flag stays false and a later Dispose starts over from the first
    /// provider.
    /// </summary>
    private bool _Disposed;
    /// <summary>
    /// Keeps every subscriber of every event under a per-event key, so UpdateChildContainers can
    /// hand the complete set to containers that join or leave.
    /// </summary>
    private EventHandlerRegistry _Handlers;
    /// <summary>
    /// In the protocolName constructor this is first the MemoryFileSystem, then the filtered
    /// wrapper when read-only behaviour is on, and finally the RoutingVfsProvider. It stays null in
    /// the resolver-only constructor.
    /// </summary>
    private INodeContainer _Container;
    /// <summary>
    /// Read only by the resolver-only constructor, which uses it to obtain a unique name.
    /// </summary>
    private NodeRegistry _Registry;
    /// <summary>
    /// Starts out holding null (see Initialize) and is filled by the constructors and by
    /// ApplyResolver. Every forwarding member reads it through Resolver.
    /// </summary>
    private ValueHolder<IFilterStage> _Resolver;
    /// <summary>
    /// The providers of the installed resolver that are also INodeContainer, stored as an array.
    /// The next UpdateChildContainers compares against it to decide which containers gain or lose
    /// handlers.
    /// </summary>
    private ValueHolder<IEnumerable<INodeContainer>> _ChildContainers;
    /// <summary>
    /// Read by ApplyReadOnlyBehavior; its Enabled flag decides whether the container is wrapped
    /// with filters.
    /// </summary>
    private FlagHolder _Options;

    /// <summary>
    /// _Default is created before _Roots is assigned. The private constructor reads neither static
    /// field, so this order does not matter to it.
    /// </summary>
    static ShellNamespace()
    {
        _Default = new ShellNamespace();
        _Roots = new ValueHolder<IVfsProvider>();
    }

    /// <summary>
    /// This constructor builds no container, so members that use _Container, such as NodeKind, Tag
    /// and Root, cannot be used on an instance made this way.
    /// </summary>
    public ShellNamespace(IFilterStage resolver)
    {
        // Checked before Initialize, so nothing is allocated for a null resolver.
        if (resolver == null)
            throw new ArgumentNullException("resolver");

        // Must run before the next two lines, because it creates _Registry and the _Resolver
        // holder that they use.
        Initialize();
        _Name = _Registry.GetUniqueName(this);
        // The resolver is stored directly and ApplyResolver is not called. No child container gets
        // event handlers this way, and no provider receives the resolver through ReleaseOwner.
        _Resolver.Set(resolver);
    }

    public ShellNamespace(string protocolName, IFilterStage resolver, FlagHolder options = null)
    {
        // A null argument is replaced with a new FlagHolder, so Options is never null afterwards;
        // whether Enabled is then set depends on FlagHolder's defaults.
        if (options == null)
            options = new FlagHolder();
        // Assigned before the argument checks and before BuildContainer, which reads
        // Options.Enabled through ApplyReadOnlyBehavior.
        Options = options;
        if (resolver == null)
            throw new ArgumentNullException("resolver");
        // A null or empty name is rejected with an ArgumentException whose message is the
        // parameter name.
        if (string.IsNullOrEmpty(protocolName))
            throw new ArgumentException("protocolName");

        // Creates the holders that the following lines fill.
        Initialize();
        _Name = protocolName;
        // Must happen before BuildContainer, because LinkProviders reads Resolver.GetProviders()
        // to decide which link nodes to create.
        _Resolver.Set(resolver);
        // After this call _Container is the finished routing container, so Root, Children and Tag
        // work from here on.
        BuildContainer();
        // Save receives the namespace name and the finished container. The resolver it returns,
        // not the one passed in, becomes current.
        var childResolver = resolver.Save(Description, _Container);
        // Wires events to the child resolver's node containers, hands them the resolver, and
        // replaces the resolver stored on the line above.
        ApplyResolver(childResolver);
    }

    /// <summary>
    /// Used only by the static constructor to build _Default, via the resolver-only constructor.
    /// </summary>
    private ShellNamespace() : this(new DefaultResolver())
    {
    }

    /// <summary>
    /// The setter is private, so only the constructor can change the options.
    /// </summary>
    public FlagHolder Options
    {
        get { return _Options; }
        private set { _Options = value; }
    }

    public static IVfsProvider Default
    {
        get { return _Default; }
    }

    /// <summary>
    /// Every read runs EnsureRootsInitialized, which enumerates the drives again and builds a
    /// candidate; the caller receives whatever the holder keeps.
    /// </summary>
    public static IVfsProvider Roots
    {
        get
        {
            EnsureRootsInitialized();
            return _Roots.Value;
        }
    }

    /// <summary>
    /// Reads the holder each time, so callers see a new resolver as soon as ApplyResolver stores
    /// it.
    /// </summary>
    public IFilterStage Resolver
    {
        get { return _Resolver.Value; }
    }

    /// <summary>
    /// Starts as an empty sequence and afterwards is the array stored by UpdateChildContainers.
    /// </summary>
    private IEnumerable<INodeContainer> ChildContainers
    {
        get { return _ChildContainers.Value; }
    }

    public string Description
    {
        get { return _Name; }
    }

    /// <summary>
    /// Comes from _Container, so it needs the protocolName constructor.
    /// </summary>
    public INodeInfo Children
    {
        get { return _Container.Children; }
    }

    public object Tag
    {
        get { return _Container.Tag; }
        set { _Container.Tag = value; }
    }

    #region Node operations =========================================================================================

    /// <summary>
    /// obj must be a VfsNode, or an ArgumentException is thrown. The provider resolved for that
    /// node must also implement IPropertyStore, otherwise the cast throws InvalidCastException.
    /// </summary>
    public T ReadExtendedProperty<T>(object obj, string name)
    {
        if (!(obj is VfsNode node))
            throw new ArgumentException("obj");
        return ((IPropertyStore)Resolver.ResolveProvider(node)).ReadExtendedProperty<T>(obj, name);
    }

    /// <summary>
    /// Same routing and argument rule as ReadExtendedProperty; the write is made only on the
    /// provider that owns the node.
    /// </summary>
    public void WriteExtendedProperty<T>(object obj, string name, T value)
    {
        if (!(obj is VfsNode node))
            throw new ArgumentException("obj");
        ((IPropertyStore)Resolver.ResolveProvider(node)).WriteExtendedProperty<T>(obj, name, value);
    }

    /// <summary>
    /// The provider is chosen from the parent, so the new node is created wherever the parent
    /// lives. At runtime the parent must be a VfsNode for the cast to succeed, and its provider
    /// must implement IChangeTracker.
    /// </summary>
    public DirectoryNode CreateDirectoryNode(string name, Attachment parent, PropertyStore properties)
        => ((IChangeTracker)Resolver.ResolveProvider((VfsNode)parent)).CreateDirectoryNode(name, parent, properties);

    /// <summary>
    /// Same routing rule as CreateDirectoryNode: the parent's provider creates the file node.
    /// </summary>
    public DirectoryHandle CreateFileNode(string name, Attachment parent, PropertyStore properties)
        => ((IChangeTracker)Resolver.ResolveProvider((VfsNode)parent)).CreateFileNode(name, parent, properties);

    /// <summary>
    /// Same routing rule as the two members above.
    /// </summary>
    public Attachment CreateFolderEntry(string name, Attachment parent, PropertyStore properties)
        => ((IChangeTracker)Resolver.ResolveProvider((VfsNode)parent)).CreateFolderEntry(name, parent, properties);

    /// <summary>
    /// Delegates to _Container, so it needs the protocolName constructor.
    /// </summary>
    public Attachment Root() => _Container.Root();

    /// <summary>
    /// Paths are grouped by Protocol and each group goes to the provider for that protocol in one
    /// call. For example, a:/x, b:/y, a:/z become group a [x, z] then group b [y], and the result
    /// lists a's nodes before b's. ToArray makes every provider call happen now rather than when
    /// the result is enumerated.
    /// </summary>
    public IEnumerable<VfsNode> GetChildren(IEnumerable<NodePath> paths)
        => paths.GroupBy(p => p.Protocol).SelectMany(ResolveGroup).ToArray();

    /// <summary>
    /// Same grouping as the non-generic overload; each provider filters to T itself.
    /// </summary>
    public IEnumerable<T> GetChildren<T>(IEnumerable<NodePath> paths) where T : class, VfsNode
        => paths.GroupBy(p => p.Protocol).SelectMany(g => ResolveGroup<T>(g)).ToArray();

    /// <summary>
    /// The provider is picked from the path. IsMounted and DenySetContent both depend on this
    /// lookup.
    /// </summary>
    public VfsNode ExtractNode(NodePath path) => ((INodeQuery)Resolver.GetProvider(path)).ExtractNode(path);

    public T ExtractNode<T>(NodePath path) where T : class, VfsNode => ((INodeQuery)Resolver.GetProvider(path)).ExtractNode<T>(path);

    /// <summary>
    /// Asks the path's provider whether it can take the path; the provider must implement
    /// INodeQuery.
    /// </summary>
    public bool CanAdoptPath(NodePath path) => ((INodeQuery)Resolver.GetProvider(path)).CanAdoptPath(path);

    /// <summary>
    /// Asked of the provider that the node itself resolves to.
    /// </summary>
    public bool CanAdoptNode(VfsNode node) => ((INodeQuery)Resolver.ResolveProvider(node)).CanAdoptNode(node);

    /// <summary>
    /// The parent's provider performs the creation; childNode is passed through unchanged.
    /// </summary>
    public VfsNode Create(VfsNode parentNode, VfsNode childNode) => Resolver.ResolveProvider(parentNode).Create(parentNode, childNode);

    /// <summary>
    /// Same as the node overload, but the provider is found from the parent's path.
    /// </summary>
    public VfsNode Create(NodePath parentPath, VfsNode childNode) => Resolver.GetProvider(parentPath).Create(parentPath, childNode);

    /// <summary>
    /// The node's provider resolves the child by label.
    /// </summary>
    public VfsNode Child(VfsNode node, string label) => Resolver.ResolveProvider(node).Child(node, label);

    public VfsNode Child(NodePath path, string label) => Resolver.GetProvider(path).Child(path, label);

    /// <summary>
    /// Both Join overloads with a node source use the source's provider; the NodePath overload uses
    /// the provider of the source path. The target is never used to pick a provider.
    /// </summary>
    public VfsNode Join(VfsNode source, VfsNode target) => Resolver.ResolveProvider(source).Join(source, target);

    public VfsNode Join(VfsNode source, NodePath target) => Resolver.ResolveProvider(source).Join(source, target);

    public VfsNode Join(NodePath source, VfsNode target) => Resolver.GetProvider(source).Join(source, target);

    /// <summary>
    /// Every Move overload routes by the destination, so the destination's provider carries out
    /// moves across providers.
    /// </summary>
    public VfsNode Move(VfsNode source, VfsNode destination) => Resolver.ResolveProvider(destination).Move(source, destination);

    public VfsNode Move(NodePath source, NodePath destination) => Resolver.GetProvider(destination).Move(source, destination);

    public VfsNode Move(NodePath source, VfsNode destination) => Resolver.ResolveProvider(destination).Move(source, destination);

    public VfsNode Move(VfsNode source, NodePath destination) => Resolver.GetProvider(destination).Move(source, destination);

    /// <summary>
    /// The node's own provider detaches it.
    /// </summary>
    public VfsNode DetachNode(VfsNode node) => Resolver.ResolveProvider(node).DetachNode(node);

    /// <summary>
    /// The path's provider detaches the node found at that path.
    /// </summary>
    public VfsNode DetachByPath(NodePath path) => Resolver.GetProvider(path).DetachByPath(path);

    /// <summary>
    /// AccessOptions is passed unchanged to the provider that the path resolves to.
    /// </summary>
    public FileContent Lookup(NodePath path, AccessOptions options) => Resolver.GetProvider(path).Lookup(path, options);

    public FileContent Lookup(VfsNode node, AccessOptions options) => Resolver.ResolveProvider(node).Lookup(node, options);

    /// <summary>
    /// Content is written by the provider that owns the path; through the read-only filters,
    /// DenySetContent can refuse it.
    /// </summary>
    public VfsNode SetContent(NodePath path, FileContent content) => Resolver.GetProvider(path).SetContent(path, content);

    public VfsNode SetContent(VfsNode node, FileContent content) => Resolver.ResolveProvider(node).SetContent(node, content);

    /// <summary>
    /// The node's provider applies the attributes.
    /// </summary>
    public VfsNode Insert(VfsNode node, NodeAttributes attributes) => Resolver.ResolveProvider(node).Insert(node, attributes);

    public VfsNode Insert(NodePath path, NodeAttributes attributes) => Resolver.GetProvider(path).Insert(path, attributes);

    /// <summary>
    /// Length is reported by the node's provider.
    /// </summary>
    public long GetLength(VfsNode node) => Resolver.ResolveProvider(node).GetLength(node);

    public long GetLengthByPath(NodePath path) => Resolver.GetProvider(path).GetLengthByPath(path);

    /// <summary>
    /// Attributes come from the node's provider.
    /// </summary>
    public NodeAttributes GetAttributes(VfsNode node) => Resolver.ResolveProvider(node).GetAttributes(node);

    public NodeAttributes GetAttributesByPath(NodePath path) => Resolver.GetProvider(path).GetAttributesByPath(path);

    /// <summary>
    /// Returns the FileTimes reported by the node's provider.
    /// </summary>
    public FileTimes Resolve(VfsNode node) => Resolver.ResolveProvider(node).Resolve(node);

    public FileTimes Resolve(NodePath path) => Resolver.GetProvider(path).Resolve(path);

    /// <summary>
    /// The node's provider applies the given times.
    /// </summary>
    public VfsNode Attach(VfsNode node, FileTimes times) => Resolver.ResolveProvider(node).Attach(node, times);

    public VfsNode Attach(NodePath path, FileTimes times) => Resolver.GetProvider(path).Attach(path, times);

    /// <summary>
    /// With the default NodeKind.All, the kind argument does not narrow the listing here; any
    /// filtering by kind or T happens in the parent's provider.
    /// </summary>
    public IEnumerable<T> GetChildren<T>(VfsNode parentNode, NodeKind kind = global::NodeKind.All) where T : class, VfsNode
        => Resolver.ResolveProvider(parentNode).GetChildren<T>(parentNode, kind);

    /// <summary>
    /// Same as the node overload, with the provider found from the parent path.
    /// </summary>
    public IEnumerable<T> GetChildrenByPath<T>(NodePath parentPath, NodeKind kind = global::NodeKind.All) where T : class, VfsNode
        => Resolver.GetProvider(parentPath).GetChildrenByPath<T>(parentPath, kind);

    /// <summary>
    /// The node's provider converts it to a NodePath.
    /// </summary>
    public NodePath ToNode(VfsNode node) => Resolver.ResolveProvider(node).ToNode(node);

    #endregion

    /// <summary>
    /// Disposes every provider of the current resolver, then the handler registry. Each provider is
    /// cast to IDisposable, so a provider that does not implement it makes the cast throw.
    /// </summary>
    public void Dispose()
    {
        // A second call after a completed dispose does nothing.
        if (_Disposed)
            return;
        EnumerableExtensions.ForEach(Resolver.GetProviders(), p => ((IDisposable)p).Dispose());
        _Handlers.Dispose();
        // Set last, after both disposal steps have succeeded.
        _Disposed = true;
    }

    #region Events ==================================================================================================

    /// <summary>
    /// Every event below follows this same two-step pattern and differs only in its registry key
    /// and argument type.
    /// </summary>
    public event EventHandler<ActivatableHolder<object>> Changed
    {
        add
        {
            // Recorded in the registry first, so that AttachHandlers can later pass this handler
            // to containers that join when a new resolver is installed.
            _Handlers.AddHandler(SentinelKeys.LookupKey01, value, null);
            // Then subscribed on each container present now. In the resolver-only constructor the
            // list is empty, so only the registry entry is made.
            EnumerableExtensions.ForEach(ChildContainers, c => c.Changed += value);
        }
        remove
        {
            // Removing it from the registry keeps it from being handed to containers that join
            // later.
            _Handlers.RemoveHandler(SentinelKeys.LookupKey01, value, null);
            // Unsubscribes from the current containers only; containers already dropped by
            // UpdateChildContainers were detached at that point.
            EnumerableExtensions.ForEach(ChildContainers, c => c.Changed -= value);
        }
    }

    public event EventHandler<ChangeArgs<Attachment>> Resolving
    {
        add
        {
            // Each event here uses a key that no other event uses. Keys are not in declaration
            // order (Resolving uses 03 and Resolved uses 02), so when adding an event, check the
            // key rather than its position.
            _Handlers.AddHandler(SentinelKeys.LookupKey03, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Resolving += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey03, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Resolving -= value);
        }
    }

    public event EventHandler<ChangeArgs<Attachment>> Resolved
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey02, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Resolved += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey02, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Resolved -= value);
        }
    }

    public event EventHandler<ActivatableHolder<IEnumerable<NodePath>>> ChildrenListed
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey04, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ChildrenListed += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey04, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ChildrenListed -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> ChildrenSorted
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey05, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ChildrenSorted += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey05, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ChildrenSorted -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<IEnumerable<NodePath>, IEnumerable<VfsNode>>>> BatchChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey06, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.BatchChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey06, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.BatchChanged -= value);
        }
    }

    public event EventHandler<ActivatableHolder<NodePath>> KeyAdded
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey07, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.KeyAdded += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey07, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.KeyAdded -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> EntryAdded
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey08, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryAdded += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey08, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryAdded -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<NodePath, VfsNode>>> EntryRemoved
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey09, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryRemoved += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey09, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryRemoved -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ValueAdded
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey10, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueAdded += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey10, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueAdded -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> ValueChanging
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey11, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueChanging += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey11, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueChanging -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, bool>>> ValueChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey12, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey12, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueChanged -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ValueRemoved
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey13, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueRemoved += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey13, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueRemoved -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ValuesReset
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey14, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValuesReset += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey14, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValuesReset -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemAdded
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey15, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemAdded += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey15, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemAdded -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<string, VfsNode>>> EntryChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey16, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey16, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<string, VfsNode>>> EntryRenamed
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey17, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryRenamed += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey17, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryRenamed -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairAdded
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey18, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairAdded += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey18, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairAdded -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ItemRemoved
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey19, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemRemoved += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey19, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemRemoved -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> RecordUpdated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey20, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.RecordUpdated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey20, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.RecordUpdated -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodePath>>> RecordDeleted
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey21, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.RecordDeleted += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey21, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.RecordDeleted -= value);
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

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairAdded2
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey24, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairAdded2 += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey24, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairAdded2 -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, VfsNode>>> PairRemoved
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey25, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairRemoved += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey25, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairRemoved -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairReplaced
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey26, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairReplaced += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey26, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairReplaced -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, VfsNode>>> PairCleared
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey27, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairCleared += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey27, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.PairCleared -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> ItemAdded2
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey28, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemAdded2 += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey28, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemAdded2 -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemRemoved2
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey29, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemRemoved2 += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey29, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemRemoved2 -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey30, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey30, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemChanged -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, FileContent>>> EntryAdded2
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey31, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryAdded2 += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey31, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryAdded2 -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileContent>>> EntryRemoved2
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey33, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryRemoved2 += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey33, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.EntryRemoved2 -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> StateChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey35, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.StateChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey35, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.StateChanged -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, NodeAttributes>>> Completed
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey36, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Completed += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey36, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Completed -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> Progressed
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey37, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Progressed += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey37, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Progressed -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> Started
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey38, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Started += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey38, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Started -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, string>>> Failed
    {
        add
        {
            // The key sequence jumps here and returns to 39 with ItemAdded3. Only uniqueness
            // matters, so a new event must take a key not used anywhere in this region.
            _Handlers.AddHandler(SentinelKeys.LookupKey57, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Failed += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey57, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Failed -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> ValueSet
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey58, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueSet += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey58, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueSet -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> ValueUpdated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey59, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueUpdated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey59, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ValueUpdated -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, string, object>>> Rejected
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey60, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Rejected += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey60, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Rejected -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string, object>>> Cancelled
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey61, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Cancelled += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey61, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Cancelled -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, string>>> MessageReceived
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey62, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.MessageReceived += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey62, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.MessageReceived -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, FileTimes>>> ItemAdded3
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey39, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemAdded3 += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey39, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemAdded3 -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> ItemUpdated
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey40, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemUpdated += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey40, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemUpdated -= value);
        }
    }

    public event EventHandler<ChangeArgs<VfsNode>> ItemRemoved3
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey41, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemRemoved3 += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey41, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ItemRemoved3 -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> BatchCompleted
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey42, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.BatchCompleted += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey42, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.BatchCompleted -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> ProgressChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey43, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ProgressChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey43, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.ProgressChanged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, long>>> CountChanged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey44, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.CountChanged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey44, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.CountChanged -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> Faulted
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey45, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Faulted += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey45, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Faulted -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> StateChanged2
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey46, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.StateChanged2 += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey46, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.StateChanged2 -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeAttributes>>> Opened
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey47, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Opened += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey47, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Opened -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> Closed
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey48, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Closed += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey48, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Closed -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> Renamed
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey49, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Renamed += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey49, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Renamed -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, FileTimes>>> Moved
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey50, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Moved += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey50, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Moved -= value);
        }
    }

    public event EventHandler<ActivatableHolder<VfsNode>> Deleted
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey51, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Deleted += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey51, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Deleted -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> Copied
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey52, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Copied += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey52, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Copied -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, NodeKind, IEnumerable<VfsNode>>>> Shared
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey53, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Shared += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey53, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Shared -= value);
        }
    }

    public event EventHandler<ActivatableHolder<Tuple<VfsNode, AccessOptions>>> Flagged
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey54, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Flagged += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey54, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.Flagged -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> NodeAdded
    {
        add
        {
            _Handlers.AddHandler(SentinelKeys.LookupKey55, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NodeAdded += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey55, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NodeAdded -= value);
        }
    }

    public event EventHandler<ChangeArgs<Tuple<VfsNode, AccessOptions, FileContent>>> NodeRemoved
    {
        add
        {
            // Like every event in this region, this only records the handler and forwards it;
            // nothing in this class raises these events itself.
            _Handlers.AddHandler(SentinelKeys.LookupKey56, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NodeRemoved += value);
        }
        remove
        {
            _Handlers.RemoveHandler(SentinelKeys.LookupKey56, value, null);
            EnumerableExtensions.ForEach(ChildContainers, c => c.NodeRemoved -= value);
        }
    }

    #endregion

    #region Resolver ================================================================================================

    /// <summary>
    /// This does nothing. The container's MarkDisposed is called directly during construction instead.
    /// </summary>
    public void MarkDisposed()
    {
    }

    /// <summary>
    /// Only the container is told. Resolver and the child container wiring stay as they are, unlike
    /// in ReleaseOwner and TransformOwner.
    /// </summary>
    public void SetOwner(IFilterStage resolver) => ((IIdentified)_Container).SetOwner(resolver);

    /// <summary>
    /// The container is updated first. Resolver.Combine then gives the resolver that ApplyResolver
    /// installs and pushes down to the providers.
    /// </summary>
    public void ReleaseOwner(IFilterStage resolver)
    {
        ((IIdentified)_Container).ReleaseOwner(resolver);
        // Combine is called on the resolver that is still current, so the result merges the old
        // resolver with the one passed in.
        var swapped = Resolver.Combine(resolver);
        // The combined resolver is installed with the same rewiring as at construction.
        ApplyResolver(swapped);
    }

    /// <summary>
    /// Returns the installed resolver, which after construction is the one returned by Save, not
    /// the one passed to the constructor.
    /// </summary>
    public IFilterStage GetOwner() => Resolver;

    /// <summary>
    /// Same order as ReleaseOwner: the container is transformed first, then the transform is
    /// applied to the current resolver and the result is installed.
    /// </summary>
    public void TransformOwner(Func<IFilterStage, IFilterStage> transform)
    {
        ((IIdentified)_Container).TransformOwner(transform);
        // Transform receives the caller's function and returns the resolver that ApplyResolver
        // installs.
        var transformed = Resolver.Transform(transform);
        ApplyResolver(transformed);
    }

    /// <summary>
    /// Read from the container. DenyCreate uses it to decide whether a path under the root already
    /// exists.
    /// </summary>
    public NodeRegistry2 GetBackend() => ((IIdentified)_Container).GetBackend();

    #endregion

    #region Initialization ==========================================================================================

    /// <summary>
    /// Called by both constructors before anything else touches the holders.
    /// </summary>
    private void Initialize()
    {
        // Starts holding null; the constructors set the real resolver straight afterwards.
        _Resolver = new ValueHolder<IFilterStage>((IFilterStage)null);
        _Registry = new NodeRegistry();
        // An empty start means the first UpdateChildContainers treats every node container as
        // added and removes nothing.
        _ChildContainers = new ValueHolder<IEnumerable<INodeContainer>>(Enumerable.Empty<INodeContainer>());
        // A new registry holds no handlers, so the first AttachHandlers has nothing to attach
        // until a subscription is made.
        _Handlers = new EventHandlerRegistry();
        _Disposed = false;
    }

    /// <summary>
    /// Events are rewired first, then the providers receive the resolver, and only then is it
    /// stored.
    /// </summary>
    private void ApplyResolver(IFilterStage resolver)
    {
        UpdateChildContainers(resolver);
        PropagateResolver(resolver);
        // Stored last. During the two calls above, Resolver still returns the previous resolver.
        _Resolver.Set(resolver);
    }

    /// <summary>
    /// OfType skips providers that are not IIdentified; each provider that is receives the resolver
    /// through ReleaseOwner.
    /// </summary>
    private void PropagateResolver(IFilterStage resolver)
    {
        EnumerableExtensions.ForEach(resolver.GetProviders().OfType<IIdentified>(), p => p.ReleaseOwner(resolver));
    }

    /// <summary>
    /// Computes the difference between the stored container list and the new resolver's containers,
    /// so only changed containers are touched.
    /// </summary>
    private void UpdateChildContainers(IFilterStage resolver)
    {
        var previous = ChildContainers;
        var current = resolver.GetProviders().OfType<INodeContainer>().ToArray();
        // For example, with previous {A, B} and current {B, C}, added is {C} and removed is {A}. B
        // keeps its subscriptions untouched. NodeEqualityComparer decides which containers count
        // as the same.
        var added = current.Except(previous, new NodeEqualityComparer<INodeContainer>());
        AttachHandlers(added);
        var removed = previous.Except(current, new NodeEqualityComparer<INodeContainer>());
        DetachHandlers(removed);
        // The array is stored after both attach and detach have run, so the next comparison starts
        // from it.
        _ChildContainers.Set(current);
    }

    /// <summary>
    /// The as-cast avoids copying an array argument. The Except results passed in are not arrays,
    /// so ToArray runs and Except is enumerated only once.
    /// </summary>
    private void AttachHandlers(IEnumerable<INodeContainer> containers)
    {
        var items = containers as INodeContainer[] ?? containers.ToArray();
        // Returns early when nothing was added, so the registry is not asked for its handlers.
        if (!items.Any())
            return;
        var handlers = _Handlers.GetHandlers();
        EnumerableExtensions.ForEach(items, c => VfsProviderExtensions.AttachEventHandlers(c, handlers));
    }

    /// <summary>
    /// Mirrors AttachHandlers, removing the registered handlers from containers that left the
    /// resolver.
    /// </summary>
    private void DetachHandlers(IEnumerable<INodeContainer> containers)
    {
        var items = containers as INodeContainer[] ?? containers.ToArray();
        if (!items.Any())
            return;
        var handlers = _Handlers.GetHandlers();
        EnumerableExtensions.ForEach(items, c => VfsProviderExtensions.DetachEventHandlers(c, handlers));
    }

    /// <summary>
    /// The order here matters: filters go on before the links are created, and the routing layer
    /// wraps last, over whatever _Container is at that point.
    /// </summary>
    private void BuildContainer()
    {
        // The in-memory container carries the namespace name.
        _Container = new MemoryFileSystem(Description);
        ((IIdentified)_Container).MarkDisposed();
        // May replace _Container with a filtered wrapper. Root() calls made from the filter
        // delegates then use that wrapper.
        ApplyReadOnlyBehavior();
        // Link nodes are created under the root of the possibly filtered container, one per
        // provider of the resolver that is current at this point.
        LinkProviders(_Container.Root(), Resolver.GetProviders());
        // The final container wraps everything built so far; Root, Children, Tag and the
        // IIdentified calls all use it.
        _Container = new RoutingVfsProvider(VfsProviderExtensions.WrapProviderLayer2(_Container));
    }

    /// <summary>
    /// Runs only when Options.Enabled is true; otherwise the container stays unfiltered.
    /// </summary>
    private void ApplyReadOnlyBehavior()
    {
        if (!Options.Enabled)
            return;
        // Creating links and folders is never denied. Creating other nodes, deleting and setting
        // content are decided by this instance's Deny methods when the filtered container checks
        // an operation.
        var behavior = new ReadOnlyFileSystem.ReadOnlyBehavior
        {
            DenyCreate = DenyCreate,
            DenyDelete = DenyDelete,
            DenyCreateLink = () => false,
            DenyCreateFolder = () => false,
            DenySetContent = DenySetContent
        };
        // The wrapper replaces _Container, so later steps in BuildContainer build on the filtered
        // container.
        _Container = VfsProviderExtensions.WrapWithFilters(_Container, behavior);
    }

    /// <summary>
    /// Resolves the node through ExtractNode, then tests it with VfsNodeExtensions.IsMounted.
    /// </summary>
    private bool IsMounted(NodePath path) => VfsNodeExtensions.IsMounted(ExtractNode(path));

    /// <summary>
    /// One child link node is created under root for each provider, named after its Description
    /// and pointing at that provider's path. Aggregate always returns root as the parent, so the
    /// tree stays flat and every link is a direct child of the root.
    /// </summary>
    private void LinkProviders(Attachment root, IEnumerable<IVfsProvider> providers)
    {
        // The provider is taken once from the root and used for every link that is created.
        var target = root.Provider;
        // With no providers, Aggregate returns the seed without running the lambda, so no links
        // are created.
        providers.Aggregate(root, (parent, provider) =>
        {
            var name = provider.Description;
            var properties = new PropertyStore();
            // The link target is the provider's own root. The provider must implement INodeQuery,
            // or the cast throws.
            properties.Set("Extended property - link node target", ((INodeQuery)provider).Root());
            ((IChangeTracker)target).CreateDirectoryNode(name, parent, properties).Create();
            // Returning the seed keeps root as the parent for every step.
            return parent;
        });
    }

    /// <summary>
    /// Ensures that the drive roots of this computer are initialized.
    /// </summary>
    private static void EnsureRootsInitialized()
    {
        // Each drive becomes an in-memory link file system named after the first character of the
        // drive's name; for example, "C:\" gives "C". A drive with an empty name would make
        // First() throw InvalidOperationException.
        var drives = DriveInfo.GetDrives()
            .Select(drive => LinkFileSystem.CreateInMemory(drive.Name.First().ToString(), drive.Name))
            .ToArray();
        // The drive roots become the nodes of a single in-memory file system named RootName, which
        // is then wrapped the same way as the namespace container.
        var container = VfsProviderExtensions.WrapProviderLayer2(new MemoryFileSystem(RootName, drives.Select(d => d.Root()).Cast<VfsNode>().ToArray()));
        // The predicate accepts the candidate only while the holder is empty, so after the first
        // successful read later candidates are discarded.
        _Roots.SetIf(container, (current, candidate) => current == null);
    }

    /// <summary>
    /// group.Key is the Protocol value from GetChildren, so the provider is looked up by protocol
    /// name rather than by a full path.
    /// </summary>
    private IEnumerable<VfsNode> ResolveGroup(IGrouping<string, NodePath> group)
        => ((INodeQuery)Resolver.GetProvider(group.Key)).GetChildren(group);

    private IEnumerable<T> ResolveGroup<T>(IGrouping<string, NodePath> group) where T : class, VfsNode
        => ((INodeQuery)Resolver.GetProvider(group.Key)).GetChildren<T>(group);

    /// <summary>
    /// Creation is allowed for a link or mounted node, and under a parent path outside this
    /// namespace's root. Under the root it is allowed only when the view already holds the parent
    /// path; any other create is denied.
    /// </summary>
    private bool DenyCreate(NodePath path, VfsNode node)
    {
        // Worked cases: a link node, a mounted node, or a path not under Root().Path is allowed.
        // Under the root, a path that GetBackend already contains is allowed, and anything else is
        // denied.
        bool allowed;
        if (node.IsLink || VfsNodeExtensions.IsMounted(node) || !path.IsUnder(Root().Path))
            allowed = true;
        else
            allowed = GetBackend().ContainsPath(path);
        // The filter expects true to mean deny, so the result is inverted.
        return !allowed;
    }

    /// <summary>
    /// ExtractNode goes through the resolver, so a path whose provider cannot resolve it fails here
    /// rather than being allowed.
    /// </summary>
    private bool DenyDelete(NodePath path) => !IsMounted(path);

    /// <summary>
    /// Setting content is denied for every node but a link node (IsLink).
    /// </summary>
    private bool DenySetContent(NodePath path, FileContent content) => !ExtractNode(path).IsLink;

    #endregion
}
