/// <summary>
/// Forwards queries, edits, property access, event subscriptions and factory calls to one wrapped
/// node container, and refuses use after disposal, so a subclass can override only the virtual
/// members it needs to change and inherit pass-through behaviour for the rest. The constructor
/// stores the inner container and, when it implements IBatchUpdate, attaches this wrapper to it.
/// Most members first call EnsureNotDisposed, then go through WrappedProvider and, where needed,
/// cast it to INodeQuery, IVfsProvider or IPropertyStore. Ownership, identity and backend calls
/// reach the inner container only when it implements IIdentified, and disposing the wrapper
/// disposes the inner container too.
/// </summary>
internal abstract class ProviderWrapper: INodeContainer, IVfsProvider, IPropertyStore, IChangeTracker, System.IDisposable, INodeQuery, IBatchUpdate, IIdentified, IEventHost
{
  /// <summary>
  /// Set by Dispose and never cleared; once it is true, EnsureNotDisposed makes the members that
  /// call it throw ObjectDisposedException, including the WrappedProvider getter.
  /// </summary>
  private bool _isDisposed;
  /// <summary>
  /// The inner container that forwarded calls reach; readonly, assigned once in the constructor and
  /// never null, because the constructor rejects null.
  /// </summary>
  private readonly INodeContainer _vfs;

  /// <summary>
  /// Left entirely to subclasses; nothing in this class calls it, so the container it returns is
  /// decided by the override alone.
  /// </summary>
  public abstract INodeContainer WrapProvider(INodeContainer vfs);

  /// <summary>
  /// The field is stored before this wrapper is offered to the inner container, so any call the
  /// inner container makes back into this wrapper during Attach already finds _vfs set.
  /// </summary>
  protected ProviderWrapper(INodeContainer vfs) {
    // A null container is rejected before any field is set, so every constructed wrapper has an
    // inner container.
    if (vfs == null) throw new System.ArgumentNullException("vfsProvider");
    this._vfs = vfs;
    // The switch is a type test: the null case covers containers that do not implement
    // IBatchUpdate, and the discard case hands this wrapper to every other container's Attach. For
    // example, wrapping a container that implements only INodeContainer takes the first branch and
    // attaches nothing.
    switch (vfs as IBatchUpdate) {
      case null:
        break;
      case var _:
        (vfs as IBatchUpdate).Attach(this);
        break;
    }
  }

  /// <summary>
  /// Raw access to the inner container; it checks disposal itself, so Dispose(bool) can read it
  /// only while _isDisposed is still false.
  /// </summary>
  public INodeContainer WrappedProvider {
    get {
      EnsureNotDisposed();
      return _vfs;
    }
  }

  /// <summary>
  /// Virtual pass-throughs like this one let a subclass replace a single answer, such as the
  /// description, while everything else still comes from the inner container.
  /// </summary>
  public virtual string Description {
    get {
      EnsureNotDisposed();
      return WrappedProvider.Description;
    }
  }

  public virtual INodeInfo Children {
    get {
      EnsureNotDisposed();
      return WrappedProvider.Children;
    }
  }

  /// <summary>
  /// Not virtual; the tag lives only on the inner container, so a value set here is the value the
  /// inner container reports, and the reverse.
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

  /// <summary>
  /// When the inner container is itself a ProviderWrapper, the call passes down through each layer
  /// in turn and returns the innermost container's root unchanged.
  /// </summary>
  public virtual Attachment Root() {
    EnsureNotDisposed();
    return WrappedProvider.Root();
  }

  /// <summary>
  /// Needs the inner container to implement INodeQuery; if it does not, the explicit cast throws
  /// InvalidCastException on this call, not at construction. The other INodeQuery members below
  /// follow the same rule.
  /// </summary>
  public virtual System.Collections.Generic.IEnumerable<VfsNode> GetChildren(System.Collections.Generic.IEnumerable<NodePath> paths) {
    EnsureNotDisposed();
    return ((INodeQuery)WrappedProvider).GetChildren(paths);
  }

  public virtual System.Collections.Generic.IEnumerable<TNode> GetChildren<TNode>(System.Collections.Generic.IEnumerable<NodePath> paths) where TNode : class, VfsNode {
    EnsureNotDisposed();
    return ((INodeQuery)WrappedProvider).GetChildren<TNode>(paths);
  }

  public virtual VfsNode ExtractNode(NodePath path) {
    EnsureNotDisposed();
    return ((INodeQuery)WrappedProvider).ExtractNode(path);
  }

  /// <summary>
  /// The type argument is passed on unchanged, so any filtering or casting to TNode happens in the
  /// inner container.
  /// </summary>
  public virtual TNode ExtractNode<TNode>(NodePath path) where TNode : class, VfsNode {
    EnsureNotDisposed();
    return ((INodeQuery)WrappedProvider).ExtractNode<TNode>(path);
  }

  public virtual bool CanAdoptPath(NodePath path) {
    EnsureNotDisposed();
    return ((INodeQuery)WrappedProvider).CanAdoptPath(path);
  }

  public virtual bool CanAdoptNode(VfsNode node) {
    EnsureNotDisposed();
    return ((INodeQuery)WrappedProvider).CanAdoptNode(node);
  }

  /// <summary>
  /// Most IVfsProvider members from here on share one pattern: check disposal, cast the inner
  /// container to IVfsProvider and return its result unchanged. An inner container lacking that
  /// interface makes each of them throw InvalidCastException.
  /// </summary>
  public virtual VfsNode Create(VfsNode parentNode, VfsNode childNode) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Create(parentNode, childNode);
  }

  public virtual VfsNode Create(NodePath parentPath, VfsNode childNode) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Create(parentPath, childNode);
  }

  public virtual VfsNode Child(VfsNode parentNode, string name) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Child(parentNode, name);
  }

  public virtual VfsNode Child(NodePath parentPath, string name) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Child(parentPath, name);
  }

  public virtual VfsNode Join(VfsNode parentNode, VfsNode childNode) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Join(parentNode, childNode);
  }

  public virtual VfsNode Join(VfsNode parentNode, NodePath childPath) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Join(parentNode, childPath);
  }

  public virtual VfsNode Join(NodePath parentPath, VfsNode childNode) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Join(parentPath, childNode);
  }

  public virtual VfsNode Move(VfsNode sourceNode, VfsNode destinationNode) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Move(sourceNode, destinationNode);
  }

  public virtual VfsNode Move(NodePath sourcePath, NodePath destinationPath) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Move(sourcePath, destinationPath);
  }

  public virtual VfsNode Move(NodePath sourcePath, VfsNode destinationNode) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Move(sourcePath, destinationNode);
  }

  public virtual VfsNode Move(VfsNode sourceNode, NodePath destinationPath) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Move(sourceNode, destinationPath);
  }

  public virtual VfsNode DetachNode(VfsNode node) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).DetachNode(node);
  }

  public virtual VfsNode DetachByPath(NodePath path) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).DetachByPath(path);
  }

  /// <summary>
  /// The access options are handed over untouched; this wrapper applies none of them itself.
  /// </summary>
  public virtual FileContent Lookup(NodePath path, AccessOptions options) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Lookup(path, options);
  }

  public virtual FileContent Lookup(VfsNode node, AccessOptions options) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Lookup(node, options);
  }

  public virtual VfsNode SetContent(NodePath path, FileContent content) => ((IVfsProvider)WrappedProvider).SetContent(path, content);

  public virtual VfsNode SetContent(VfsNode node, FileContent content) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).SetContent(node, content);
  }

  public virtual VfsNode Insert(VfsNode node, NodeAttributes attributes) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Insert(node, attributes);
  }

  public virtual VfsNode Insert(NodePath path, NodeAttributes attributes) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Insert(path, attributes);
  }

  /// <summary>
  /// Node and path forms stay separate all the way down: GetLength reaches the inner GetLength and
  /// GetLengthByPath the inner GetLengthByPath, never each other.
  /// </summary>
  public virtual long GetLength(VfsNode node) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).GetLength(node);
  }

  public virtual long GetLengthByPath(NodePath path) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).GetLengthByPath(path);
  }

  public virtual NodeAttributes GetAttributes(VfsNode node) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).GetAttributes(node);
  }

  public virtual NodeAttributes GetAttributesByPath(NodePath path) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).GetAttributesByPath(path);
  }

  public virtual FileTimes Resolve(VfsNode node) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Resolve(node);
  }

  public virtual FileTimes Resolve(NodePath path) => ((IVfsProvider)WrappedProvider).Resolve(path);

  /// <summary>
  /// This two-argument Attach is an IVfsProvider overload unrelated to Attach(INodeContainer)
  /// further down; C# picks between them by argument count and types.
  /// </summary>
  public virtual VfsNode Attach(VfsNode node, FileTimes times) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Attach(node, times);
  }

  public virtual VfsNode Attach(NodePath path, FileTimes times) {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).Attach(path, times);
  }

  /// <summary>
  /// NodeKind.All is the default only when the call is made through a reference typed as this
  /// class. C# takes optional values from the static type at the call site, so a different default
  /// declared by an override applies only when calling through the subclass type.
  /// </summary>
  public virtual System.Collections.Generic.IEnumerable<TNode> GetChildren<TNode>(VfsNode node, NodeKind kind = NodeKind.All) where TNode : class, VfsNode {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).GetChildren<TNode>(node, kind);
  }

  public virtual System.Collections.Generic.IEnumerable<TNode> GetChildrenByPath<TNode>(NodePath path, NodeKind kind = NodeKind.All) where TNode : class, VfsNode {
    EnsureNotDisposed();
    return ((IVfsProvider)WrappedProvider).GetChildrenByPath<TNode>(path, kind);
  }

  /// <summary>
  /// Called on INodeContainer without a cast, unlike its neighbours, so it needs no extra interface
  /// on the inner container.
  /// </summary>
  public virtual NodePath ToNode(VfsNode node) {
    EnsureNotDisposed();
    return WrappedProvider.ToNode(node);
  }

  /// <summary>
  /// Extended properties are reached only through the inner container's IPropertyStore; this
  /// wrapper keeps no copy, so both reads and writes land in the inner container's own store.
  /// </summary>
  public virtual TType ReadExtendedProperty<TType>(object nodeIdentifier, string propertyName) {
    EnsureNotDisposed();
    return ((IPropertyStore)WrappedProvider).ReadExtendedProperty<TType>(nodeIdentifier, propertyName);
  }

  public virtual void WriteExtendedProperty<TType>(object nodeIdentifier, string propertyName, TType propertyValue) {
    EnsureNotDisposed();
    ((IPropertyStore)WrappedProvider).WriteExtendedProperty<TType>(nodeIdentifier, propertyName, propertyValue);
  }

  /// <summary>
  /// Every event accessor below adds or removes the caller's delegate on the inner container's
  /// matching event, so the wrapper keeps no handler list of its own. Handlers added before Dispose
  /// stay registered there, and removing a handler through either object detaches the same
  /// delegate. Most accessors also check disposal first.
  /// </summary>
  public event System.EventHandler<ActivatableHolder<object>> Changed {
    add {
      EnsureNotDisposed();
      WrappedProvider.Changed += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Changed -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<Attachment>> Resolving {
    add {
      EnsureNotDisposed();
      WrappedProvider.Resolving += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Resolving -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<Attachment>> Resolved {
    add {
      EnsureNotDisposed();
      WrappedProvider.Resolved += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Resolved -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Collections.Generic.IEnumerable<NodePath>>> ChildrenListed {
    add {
      EnsureNotDisposed();
      WrappedProvider.ChildrenListed += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ChildrenListed -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<System.Collections.Generic.IEnumerable<NodePath>, System.Collections.Generic.IEnumerable<VfsNode>>>> ChildrenSorted {
    add {
      EnsureNotDisposed();
      WrappedProvider.ChildrenSorted += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ChildrenSorted -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<System.Collections.Generic.IEnumerable<NodePath>, System.Collections.Generic.IEnumerable<VfsNode>>>> BatchChanged {
    add {
      EnsureNotDisposed();
      WrappedProvider.BatchChanged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.BatchChanged -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<NodePath>> KeyAdded {
    add {
      EnsureNotDisposed();
      WrappedProvider.KeyAdded += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.KeyAdded -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<NodePath, VfsNode>>> EntryAdded {
    add {
      EnsureNotDisposed();
      WrappedProvider.EntryAdded += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.EntryAdded -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<NodePath, VfsNode>>> EntryRemoved {
    add {
      EnsureNotDisposed();
      WrappedProvider.EntryRemoved += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.EntryRemoved -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> ValueAdded {
    add {
      EnsureNotDisposed();
      WrappedProvider.ValueAdded += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ValueAdded -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, bool>>> ValueChanging {
    add {
      EnsureNotDisposed();
      WrappedProvider.ValueChanging += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ValueChanging -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, bool>>> ValueChanged {
    add {
      EnsureNotDisposed();
      WrappedProvider.ValueChanged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ValueChanged -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> ValueRemoved {
    add {
      EnsureNotDisposed();
      WrappedProvider.ValueRemoved += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ValueRemoved -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> ValuesReset {
    add {
      EnsureNotDisposed();
      WrappedProvider.ValuesReset += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ValuesReset -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> ItemAdded {
    add {
      EnsureNotDisposed();
      WrappedProvider.ItemAdded += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ItemAdded -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<string, VfsNode>>> EntryChanged {
    add {
      EnsureNotDisposed();
      WrappedProvider.EntryChanged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.EntryChanged -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<string, VfsNode>>> EntryRenamed {
    add {
      EnsureNotDisposed();
      WrappedProvider.EntryRenamed += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.EntryRenamed -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, VfsNode>>> PairAdded {
    add {
      EnsureNotDisposed();
      WrappedProvider.PairAdded += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PairAdded -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> ItemRemoved {
    add {
      EnsureNotDisposed();
      WrappedProvider.ItemRemoved += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ItemRemoved -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodePath>>> RecordUpdated {
    add {
      EnsureNotDisposed();
      WrappedProvider.RecordUpdated += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.RecordUpdated -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodePath>>> RecordDeleted {
    add {
      EnsureNotDisposed();
      WrappedProvider.RecordDeleted += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.RecordDeleted -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, VfsNode>>> PairChanged {
    add {
      EnsureNotDisposed();
      WrappedProvider.PairChanged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PairChanged -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<NodePath, VfsNode, VfsNode>>> TripleChanged {
    add {
      EnsureNotDisposed();
      WrappedProvider.TripleChanged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.TripleChanged -= value;
    }
  }

  /// <summary>
  /// PairAdded2 and PairAdded share an argument type but map to two different events on the inner
  /// container; subscribing to one does not subscribe to the other.
  /// </summary>
  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, VfsNode>>> PairAdded2 {
    add {
      EnsureNotDisposed();
      WrappedProvider.PairAdded2 += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PairAdded2 -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, VfsNode>>> PairRemoved {
    add {
      EnsureNotDisposed();
      WrappedProvider.PairRemoved += value;
    }
    remove {
      WrappedProvider.PairRemoved -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, VfsNode>>> PairReplaced {
    add {
      EnsureNotDisposed();
      WrappedProvider.PairReplaced += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PairReplaced -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, VfsNode>>> PairCleared {
    add {
      EnsureNotDisposed();
      WrappedProvider.PairCleared += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.PairCleared -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> ItemAdded2 {
    add {
      EnsureNotDisposed();
      WrappedProvider.ItemAdded2 += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ItemAdded2 -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> ItemRemoved2 {
    add {
      EnsureNotDisposed();
      WrappedProvider.ItemRemoved2 += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ItemRemoved2 -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> ItemChanged {
    add {
      EnsureNotDisposed();
      WrappedProvider.ItemChanged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ItemChanged -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, FileContent>>> EntryAdded2 {
    add {
      EnsureNotDisposed();
      WrappedProvider.EntryAdded2 += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.EntryAdded2 -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, FileContent>>> EntryRemoved2 {
    add {
      EnsureNotDisposed();
      WrappedProvider.EntryRemoved2 += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.EntryRemoved2 -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> StateChanged {
    add {
      EnsureNotDisposed();
      WrappedProvider.StateChanged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.StateChanged -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, NodeAttributes>>> Completed {
    add {
      EnsureNotDisposed();
      WrappedProvider.Completed += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Completed -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodeAttributes>>> Progressed {
    add {
      EnsureNotDisposed();
      WrappedProvider.Progressed += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Progressed -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> Started {
    add {
      EnsureNotDisposed();
      WrappedProvider.Started += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Started -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, FileTimes>>> ItemAdded3 {
    add {
      EnsureNotDisposed();
      WrappedProvider.ItemAdded3 += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ItemAdded3 -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, FileTimes>>> ItemUpdated {
    add {
      EnsureNotDisposed();
      WrappedProvider.ItemUpdated += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ItemUpdated -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<VfsNode>> ItemRemoved3 {
    add {
      EnsureNotDisposed();
      WrappedProvider.ItemRemoved3 += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ItemRemoved3 -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> BatchCompleted {
    add {
      EnsureNotDisposed();
      WrappedProvider.BatchCompleted += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.BatchCompleted -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, long>>> ProgressChanged {
    add {
      EnsureNotDisposed();
      WrappedProvider.ProgressChanged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ProgressChanged -= value;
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

  public event System.EventHandler<ActivatableHolder<VfsNode>> Faulted {
    add {
      EnsureNotDisposed();
      WrappedProvider.Faulted += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Faulted -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodeAttributes>>> StateChanged2 {
    add {
      EnsureNotDisposed();
      WrappedProvider.StateChanged2 += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.StateChanged2 -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodeAttributes>>> Opened {
    add {
      EnsureNotDisposed();
      WrappedProvider.Opened += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Opened -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> Closed {
    add {
      EnsureNotDisposed();
      WrappedProvider.Closed += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Closed -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, FileTimes>>> Renamed {
    add {
      WrappedProvider.Renamed += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Renamed -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, FileTimes>>> Moved {
    add {
      EnsureNotDisposed();
      WrappedProvider.Moved += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Moved -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<VfsNode>> Deleted {
    add {
      EnsureNotDisposed();
      WrappedProvider.Deleted += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Deleted -= value;
    }
  }

  /// <summary>
  /// Tuple arguments arrive exactly as the inner container builds them; this wrapper never raises
  /// events or alters their arguments.
  /// </summary>
  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodeKind, System.Collections.Generic.IEnumerable<VfsNode>>>> Copied {
    add {
      EnsureNotDisposed();
      WrappedProvider.Copied += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Copied -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, NodeKind, System.Collections.Generic.IEnumerable<VfsNode>>>> Shared {
    add {
      EnsureNotDisposed();
      WrappedProvider.Shared += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Shared -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, AccessOptions>>> Flagged {
    add {
      EnsureNotDisposed();
      WrappedProvider.Flagged += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Flagged -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, AccessOptions, FileContent>>> NodeAdded {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeAdded += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeAdded -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, AccessOptions, FileContent>>> NodeRemoved {
    add {
      EnsureNotDisposed();
      WrappedProvider.NodeRemoved += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.NodeRemoved -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, string>>> Failed {
    add {
      EnsureNotDisposed();
      WrappedProvider.Failed += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Failed -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, string, object>>> ValueSet {
    add {
      EnsureNotDisposed();
      WrappedProvider.ValueSet += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ValueSet -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, string, object>>> ValueUpdated {
    add {
      EnsureNotDisposed();
      WrappedProvider.ValueUpdated += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.ValueUpdated -= value;
    }
  }

  public event System.EventHandler<ActivatableHolder<System.Tuple<VfsNode, string, object>>> Rejected {
    add {
      EnsureNotDisposed();
      WrappedProvider.Rejected += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Rejected -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, string, object>>> Cancelled {
    add {
      EnsureNotDisposed();
      WrappedProvider.Cancelled += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.Cancelled -= value;
    }
  }

  public event System.EventHandler<ChangeArgs<System.Tuple<VfsNode, string>>> MessageReceived {
    add {
      EnsureNotDisposed();
      WrappedProvider.MessageReceived += value;
    }
    remove {
      EnsureNotDisposed();
      WrappedProvider.MessageReceived -= value;
    }
  }

  /// <summary>
  /// These three factory methods call INodeContainer directly and return whatever the inner
  /// container builds from the mount point, context and property store; a subclass can override
  /// them to produce different nodes.
  /// </summary>
  public virtual DirectoryNode CreateDirectoryNode(string mountPoint, Attachment context, PropertyStore properties) {
    EnsureNotDisposed();
    return WrappedProvider.CreateDirectoryNode(mountPoint, context, properties);
  }

  public virtual DirectoryHandle CreateFileNode(string mountPoint, Attachment context, PropertyStore properties) {
    EnsureNotDisposed();
    return WrappedProvider.CreateFileNode(mountPoint, context, properties);
  }

  public virtual Attachment CreateFolderEntry(string mountPoint, Attachment context, PropertyStore properties) {
    EnsureNotDisposed();
    return WrappedProvider.CreateFolderEntry(mountPoint, context, properties);
  }

  public void Dispose() {
    // A second call returns at once, so this wrapper disposes the inner container no more than
    // once.
    if (_isDisposed)
      return;
    // Dispose(true) runs before the flag is set because it reaches the inner container through
    // WrappedProvider, whose getter would otherwise throw ObjectDisposedException.
    // SuppressFinalize matters only if a subclass adds a finalizer; none is declared here.
    Dispose(true);
    System.GC.SuppressFinalize(this);
    _isDisposed = true;
  }

  /// <summary>
  /// Null when the inner container does not implement IEventHost; the as cast never throws.
  /// </summary>
  public IEventHost EventHost {
    get {
      EnsureNotDisposed();
      return WrappedProvider as IEventHost;
    }
  }

  /// <summary>
  /// The inner provider is told only when it implements IBatchUpdate, as in the constructor; any
  /// other provider is skipped.
  /// </summary>
  public virtual void Attach(INodeContainer vfsProvider) {
    // Unlike the constructor, which passes this wrapper itself, this forwards the caller's
    // container unchanged.
    EnsureNotDisposed();
    (WrappedProvider as IBatchUpdate)?.Attach(vfsProvider);
  }

  /// <summary>
  /// Explicit implementation, so it is reachable only through an IIdentified reference. Like the
  /// other IIdentified members, it does nothing when the inner container does not implement
  /// IIdentified.
  /// </summary>
  void IIdentified.MarkDisposed() {
    EnsureNotDisposed();
    IIdentified vfs = GetDecoratedVfs();
    if (vfs != null)
      vfs.MarkDisposed();
  }

  /// <summary>
  /// This wrapper stores no owner of its own; the stage goes to the inner container, and GetOwner
  /// later reads it back from there.
  /// </summary>
  public virtual void SetOwner(IFilterStage stage) {
    EnsureNotDisposed();
    IIdentified vfs = GetDecoratedVfs();
    if (vfs != null)
      vfs.SetOwner(stage);
  }

  public virtual void ReleaseOwner(IFilterStage stage) {
    EnsureNotDisposed();
    IIdentified vfs = GetDecoratedVfs();
    if (vfs != null)
      vfs.ReleaseOwner(stage);
  }

  /// <summary>
  /// Returns null when there is no IIdentified inner container, so callers must handle a missing
  /// owner.
  /// </summary>
  public IFilterStage GetOwner() {
    EnsureNotDisposed();
    IIdentified vfs = GetDecoratedVfs();
    return vfs != null ? vfs.GetOwner() : null;
  }

  /// <summary>
  /// The filter function is passed through uncalled; whether and when it runs is up to the inner
  /// container, and with no IIdentified inner container it never runs.
  /// </summary>
  public void TransformOwner(System.Func<IFilterStage, IFilterStage> filter) {
    EnsureNotDisposed();
    IIdentified vfs = GetDecoratedVfs();
    if (vfs != null)
      vfs.TransformOwner(filter);
  }

  /// <summary>
  /// Without an IIdentified inner container a new NodeRegistry2 is built on each call, so two calls
  /// return different instances and nothing added to one is seen through the next.
  /// </summary>
  public virtual NodeRegistry2 GetBackend() {
    EnsureNotDisposed();
    IIdentified vfs = GetDecoratedVfs();
    return vfs != null ? vfs.GetBackend() : new NodeRegistry2();
  }

  /// <summary>
  /// With disposing false nothing is touched; with true the inner container is disposed, so
  /// wrapping a container hands its lifetime to the wrapper. An override that does not call this
  /// base method leaves the inner container undisposed.
  /// </summary>
  protected virtual void Dispose (bool disposing) {
    if (!disposing)
      return;
    WrappedProvider.Dispose();
  }
  
  /// <summary>
  /// The exception is named after the runtime type's full name, so a subclass instance reports its
  /// own class rather than ProviderWrapper.
  /// </summary>
  protected void EnsureNotDisposed() {
    if (_isDisposed)
      throw new System.ObjectDisposedException(GetType().FullName);
  }

  /// <summary>
  /// Returns null instead of throwing when the inner container lacks IIdentified; each IIdentified
  /// member above checks for that null before calling through.
  /// </summary>
  private IIdentified GetDecoratedVfs() {
    return WrappedProvider as IIdentified;
  }
}
