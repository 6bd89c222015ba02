/// <summary>
/// Base for wrappers around an INodeContainer. Every member checks for disposal first and then
/// hands the call to the wrapped provider unchanged, so a subclass overrides only the virtual
/// members whose behaviour it changes. The wrapped provider must also implement INodeQuery,
/// IVfsProvider and IPropertyStore, because the forwarding members cast to them directly and an
/// InvalidCastException surfaces at the call site otherwise.
/// </summary>
internal abstract class ProviderWrapper: INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, System.IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEventHost
{
  /// <summary>
  /// Set only after Dispose(bool) has returned. Once set, every checked member throws
  /// ObjectDisposedException.
  /// </summary>
  private bool _isDisposed;
  /// <summary>
  /// Fixed for the wrapper's lifetime. The wrapper never swaps providers, so several wrappers can
  /// stack by wrapping one another.
  /// </summary>
  private readonly INodeContainer _vfs;

  public abstract INodeContainer WrapProvider(INodeContainer vfs);

  /// <summary>
  /// A null provider is rejected here, so every later forward can assume a live target.
  /// </summary>
  protected ProviderWrapper(INodeContainer vfs) {
    if (vfs == null) throw new System.ArgumentNullException("vfsProvider");
    this._vfs = vfs;
    // Only a provider that supports batch updates is told about this wrapper. Any other provider
    // is wrapped without notice, and the null case does nothing.
    switch (vfs as IBatchUpdate) {
      case null:
        break;
      case var _:
        (vfs as IBatchUpdate).Attach(this);
        break;
    }
  }

  /// <summary>
  /// Also goes through the disposal check. Any subclass code reaching the inner provider through
  /// this property fails once the wrapper is disposed.
  /// </summary>
  public INodeContainer WrappedProvider {
    get {
      EnsureNotDisposed();
      return _vfs;
    }
  }

  public virtual string ProviderName {
    get {
      EnsureNotDisposed();
      return WrappedProvider.ProviderName;
    }
  }

  public virtual INodeInfo ProviderInfo {
    get {
      EnsureNotDisposed();
      return WrappedProvider.ProviderInfo;
    }
  }

  /// <summary>
  /// Both get and set go straight to the inner provider. The wrapper keeps no Tag of its own, so
  /// all layers of a stack share one value.
  /// </summary>
  public object Tag {
    get {
      EnsureNotDisposed();
      return WrappedProvider.Tag;
    }
    set {
      EnsureNotDisposed();
      WrappedProvider.Tag = value;
    }
  }

  public virtual Attachment OpenContext() {
    EnsureNotDisposed();
    return WrappedProvider.OpenContext();
  }

  /// <summary>
  /// The paths sequence is passed through as given. Whether it is enumerated now or later is up to
  /// the inner provider.
  /// </summary>
  public virtual System.Collections.Generic.IEnumerable<VfsNode> QueryNodes(System.Collections.Generic.IEnumerable<NodePath> paths) {
    EnsureNotDisposed();
    return ((INodeQuery)WrappedProvider).QueryNodes(paths);
  }

  /// <summary>
  /// Same as the non-generic overload. TNode filtering is done by the inner provider, not here.
  /// </summary>
  public virtual System.Collections.Generic.IEnumerable<TNode> QueryNodes<TNode>(System.Collections.Generic.IEnumerable<NodePath> paths) where TNode : class, VfsNode {
    EnsureNotDisposed();
    return ((INodeQuery)WrappedProvider).QueryNodes<TNode>(paths);
  }

  public virtual VfsNode FindNode(NodePath path) {
    EnsureNotDisposed();
    return ((INodeQuery)WrappedProvider).FindNode(path);
  }

  public virtual TNode FindNode<TNode>(NodePath path) where TNode : class, VfsNode {
    EnsureNotDisposed();
    return ((INodeQuery)WrappedProvider).FindNode<TNode>(path);
  }

  public virtual bool HasPath(NodePath path) {
    EnsureNotDisposed();
    return ((INodeQuery)WrappedProvider).HasPath(path);
  }

  public virtual bool HasNode(VfsNode node) {
    EnsureNotDisposed();
    return ((INodeQuery)WrappedProvider).HasNode(node);
  }

  /// <summary>
  /// Every mutating operation below forwards unchanged. The node or path returned is the inner
  /// provider's result, and no wrapping of returned nodes happens at this layer.
  /// </summary>
  public virtual VfsNode Create(VfsNode parentNode, VfsNode childNode) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Create(parentNode, childNode);
  }

  public virtual VfsNode Create(NodePath parentPath, VfsNode childNode) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Create(parentPath, childNode);
  }

  public virtual VfsNode AddNamed(VfsNode parentNode, string name) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).AddNamed(parentNode, name);
  }

  public virtual VfsNode AddNamed(NodePath parentPath, string name) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).AddNamed(parentPath, name);
  }

  public virtual VfsNode Link(VfsNode parentNode, VfsNode childNode) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Link(parentNode, childNode);
  }

  public virtual VfsNode Link(VfsNode parentNode, NodePath childPath) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Link(parentNode, childPath);
  }

  public virtual VfsNode Link(NodePath parentPath, VfsNode childNode) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Link(parentPath, childNode);
  }

  public virtual VfsNode Connect(VfsNode sourceNode, VfsNode destinationNode) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Connect(sourceNode, destinationNode);
  }

  public virtual VfsNode Connect(NodePath sourcePath, NodePath destinationPath) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Connect(sourcePath, destinationPath);
  }

  public virtual VfsNode Connect(NodePath sourcePath, VfsNode destinationNode) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Connect(sourcePath, destinationNode);
  }

  public virtual VfsNode Connect(VfsNode sourceNode, NodePath destinationPath) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Connect(sourceNode, destinationPath);
  }

  public virtual VfsNode Detach(VfsNode node) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Detach(node);
  }

  public virtual VfsNode Detach(NodePath path) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Detach(path);
  }

  /// <summary>
  /// The FileContent returned belongs to the caller as the inner provider hands it over. The
  /// wrapper does not track or close it on Dispose.
  /// </summary>
  public virtual FileContent Bind(NodePath path, AccessOptions options) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Bind(path, options);
  }

  public virtual FileContent Bind(VfsNode node, AccessOptions options) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Bind(node, options);
  }

  public virtual VfsNode Resolve(NodePath path, FileContent content) => ((IVfsProvider)WrappedProvider).Resolve(path, content);

  public virtual VfsNode Resolve(VfsNode node, FileContent content) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Resolve(node, content);
  }

  public virtual VfsNode Transform(VfsNode node, NodeAttributes attributes) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Transform(node, attributes);
  }

  public virtual VfsNode Transform(NodePath path, NodeAttributes attributes) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Transform(path, attributes);
  }

  public virtual long Measure(VfsNode node) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Measure(node);
  }

  public virtual long Measure(NodePath path) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Measure(path);
  }

  public virtual NodeAttributes Describe(VfsNode node) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Describe(node);
  }

  public virtual NodeAttributes Describe(NodePath path) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Describe(path);
  }

  public virtual FileTimes Inspect(VfsNode node) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Inspect(node);
  }

  public virtual FileTimes Inspect(NodePath path) => ((IVfsProvider)WrappedProvider).Inspect(path);

  public virtual VfsNode Apply(VfsNode node, FileTimes times) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Apply(node, times);
  }

  public virtual VfsNode Apply(NodePath path, FileTimes times) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Apply(path, times);
  }

  /// <summary>
  /// The kind default of NodeKind.All is declared here too. Callers that go through the wrapper
  /// without a kind get the same default as direct callers.
  /// </summary>
  public virtual System.Collections.Generic.IEnumerable<TNode> Scan<TNode>(VfsNode node, NodeKind kind = NodeKind.All) where TNode : class, VfsNode {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Scan<TNode>(node, kind);
  }

  public virtual System.Collections.Generic.IEnumerable<TNode> Scan<TNode>(NodePath path, NodeKind kind = NodeKind.All) where TNode : class, VfsNode {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Scan<TNode>(path, kind);
  }

  public virtual NodePath GetPath(VfsNode node) {
    EnsureNotDisposed();
    return WrappedProvider.GetPath(node);
  }

  /// <summary>
  /// Property reads and writes are keyed by an opaque node identifier and property name, both
  /// handed through untouched.
  /// </summary>
  public virtual TType Read<TType>(object nodeIdentifier, string propertyName) {
    EnsureNotDisposed();
    return ((IPropertyStore)WrappedProvider).Read<TType>(nodeIdentifier, propertyName);
  }

  public virtual void Write<TType>(object nodeIdentifier, string propertyName, TType propertyValue) {
    EnsureNotDisposed();
    ((IPropertyStore)WrappedProvider).Write<TType>(nodeIdentifier, propertyName, propertyValue);
  }

  /// <summary>
  /// Events are not stored on the wrapper. Each add and remove subscribes directly on the inner
  /// provider, so a handler added through the wrapper must be removed through the wrapper or the
  /// inner provider itself. Removing one that was never added is left to the inner provider's event
  /// semantics.
  /// </summary>
  public event System.EventHandler<ActivatableHolder<object>> ValueChanged {
    add {
      EnsureNotDisposed();
      WrappedProvider.ValueChanged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ValueChanged -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<Attachment>> ContextOpening {
    add {
      EnsureNotDisposed();
      WrappedProvider.ContextOpening += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ContextOpening -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<Attachment>> ContextClosing {
    add {
      EnsureNotDisposed();
      WrappedProvider.ContextClosing += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ContextClosing -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Collections.Generic.IEnumerable<NodePath>>> PathsQueried {
    add {
      EnsureNotDisposed();
      WrappedProvider.PathsQueried += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PathsQueried -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<System.Collections.Generic.IEnumerable<NodePath>, System.Collections.Generic.IEnumerable<VfsNode>>>> PathsResolving {
    add {
      EnsureNotDisposed();
      WrappedProvider.PathsResolving += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PathsResolving -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<System.Collections.Generic.IEnumerable<NodePath>, System.Collections.Generic.IEnumerable<VfsNode>>>> PathsResolved {
    add {
      EnsureNotDisposed();
      WrappedProvider.PathsResolved += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PathsResolved -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<NodePath>> PathAdded {
    add {
      EnsureNotDisposed();
      WrappedProvider.PathAdded += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PathAdded -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<NodePath, VfsNode>>> PathBinding {
    add {
      EnsureNotDisposed();
      WrappedProvider.PathBinding += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PathBinding -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<NodePath, VfsNode>>> PathBound {
    add {
      EnsureNotDisposed();
      WrappedProvider.PathBound += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PathBound -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> NodeAdded {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeAdded += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeAdded -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, bool>>> NodeUpdating {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeUpdating += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeUpdating -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, bool>>> NodeUpdated {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeUpdated += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeUpdated -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> NodeRemoving {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeRemoving += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeRemoving -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> NodeRemoved {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeRemoved += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeRemoved -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> NodeCleared {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeCleared += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeCleared -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<string, VfsNode>>> PropertyChanged {
    add {
      EnsureNotDisposed();
      WrappedProvider.PropertyChanged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PropertyChanged -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<string, VfsNode>>> PropertyChanging {
    add {
      EnsureNotDisposed();
      WrappedProvider.PropertyChanging += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PropertyChanging -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, VfsNode>>> NodeMoving {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeMoving += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeMoving -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> NodeMoved {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeMoved += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeMoved -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodePath>>> NodeLinking {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeLinking += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeLinking -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodePath>>> NodeLinked {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeLinked += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeLinked -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, VfsNode>>> NodesConnected {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodesConnected += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodesConnected -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<NodePath, VfsNode, VfsNode>>> NodesConnecting {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodesConnecting += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodesConnecting -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, VfsNode>>> LinkCreating {
    add {
      EnsureNotDisposed();
      WrappedProvider.LinkCreating += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.LinkCreating -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, VfsNode>>> LinkCreated {
    add {
      EnsureNotDisposed();
      WrappedProvider.LinkCreated += value;
    }
    remove {
      WrappedProvider.LinkCreated -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, VfsNode>>> NodeReplacing {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeReplacing += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeReplacing -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, VfsNode>>> NodeReplaced {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeReplaced += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeReplaced -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> NodeScanned {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeScanned += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeScanned -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> NodeScanning {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeScanning += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeScanning -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> NodeDescribing {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeDescribing += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeDescribing -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, FileContent>>> BindingCreated {
    add {
      EnsureNotDisposed();
      WrappedProvider.BindingCreated += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.BindingCreated -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, FileContent>>> BindingCreating {
    add {
      EnsureNotDisposed();
      WrappedProvider.BindingCreating += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.BindingCreating -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> NodeResolving {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeResolving += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeResolving -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, NodeAttributes>>> TypeAssigned {
    add {
      EnsureNotDisposed();
      WrappedProvider.TypeAssigned += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.TypeAssigned -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodeAttributes>>> TypeAssigning {
    add {
      EnsureNotDisposed();
      WrappedProvider.TypeAssigning += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.TypeAssigning -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> NodeTransforming {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeTransforming += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeTransforming -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, FileTimes>>> InspectionCompleted {
    add {
      EnsureNotDisposed();
      WrappedProvider.InspectionCompleted += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.InspectionCompleted -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, FileTimes>>> InspectionStarting {
    add {
      EnsureNotDisposed();
      WrappedProvider.InspectionStarting += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.InspectionStarting -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> NodeApplying {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeApplying += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeApplying -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> NodeApplied {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeApplied += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeApplied -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, long>>> CountChanging {
    add {
      EnsureNotDisposed();
      WrappedProvider.CountChanging += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.CountChanging -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, long>>> CountChanged {
    add {
      EnsureNotDisposed();
      WrappedProvider.CountChanged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.CountChanged -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> NodeMeasured {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeMeasured += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeMeasured -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodeAttributes>>> DescriptionChanging {
    add {
      EnsureNotDisposed();
      WrappedProvider.DescriptionChanging += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.DescriptionChanging -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodeAttributes>>> DescriptionChanged {
    add {
      EnsureNotDisposed();
      WrappedProvider.DescriptionChanged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.DescriptionChanged -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> NodeDescribed {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeDescribed += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeDescribed -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, FileTimes>>> InspectionBegun {
    add {
      WrappedProvider.InspectionBegun += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.InspectionBegun -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, FileTimes>>> InspectionEnding {
    add {
      EnsureNotDisposed();
      WrappedProvider.InspectionEnding += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.InspectionEnding -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> NodeInspected {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeInspected += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeInspected -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodeKind, System.Collections.Generic.IEnumerable<VfsNode>>>> ScanStarting {
    add {
      EnsureNotDisposed();
      WrappedProvider.ScanStarting += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ScanStarting -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodeKind, System.Collections.Generic.IEnumerable<VfsNode>>>> ScanCompleting {
    add {
      EnsureNotDisposed();
      WrappedProvider.ScanCompleting += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ScanCompleting -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, AccessOptions>>> BindOptionsSet {
    add {
      EnsureNotDisposed();
      WrappedProvider.BindOptionsSet += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.BindOptionsSet -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, AccessOptions, FileContent>>> BindingResolving {
    add {
      EnsureNotDisposed();
      WrappedProvider.BindingResolving += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.BindingResolving -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, AccessOptions, FileContent>>> BindingResolved {
    add {
      EnsureNotDisposed();
      WrappedProvider.BindingResolved += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.BindingResolved -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, string>>> NameAssigned {
    add {
      EnsureNotDisposed();
      WrappedProvider.NameAssigned += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NameAssigned -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, string, object>>> ValueWriting {
    add {
      EnsureNotDisposed();
      WrappedProvider.ValueWriting += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ValueWriting -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, string, object>>> ValueWritten {
    add {
      EnsureNotDisposed();
      WrappedProvider.ValueWritten += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ValueWritten -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, string, object>>> ValueWriteCompleted {
    add {
      EnsureNotDisposed();
      WrappedProvider.ValueWriteCompleted += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ValueWriteCompleted -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, string, object>>> ValueWriteAborting {
    add {
      EnsureNotDisposed();
      WrappedProvider.ValueWriteAborting += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ValueWriteAborting -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, string>>> NameAssigning {
    add {
      EnsureNotDisposed();
      WrappedProvider.NameAssigning += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NameAssigning -= value;
    }
  }

  /// <summary>
  /// The three mount-point operations forward the same mountPoint, context and property store.
  /// Their results come from the inner provider unchanged.
  /// </summary>
  public virtual DirectoryNode Execute(string mountPoint, Attachment context, PropertyStore properties) {
    EnsureNotDisposed();
    return WrappedProvider.Execute(mountPoint, context, properties);
  }

  public virtual DirectoryHandle Evaluate(string mountPoint, Attachment context, PropertyStore properties) {
    EnsureNotDisposed();
    return WrappedProvider.Evaluate(mountPoint, context, properties);
  }

  public virtual Attachment Prepare(string mountPoint, Attachment context, PropertyStore properties) {
    EnsureNotDisposed();
    return WrappedProvider.Prepare(mountPoint, context, properties);
  }

  /// <summary>
  /// A second call returns early, so disposing a wrapper twice disposes the inner provider once.
  /// </summary>
  public void Dispose() {
    if (_isDisposed)
      return;
    // This must run before the flag is set. Dispose(bool) reaches the inner provider through
    // WrappedProvider, whose getter would throw if the flag were already true. If Dispose(bool)
    // throws, the flag stays false and a later Dispose tries again.
    Dispose(true);
    // The class declares no finalizer. This keeps the standard pattern for subclasses that might
    // add one.
    System.GC.SuppressFinalize(this);
    _isDisposed = true;
  }

  /// <summary>
  /// Null when the inner provider does not implement IEventHost. Callers must check for null.
  /// </summary>
  public IEventHost HostAccess {
    get {
      EnsureNotDisposed();
      return WrappedProvider as IEventHost;
    }
  }

  /// <summary>
  /// The inner provider is cast with as and used at once. Here it must implement IBatchUpdate, or
  /// the call fails with a NullReferenceException.
  /// </summary>
  public virtual void Attach(INodeContainer vfsProvider) {
    EnsureNotDisposed();
    (WrappedProvider as IBatchUpdate).Attach(vfsProvider);
  }

  /// <summary>
  /// Explicit implementation, so reachable only through an IIdentified reference. It does nothing
  /// when the inner provider is not IIdentified.
  /// </summary>
  void IIdentified.FreeVfs() {
    EnsureNotDisposed();
    IIdentified vfs = GetDecoratedVfs();
    if (vfs != null)
      vfs.FreeVfs();
  }

  /// <summary>
  /// Filter-stage registration, like the other IIdentified members below, is silently skipped when
  /// the inner provider does not implement IIdentified.
  /// </summary>
  public virtual void Register(IFilterStage stage) {
    EnsureNotDisposed();
    IIdentified vfs = GetDecoratedVfs();
    if (vfs != null)
      vfs.Register(stage);
  }

  public virtual void Unregister(IFilterStage stage) {
    EnsureNotDisposed();
    IIdentified vfs = GetDecoratedVfs();
    if (vfs != null)
      vfs.Unregister(stage);
  }

  /// <summary>
  /// Null either when the inner provider is not IIdentified or when it reports no current stage.
  /// Callers cannot tell the two apart.
  /// </summary>
  public IFilterStage Current() {
    EnsureNotDisposed();
    IIdentified vfs = GetDecoratedVfs();
    return vfs != null ? vfs.Current() : null;
  }

  public void Filter(System.Func<IFilterStage, IFilterStage> filter) {
    EnsureNotDisposed();
    IIdentified vfs = GetDecoratedVfs();
    if (vfs != null)
      vfs.Filter(filter);
  }

  /// <summary>
  /// Without an IIdentified inner provider, a fresh empty NodeRegistry2 is returned each call, so
  /// results from separate calls are never the same instance.
  /// </summary>
  public virtual NodeRegistry2 NewCollection() {
    EnsureNotDisposed();
    IIdentified vfs = GetDecoratedVfs();
    return vfs != null ? vfs.NewCollection() : new NodeRegistry2();
  }

  /// <summary>
  /// Disposes the inner provider, so the wrapper owns it. A provider shared by two wrappers is
  /// disposed by whichever is disposed first. Overrides should call this base after releasing their
  /// own state, since the inner provider is unusable afterwards. The finalizer path (disposing
  /// false) touches nothing.
  /// </summary>
  protected virtual void Dispose (bool disposing) {
    if (!disposing)
      return;
    WrappedProvider.Dispose();
  }
  
  /// <summary>
  /// The exception names the concrete subclass type, not this base. A message then shows which
  /// layer of a wrapper stack was used after disposal.
  /// </summary>
  protected void EnsureNotDisposed() {
    if (_isDisposed)
      throw new System.ObjectDisposedException(GetType().FullName);
  }

  /// <summary>
  /// Null when the inner provider does not implement IIdentified. Every caller checks for null
  /// before use.
  /// </summary>
  private IIdentified GetDecoratedVfs() {
    return WrappedProvider as IIdentified;
  }
}
