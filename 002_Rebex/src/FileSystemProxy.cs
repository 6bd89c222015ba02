/*
 * Wraps another document and passes every query, edit, event subscription, node-factory call and
 * script-context call straight through to it. A derived class can override the virtual members to
 * change selected behaviour, while everything else reaches the wrapped document unchanged. The
 * wrapped document is fixed in the constructor, which also hands this wrapper to it when it
 * accepts attachment. Every public member checks a disposed flag first, so after Dispose they
 * throw ObjectDisposedException. Resolver and document calls cast the wrapped object explicitly
 * and fail if it lacks the interface, whereas script-context calls test with as and quietly do
 * nothing.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Abstract base class for a document that stacks on top of another document and forwards all calls to it.
/// </summary>
internal abstract class FileSystemProxy : IDocumentEvents, IDocument, IGenericAccessor, INodeFactory, IDisposable, INodeResolver, IDocumentVisitor, IScriptContext, IDisposableNode {

    /// <summary>
    /// Set only at the end of Dispose(), after the wrapped document has been released. Until then
    /// EnsureNotDisposed lets every member through, including the Inner read inside Dispose(bool).
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Readonly and checked for null in the constructor, so it is never null. Members reach it
    /// through Inner, which adds the disposed check.
    /// </summary>
    private readonly IDocumentEvents inner;

    public abstract IDocumentEvents Reparent(IDocumentEvents source);

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemProxy"/> class.
    /// </summary>
    /// <param name="vfsProvider">The provider to decorate.</param>
    protected FileSystemProxy(IDocumentEvents vfsProvider) {
        // A null provider is rejected before any field is set, so a constructed proxy always has a
        // wrapped document.
        if (vfsProvider == null) {
            throw new ArgumentNullException(nameof(vfsProvider));
        }

        // initialize provider
        this.inner = vfsProvider;

        // initialize inner provider as well, so it has a reference to us
        if (vfsProvider is IDocumentVisitor visitor) {
            // Runs inside the base constructor. If the wrapped document calls back into this
            // object during Attach, overrides in a derived class run before that class's
            // constructor body has run. A wrapped document that is not an IDocumentVisitor is used
            // as is and is never given this proxy.
            visitor.Attach(this);
        }
    }

    #region generic provider

    /// <summary>
    /// Gets the provider to decorate.
    /// </summary>
    public IDocumentEvents Inner {
        get {
            // Even reading the wrapped document goes through the disposed check. Derived classes
            // that use Inner after Dispose therefore get ObjectDisposedException too.
            EnsureNotDisposed();

            return inner;
        }
    }

    #endregion

    #region properties

    /// <summary>
    /// Virtual, like most members here, so a derived proxy can supply its own value. The base
    /// returns the wrapped document's value.
    /// </summary>
    public virtual string DetachedName2 {
        get {
            EnsureNotDisposed();

            return Inner.DetachedName2;
        }
    }

    public virtual ChildCollection Document {
        get {
            EnsureNotDisposed();

            return Inner.Document;
        }
    }

    /// <summary>
    /// Gets or sets any arbitrary object data associated with this instance.
    /// </summary>
    public object Tag {
        // Not virtual and not stored here. The tag lives on the wrapped document, so the proxy and
        // the document it wraps read and write the same value.
        get {
            EnsureNotDisposed();

            return Inner.Tag;
        }
        set {
            EnsureNotDisposed();

            Inner.Tag = value;
        }
    }

    #endregion

    #region nodes

    /// <summary>
    /// The root comes from the wrapped document and is returned as is, without being wrapped by
    /// this proxy.
    /// </summary>
    public virtual IGroupNode GetRoot() {
        EnsureNotDisposed();

        return Inner.GetRoot();
    }

    public virtual IEnumerable<INode> SelectNodes(IEnumerable<INodePath> paths) {
        EnsureNotDisposed();

        // The explicit cast throws InvalidCastException when the wrapped document is not an
        // INodeResolver. That failure appears on the first call, not in the constructor.
        return ((INodeResolver)Inner).SelectNodes(paths);
    }

    /// <summary>
    /// The constraint matches the resolver's generic method, so the type argument passes straight
    /// through.
    /// </summary>
    public virtual IEnumerable<TNode> SelectNodes<TNode>(IEnumerable<INodePath> paths) where TNode : class, INode {
        EnsureNotDisposed();

        return ((INodeResolver)Inner).SelectNodes<TNode>(paths);
    }

    public virtual INode SelectNode(INodePath path) {
        EnsureNotDisposed();

        return ((INodeResolver)Inner).SelectNode(path);
    }

    public virtual TNode SelectNode<TNode>(INodePath path) where TNode : class, INode {
        EnsureNotDisposed();

        return ((INodeResolver)Inner).SelectNode<TNode>(path);
    }

    /// <summary>
    /// HasPath and HasNode answer from the wrapped document alone, so a derived proxy that hides or
    /// adds nodes must override these too or they will disagree with its other answers.
    /// </summary>
    public virtual bool HasPath(INodePath path) {
        EnsureNotDisposed();

        return ((INodeResolver)Inner).HasPath(path);
    }

    public virtual bool HasNode(INode node) {
        EnsureNotDisposed();

        return ((INodeResolver)Inner).HasNode(node);
    }

    /// <summary>
    /// Editing and property calls cast to IDocument the same way and throw InvalidCastException if
    /// the wrapped object lacks it. Each operation exists as node and path overloads that forward
    /// independently, so overriding only one of them leaves the other going straight to the wrapped
    /// document.
    /// </summary>
    public virtual INode Create(INode parentNode, INode childNode) {
        EnsureNotDisposed();

        return ((IDocument)Inner).Create(parentNode, childNode);
    }

    public virtual INode Create(INodePath parentPath, INode childNode) {
        EnsureNotDisposed();

        return ((IDocument)Inner).Create(parentPath, childNode);
    }

    public virtual INode FindChild(INode parentNode, string leaf) {
        EnsureNotDisposed();

        return ((IDocument)Inner).FindChild(parentNode, leaf);
    }

    public virtual INode FindChildByPath(INodePath parentPath, string leaf) {
        EnsureNotDisposed();

        return ((IDocument)Inner).FindChildByPath(parentPath, leaf);
    }

    /// <summary>
    /// AddChild, AddChildPath and AddChildByPath each forward separately. Changing how children are
    /// added means overriding all three.
    /// </summary>
    public virtual INode AddChild(INode parentNode, INode childNode) {
        EnsureNotDisposed();

        return ((IDocument)Inner).AddChild(parentNode, childNode);
    }

    public virtual INode AddChildPath(INode parentNode, INodePath childPath) {
        EnsureNotDisposed();

        return ((IDocument)Inner).AddChildPath(parentNode, childPath);
    }

    public virtual INode AddChildByPath(INodePath parentPath, INode childNode) {
        EnsureNotDisposed();

        return ((IDocument)Inner).AddChildByPath(parentPath, childNode);
    }

    /// <summary>
    /// Moves come in four overloads for every mix of node and path arguments. A derived class that
    /// changes moving must override all four, or the others bypass it.
    /// </summary>
    public virtual INode MoveNode(INode sourceNode, INode destinationNode) {
        EnsureNotDisposed();

        return ((IDocument)Inner).MoveNode(sourceNode, destinationNode);
    }

    public virtual INode MoveNodePath(INodePath sourcePath, INodePath destinationPath) {
        EnsureNotDisposed();

        return ((IDocument)Inner).MoveNodePath(sourcePath, destinationPath);
    }

    public virtual INode MoveNodeFromPath(INodePath sourcePath, INode destinationNode) {
        EnsureNotDisposed();

        return ((IDocument)Inner).MoveNodeFromPath(sourcePath, destinationNode);
    }

    public virtual INode MoveNodeToPath(INode sourceNode, INodePath destinationPath) {
        EnsureNotDisposed();

        return ((IDocument)Inner).MoveNodeToPath(sourceNode, destinationPath);
    }

    /// <summary>
    /// Removal by node and removal by path forward separately. The node returned is whatever the
    /// wrapped document returns.
    /// </summary>
    public virtual INode RemoveNode(INode node) {
        EnsureNotDisposed();

        return ((IDocument)Inner).RemoveNode(node);
    }

    public virtual INode RemoveNodePath(INodePath path) {
        EnsureNotDisposed();

        return ((IDocument)Inner).RemoveNodePath(path);
    }

    /// <summary>
    /// Options pass through unchanged; the proxy adds no defaults of its own.
    /// </summary>
    public virtual NodeInfo GetEntry(INodePath path, AccessOptions options) {
        EnsureNotDisposed();

        return ((IDocument)Inner).GetEntry(path, options);
    }

    public virtual NodeInfo GetNodeEntry(INode node, AccessOptions options) {
        EnsureNotDisposed();

        return ((IDocument)Inner).GetNodeEntry(node, options);
    }

    /// <summary>
    /// As with the getters, the setter by path and the setter by node forward separately, so an
    /// override of one does not affect the other.
    /// </summary>
    public virtual INode SetEntry(INodePath path, NodeInfo entry) {
        EnsureNotDisposed();

        return ((IDocument)Inner).SetEntry(path, entry);
    }

    public virtual INode SetNodeEntry(INode node, NodeInfo entry) {
        EnsureNotDisposed();

        return ((IDocument)Inner).SetNodeEntry(node, entry);
    }

    public virtual INode SetProperty(INode node, NodeAttributes properties) {
        EnsureNotDisposed();

        return ((IDocument)Inner).SetProperty(node, properties);
    }

    public virtual INode SetPropertyByPath(INodePath path, NodeAttributes properties) {
        EnsureNotDisposed();

        return ((IDocument)Inner).SetPropertyByPath(path, properties);
    }

    /// <summary>
    /// Size, property and attribute reads forward without caching. Each call reaches the wrapped
    /// document again.
    /// </summary>
    public virtual long GetSize(INode node) {
        EnsureNotDisposed();

        return ((IDocument)Inner).GetSize(node);
    }

    public virtual long GetSizeByPath(INodePath path) {
        EnsureNotDisposed();

        return ((IDocument)Inner).GetSizeByPath(path);
    }

    public virtual NodeAttributes GetProperty(INode node) {
        EnsureNotDisposed();

        return ((IDocument)Inner).GetProperty(node);
    }

    public virtual NodeAttributes GetPropertyByPath(INodePath path) {
        EnsureNotDisposed();

        return ((IDocument)Inner).GetPropertyByPath(path);
    }

    public virtual FileTimes GetAttribute(INode node) {
        EnsureNotDisposed();

        return ((IDocument)Inner).GetAttribute(node);
    }

    public virtual FileTimes GetAttributeByPath(INodePath path) {
        EnsureNotDisposed();

        return ((IDocument)Inner).GetAttributeByPath(path);
    }

    public virtual INode SetAttribute(INode node, FileTimes times) {
        EnsureNotDisposed();

        return ((IDocument)Inner).SetAttribute(node, times);
    }

    public virtual INode SetAttributeByPath(INodePath path, FileTimes times) {
        EnsureNotDisposed();

        return ((IDocument)Inner).SetAttributeByPath(path, times);
    }

    /// <summary>
    /// Default values on a virtual method are bound at compile time from the static type of the
    /// call. Calls through a FileSystemProxy reference get SearchScope.Default2 here, calls through
    /// an IDocument reference get that interface's default, and either way the chosen value is
    /// passed on explicitly.
    /// </summary>
    public virtual IEnumerable<T> GetChildren<T>(INode node, SearchScope scope = SearchScope.Default2) where T : class, INode {
        EnsureNotDisposed();

        return ((IDocument)Inner).GetChildren<T>(node, scope);
    }

    public virtual IEnumerable<T> GetChildrenByPath<T>(INodePath path, SearchScope scope = SearchScope.Default2) where T : class, INode {
        EnsureNotDisposed();

        return ((IDocument)Inner).GetChildrenByPath<T>(path, scope);
    }

    public virtual INodePath GetPath(INode node) {
        EnsureNotDisposed();

        return Inner.GetPath(node);
    }

    /// <summary>
    /// The node is typed as object, so any value is forwarded to the accessor without a type check
    /// here. The cast to IGenericAccessor throws InvalidCastException if the wrapped object lacks
    /// that interface.
    /// </summary>
    public virtual T GetValue<T>(object node, string name) {
        EnsureNotDisposed();

        return ((IGenericAccessor)Inner).GetValue<T>(node, name);
    }

    /// <summary>
    /// The type argument T is forwarded as given, so the accessor sees the caller's static type
    /// rather than the runtime type of value.
    /// </summary>
    public virtual void SetValue<T>(object node, string name, T value) {
        EnsureNotDisposed();

        ((IGenericAccessor)Inner).SetValue<T>(node, name, value);
    }

    #endregion

    #region Events

    /// <summary>
    /// Handlers are not stored in the proxy: add and remove attach them directly to the wrapped
    /// document's event. Handlers therefore receive whatever sender and arguments the wrapped
    /// document supplies. These accessors are not virtual, so a derived class cannot intercept
    /// events by overriding them. Each event of IDocumentEvents needs such a pair here because the
    /// class implements that interface.
    /// </summary>
    public event EventHandler<CompletableItem<object>> ValueChanged {
        add { EnsureNotDisposed(); Inner.ValueChanged += value; }
        // Removal is checked too. Unsubscribing after Dispose throws ObjectDisposedException, and
        // the handler stays registered on the wrapped document.
        remove { EnsureNotDisposed(); Inner.ValueChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<IGroupNode>> NodeAdded {
        add { EnsureNotDisposed(); Inner.NodeAdded += value; }
        remove { EnsureNotDisposed(); Inner.NodeAdded -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<IGroupNode>> NodeRemoved {
        add { EnsureNotDisposed(); Inner.NodeRemoved += value; }
        remove { EnsureNotDisposed(); Inner.NodeRemoved -= value; }
    }

    public event EventHandler<CompletableItem<IEnumerable<INodePath>>> PathsChanged {
        add { EnsureNotDisposed(); Inner.PathsChanged += value; }
        remove { EnsureNotDisposed(); Inner.PathsChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> MappingsChanged {
        add { EnsureNotDisposed(); Inner.MappingsChanged += value; }
        remove { EnsureNotDisposed(); Inner.MappingsChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<IEnumerable<INodePath>, IEnumerable<INode>>>> MappingsUpdated {
        add { EnsureNotDisposed(); Inner.MappingsUpdated += value; }
        remove { EnsureNotDisposed(); Inner.MappingsUpdated -= value; }
    }

    public event EventHandler<CompletableItem<INodePath>> PathChanged {
        add { EnsureNotDisposed(); Inner.PathChanged += value; }
        remove { EnsureNotDisposed(); Inner.PathChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> PathNodeAdded {
        add { EnsureNotDisposed(); Inner.PathNodeAdded += value; }
        remove { EnsureNotDisposed(); Inner.PathNodeAdded -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode>>> PathNodeRemoved {
        add { EnsureNotDisposed(); Inner.PathNodeRemoved += value; }
        remove { EnsureNotDisposed(); Inner.PathNodeRemoved -= value; }
    }

    public event EventHandler<CompletableItem<INode>> NodeChanged {
        add { EnsureNotDisposed(); Inner.NodeChanged += value; }
        remove { EnsureNotDisposed(); Inner.NodeChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> NodeFlagChanged {
        add { EnsureNotDisposed(); Inner.NodeFlagChanged += value; }
        remove { EnsureNotDisposed(); Inner.NodeFlagChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, bool>>> NodeFlagUpdated {
        add { EnsureNotDisposed(); Inner.NodeFlagUpdated += value; }
        remove { EnsureNotDisposed(); Inner.NodeFlagUpdated -= value; }
    }

    public event EventHandler<CompletableItem<INode>> NodeCreated {
        add { EnsureNotDisposed(); Inner.NodeCreated += value; }
        remove { EnsureNotDisposed(); Inner.NodeCreated -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<INode>> NodeDeleted {
        add { EnsureNotDisposed(); Inner.NodeDeleted += value; }
        remove { EnsureNotDisposed(); Inner.NodeDeleted -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<INode>> NodeRenamed {
        add { EnsureNotDisposed(); Inner.NodeRenamed += value; }
        remove { EnsureNotDisposed(); Inner.NodeRenamed -= value; }
    }

    public event EventHandler<CompletableItem<Tuple<string, INode>>> NamedNodeAdded {
        add { EnsureNotDisposed(); Inner.NamedNodeAdded += value; }
        remove { EnsureNotDisposed(); Inner.NamedNodeAdded -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<string, INode>>> NamedNodeRemoved {
        add { EnsureNotDisposed(); Inner.NamedNodeRemoved += value; }
        remove { EnsureNotDisposed(); Inner.NamedNodeRemoved -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> NodeLinked {
        add { EnsureNotDisposed(); Inner.NodeLinked += value; }
        remove { EnsureNotDisposed(); Inner.NodeLinked -= value; }
    }

    public event EventHandler<CompletableItem<INode>> NodeMoved {
        add { EnsureNotDisposed(); Inner.NodeMoved += value; }
        remove { EnsureNotDisposed(); Inner.NodeMoved -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>> NodePathLinked {
        add { EnsureNotDisposed(); Inner.NodePathLinked += value; }
        remove { EnsureNotDisposed(); Inner.NodePathLinked -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, INodePath>>> NodePathUnlinked {
        add { EnsureNotDisposed(); Inner.NodePathUnlinked += value; }
        remove { EnsureNotDisposed(); Inner.NodePathUnlinked -= value; }
    }

    public event EventHandler<CompletableItem<Tuple<INode, INode>>> NodeTargetsChanged {
        add { EnsureNotDisposed(); Inner.NodeTargetsChanged += value; }
        remove { EnsureNotDisposed(); Inner.NodeTargetsChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INodePath, INode, INode>>> LinkChanged {
        add { EnsureNotDisposed(); Inner.LinkChanged += value; }
        remove { EnsureNotDisposed(); Inner.LinkChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkAdded {
        add { EnsureNotDisposed(); Inner.LinkAdded += value; }
        remove { EnsureNotDisposed(); Inner.LinkAdded -= value; }
    }

    public event EventHandler<CompletableItem<Tuple<INode, INode>>> LinkUpdated {
        add { EnsureNotDisposed(); Inner.LinkUpdated += value; }
        remove { EnsureNotDisposed(); Inner.LinkUpdated -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkRemoved {
        add { EnsureNotDisposed(); Inner.LinkRemoved += value; }
        remove { EnsureNotDisposed(); Inner.LinkRemoved -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, INode>>> LinkSet {
        add { EnsureNotDisposed(); Inner.LinkSet += value; }
        remove { EnsureNotDisposed(); Inner.LinkSet -= value; }
    }

    public event EventHandler<CompletableItem<INode>> NodeStateChanged {
        add { EnsureNotDisposed(); Inner.NodeStateChanged += value; }
        remove { EnsureNotDisposed(); Inner.NodeStateChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<INode>> NodeUpdated {
        add { EnsureNotDisposed(); Inner.NodeUpdated += value; }
        remove { EnsureNotDisposed(); Inner.NodeUpdated -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<INode>> NodeRefreshed {
        add { EnsureNotDisposed(); Inner.NodeRefreshed += value; }
        remove { EnsureNotDisposed(); Inner.NodeRefreshed -= value; }
    }

    /// <summary>
    /// Like every event in this region, the handler is registered on the wrapped document under the
    /// same event name, with no translation between events.
    /// </summary>
    public event EventHandler<CompletableItem<Tuple<INode, NodeInfo>>> EntryChanged {
        add { EnsureNotDisposed(); Inner.EntryChanged += value; }
        remove { EnsureNotDisposed(); Inner.EntryChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeInfo>>> EntryUpdated {
        add { EnsureNotDisposed(); Inner.EntryUpdated += value; }
        remove { EnsureNotDisposed(); Inner.EntryUpdated -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<INode>> NodeStored {
        add { EnsureNotDisposed(); Inner.NodeStored += value; }
        remove { EnsureNotDisposed(); Inner.NodeStored -= value; }
    }

    public event EventHandler<CompletableItem<Tuple<INode, NodeAttributes>>> PropertyStored {
        add { EnsureNotDisposed(); Inner.PropertyStored += value; }
        remove { EnsureNotDisposed(); Inner.PropertyStored -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> PropertyUpdated {
        add { EnsureNotDisposed(); Inner.PropertyUpdated += value; }
        remove { EnsureNotDisposed(); Inner.PropertyUpdated -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<INode>> NodeLoaded {
        add { EnsureNotDisposed(); Inner.NodeLoaded += value; }
        remove { EnsureNotDisposed(); Inner.NodeLoaded -= value; }
    }

    public event EventHandler<CompletableItem<Tuple<INode, FileTimes>>> ExtentChanged {
        add { EnsureNotDisposed(); Inner.ExtentChanged += value; }
        remove { EnsureNotDisposed(); Inner.ExtentChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> ExtentUpdated {
        add { EnsureNotDisposed(); Inner.ExtentUpdated += value; }
        remove { EnsureNotDisposed(); Inner.ExtentUpdated -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<INode>> NodeSynced {
        add { EnsureNotDisposed(); Inner.NodeSynced += value; }
        remove { EnsureNotDisposed(); Inner.NodeSynced -= value; }
    }

    public event EventHandler<CompletableItem<INode>> NodeImported {
        add { EnsureNotDisposed(); Inner.NodeImported += value; }
        remove { EnsureNotDisposed(); Inner.NodeImported -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, long>>> SizeChanged {
        add { EnsureNotDisposed(); Inner.SizeChanged += value; }
        remove { EnsureNotDisposed(); Inner.SizeChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, long>>> SizeUpdated {
        add { EnsureNotDisposed(); Inner.SizeUpdated += value; }
        remove { EnsureNotDisposed(); Inner.SizeUpdated -= value; }
    }

    public event EventHandler<CompletableItem<INode>> NodeExported {
        add { EnsureNotDisposed(); Inner.NodeExported += value; }
        remove { EnsureNotDisposed(); Inner.NodeExported -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> TimeChanged {
        add { EnsureNotDisposed(); Inner.TimeChanged += value; }
        remove { EnsureNotDisposed(); Inner.TimeChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, NodeAttributes>>> TimeUpdated {
        add { EnsureNotDisposed(); Inner.TimeUpdated += value; }
        remove { EnsureNotDisposed(); Inner.TimeUpdated -= value; }
    }

    public event EventHandler<CompletableItem<INode>> NodeReset {
        add { EnsureNotDisposed(); Inner.NodeReset += value; }
        remove { EnsureNotDisposed(); Inner.NodeReset -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> AttributeChanged {
        add { EnsureNotDisposed(); Inner.AttributeChanged += value; }
        remove { EnsureNotDisposed(); Inner.AttributeChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, FileTimes>>> AttributeUpdated {
        add { EnsureNotDisposed(); Inner.AttributeUpdated += value; }
        remove { EnsureNotDisposed(); Inner.AttributeUpdated -= value; }
    }

    public event EventHandler<CompletableItem<INode>> NodeRenewed {
        add { EnsureNotDisposed(); Inner.NodeRenewed += value; }
        remove { EnsureNotDisposed(); Inner.NodeRenewed -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> ChildrenChanged {
        add { EnsureNotDisposed(); Inner.ChildrenChanged += value; }
        remove { EnsureNotDisposed(); Inner.ChildrenChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, SearchScope, IEnumerable<INode>>>> ChildrenUpdated {
        add { EnsureNotDisposed(); Inner.ChildrenUpdated += value; }
        remove { EnsureNotDisposed(); Inner.ChildrenUpdated -= value; }
    }

    public event EventHandler<CompletableItem<Tuple<INode, AccessOptions>>> OwnerChanged {
        add { EnsureNotDisposed(); Inner.OwnerChanged += value; }
        remove { EnsureNotDisposed(); Inner.OwnerChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> OwnerDetailsChanged {
        add { EnsureNotDisposed(); Inner.OwnerDetailsChanged += value; }
        remove { EnsureNotDisposed(); Inner.OwnerDetailsChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, AccessOptions, NodeInfo>>> OwnerDetailsUpdated {
        add { EnsureNotDisposed(); Inner.OwnerDetailsUpdated += value; }
        remove { EnsureNotDisposed(); Inner.OwnerDetailsUpdated -= value; }
    }

    public event EventHandler<CompletableItem<Tuple<INode, string>>> NameChanged {
        add { EnsureNotDisposed(); Inner.NameChanged += value; }
        remove { EnsureNotDisposed(); Inner.NameChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> NamedValueChanged {
        add { EnsureNotDisposed(); Inner.NamedValueChanged += value; }
        remove { EnsureNotDisposed(); Inner.NamedValueChanged -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> NamedValueUpdated {
        add { EnsureNotDisposed(); Inner.NamedValueUpdated += value; }
        remove { EnsureNotDisposed(); Inner.NamedValueUpdated -= value; }
    }

    public event EventHandler<CompletableItem<Tuple<INode, string, object>>> NamedValueSet {
        add { EnsureNotDisposed(); Inner.NamedValueSet += value; }
        remove { EnsureNotDisposed(); Inner.NamedValueSet -= value; }
    }

    public event EventHandler<ValueChangedEventArgs<Tuple<INode, string, object>>> NamedValueStored {
        add { EnsureNotDisposed(); Inner.NamedValueStored += value; }
        remove { EnsureNotDisposed(); Inner.NamedValueStored -= value; }
    }

    /// <summary>
    /// Last of the forwarded events; it follows the same add and remove pattern, including the
    /// disposed check on both.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<Tuple<INode, string>>> NameUpdated {
        add { EnsureNotDisposed(); Inner.NameUpdated += value; }
        remove { EnsureNotDisposed(); Inner.NameUpdated -= value; }
    }

    #endregion

    #region node factory

    /// <summary>
    /// Node creation goes to the wrapped document's factory with name, parent and attributes
    /// untouched. A derived proxy can override these three methods to change what gets created.
    /// </summary>
    public virtual IParentNode CreateTextNode(string name, IGroupNode parent, NodeAttributeStore attributes) {
        EnsureNotDisposed();

        return Inner.CreateTextNode(name, parent, attributes);
    }

    public virtual FileHandle CreateAttributeNode(string name, IGroupNode parent, NodeAttributeStore attributes) {
        EnsureNotDisposed();

        return Inner.CreateAttributeNode(name, parent, attributes);
    }

    /// <summary>
    /// Element nodes come back typed as IGroupNode, so they can be used as parents for further
    /// CreateTextNode, CreateAttributeNode or CreateElementNode calls.
    /// </summary>
    public virtual IGroupNode CreateElementNode(string name, IGroupNode parent, NodeAttributeStore attributes) {
        EnsureNotDisposed();

        return Inner.CreateElementNode(name, parent, attributes);
    }

    #endregion

    #region interface IDisposable

    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting
    /// unmanaged resources.
    /// </summary>
    public void Dispose() {
        // Once a call has completed, later calls return here at once without touching the wrapped
        // document again.
        if (disposed) {
            return;
        }
        // Runs while disposed is still false, so Dispose(bool) can still read Inner. If it throws,
        // the flag stays false and a later Dispose call tries again.
        Dispose(true);

        // Tells the runtime not to finalize this object, so Dispose(false) is not reached later
        // after managed disposal has run.
        GC.SuppressFinalize(this);

        disposed = true;
    }

    #endregion

    #region redirecting to the inner provider

    public IDisposableNode ProviderAsSource {
        get {
            EnsureNotDisposed();

            // Uses as, so it yields null instead of throwing when the wrapped document is not an
            // IDisposableNode.
            return Inner as IDisposableNode;
        }
    }

    /// <summary>
    /// The constructor has already attached this proxy. A further call passes the given source to
    /// the wrapped document, and does nothing when the wrapped document is not an IDocumentVisitor.
    /// </summary>
    public virtual void Attach(IDocumentEvents source) {
        EnsureNotDisposed();

        (Inner as IDocumentVisitor)?.Attach(source);
    }

    /// <summary>
    /// Explicit implementation, reachable only through an IScriptContext reference and not
    /// overridable by derived classes.
    /// </summary>
    void IScriptContext.Refresh() {
        EnsureNotDisposed();

        IScriptContext context = GetScriptContext();
        if (context != null) {
            context.Refresh();
        }
    }

    /// <summary>
    /// When the wrapped document is not an IScriptContext, attaching a resolver through this proxy
    /// has no effect and raises no error.
    /// </summary>
    public virtual void AttachResolver(INodeQuery resolver) {
        EnsureNotDisposed();

        IScriptContext context = GetScriptContext();
        if (context != null) {
            context.AttachResolver(resolver);
        }
    }

    /// <summary>
    /// Same silent skip as AttachResolver, with a separate override point for applying rather than
    /// attaching.
    /// </summary>
    public virtual void ApplyResolver(INodeQuery resolver) {
        EnsureNotDisposed();

        IScriptContext context = GetScriptContext();
        if (context != null) {
            context.ApplyResolver(resolver);
        }
    }

    /// <summary>
    /// Returns null when there is no script context, and otherwise whatever the context returns. If
    /// that context returns null too, callers cannot tell the two cases apart.
    /// </summary>
    public INodeQuery GetResolver() {
        EnsureNotDisposed();

        IScriptContext context = GetScriptContext();
        if (context == null) {
            return null;
        }
        return context.GetResolver();
    }

    /// <summary>
    /// Not virtual. The transform is handed on uncalled and unchecked, and without a script context
    /// it is dropped.
    /// </summary>
    public void TransformResolver(Func<INodeQuery, INodeQuery> transform) {
        EnsureNotDisposed();

        IScriptContext context = GetScriptContext();
        if (context != null) {
            context.TransformResolver(transform);
        }
    }

    /// <summary>
    /// Without a script context, each call returns a fresh NodeCache. Changes made to it are not
    /// kept anywhere this proxy can see.
    /// </summary>
    public virtual NodeCache GetExtents() {
        EnsureNotDisposed();

        IScriptContext context = GetScriptContext();
        if (context == null) {
            return new NodeCache();
        }
        return context.GetExtents();
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing">
    /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release
    /// only unmanaged resources.
    /// </param>
    protected virtual void Dispose(bool disposing) {
        // Calls with false return before touching Inner. Inner still works below because the
        // disposed flag is set only after this method returns. Overrides that need Inner should
        // use it before calling the base method, which disposes the wrapped document.
        if (!disposing) {
            return;
        }

        // release provider resources
        Inner.Dispose();
    }

    /// <summary>
    /// Throws an ObjectDisposedException object if this provider has already been disposed.
    /// </summary>
    protected void EnsureNotDisposed() {
        // GetType() gives the runtime type, so the exception names the derived proxy class rather
        // than FileSystemProxy.
        if (this.disposed) {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }

    /// <summary>
    /// Yields null when the wrapped document is not an IScriptContext. Every caller checks for null
    /// before using the result, and the Inner read adds its own disposed check.
    /// </summary>
    private IScriptContext GetScriptContext() => Inner as IScriptContext;

    #endregion
}
