using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Rebex.IO.FileSystem;

/// <summary>
/// Provides a base implementation of the <see cref="VfsNode"/> interface.
/// </summary>
internal abstract class VfsNode3 : VfsNode, IEnumerable<VfsNode>, IEnumerable, IChangeNotifiable, ExtendedNode
{
    public const string InvalidNodeTypeMessage = "Invalid node type";

    private const string AttributesKey = "___Rebex.Vfs_Attributes___";

    private const string TimestampsKey = "___Rebex.Vfs____DateTimeInfo";

    private static readonly NodeBinding _emptyBinding;

    private static readonly PropertyStore2 _cacheStore;

    private static readonly PropertyStore2 _providerStore;

    private readonly ValueHolder<NodeAttributes> _attributes;

    private readonly bool _isLazy;

    private readonly string _name;

    private readonly ValueHolder<NodePath> _path;

    private readonly ValueHolder<FileTimes> _timestamps;

    private readonly NodeKind _kind;

    private PropertyStore2 _propertyStore;

    private bool _needsRefresh;

    private bool _isClosed;

    private NodeBinding _binding;

    private PropertyStore _extendedProperties;

    private object _userData;

    /// <summary>
    /// Resolves the node that corresponds to the specified attachment.
    /// </summary>
    protected abstract VfsNode ResolveChild(Attachment attachment);

    /// <summary>
    /// Creates a node.
    /// </summary>
    /// <param name="nodeName">Name of the node.</param>
    /// <param name="nodeType">Type of the node.</param>
    /// <param name="parent">Parent of the node.</param>
    /// <param name="provider">Provider of the node.</param>
    /// <param name="attributes">The file or directory attributes.</param>
    /// <param name="isLazy">Specifies whether the node is a lazy (detached) directory node.</param>
    /// <param name="timestamps">Date and time stamps of the node.</param>
    /// <param name="userData">Arbitrary tag to be associated with this node.</param>
    protected VfsNode3(
        string nodeName,
        NodeKind nodeType, VfsNode parent, IVfsProvider provider, NodeAttributes attributes = null,
        bool isLazy = false, FileTimes timestamps = null, object userData = null)
    {
        // The default NodeKind value is rejected, so every node has a concrete kind.
        if (nodeType == default(NodeKind))
            throw new ArgumentException(InvalidNodeTypeMessage, nameof(nodeType));

        // A missing provider label is treated as an empty string for name validation.
        string label = provider != null ? provider.Description : null;
        if (label == null)
            label = string.Empty;
        if (!PathHelpers.IsSimpleName(nodeName, label))
            throw new ArgumentException(nodeName, nameof(nodeName));

        // A null parent is replaced by the detached placeholder, which IsDetached and TryAttach
        // recognise by reference or equality.
        VfsNode parentNode = parent ?? DetachedNode.Instance;
        VfsNode mountSource = VfsNodeExtensions.GetMountSource(parentNode);

        IVfsProvider actualProvider = provider;
        if (actualProvider == null)
        {
            // Without an explicit provider the node inherits the mount source's provider, but only
            // when a real parent was given; otherwise it gets its own detached provider.
            actualProvider = parent != null ? mountSource.Provider : null;
            if (actualProvider == null)
                actualProvider = new DetachedNode2();
        }

        _attributes = new ValueHolder<NodeAttributes>(attributes ?? new NodeAttributes(FileAttributes.Normal));
        _kind = nodeType;
        _name = nodeName;
        _isLazy = isLazy;
        UserData = userData;

        if (isLazy)
        {
            // Lazy nodes are always directories and are bound with no parent node, whatever kind
            // was requested.
            _kind = NodeKind.Directory;
            mountSource = null;
        }

        // The field is still null here, so this first swap always succeeds.
        TrySetBinding(new NodeBinding(actualProvider, mountSource), null);

        _timestamps = new ValueHolder<FileTimes>(timestamps ?? new FileTimes(null, null, null));
        _path = new ValueHolder<NodePath>(NodePath.Root);
        // The property store is chosen on first access, not here, because Exists needs the binding
        // and provider set above.
        _needsRefresh = true;
        _isClosed = false;
        ExtendedProperties = new PropertyStore();
    }

    /// <summary>
    /// Gets the property store currently used by this node.
    /// </summary>
    protected PropertyStore2 ActivePropertyStore
    {
        get
        {
            if (_needsRefresh)
                Refresh();

            return _propertyStore;
        }
    }

    /// <summary>
    /// Gets or sets the extended properties of the node.
    /// </summary>
    public PropertyStore ExtendedProperties
    {
        get => _extendedProperties;
        set => _extendedProperties = value;
    }

    void IChangeNotifiable.OnClose()
    {
        OnClose();
        // The closed flag must be set before Refresh so that the node switches to the provider
        // store even if it is not reported as existing.
        _isClosed = true;
        Refresh();
    }

    void IChangeNotifiable.OnReset()
    {
        OnReset();
        Refresh();
    }

    void IChangeNotifiable.OnSetProvider(IVfsProvider provider) => OnSetProvider(provider);

    void IChangeNotifiable.OnInvalidate()
    {
        OnInvalidate();
        // An empty path makes the Path getter ask the provider again on the next read.
        _path.Reset(NodePath.Root);
    }

    /// <summary>
    /// Gets the provider the node is bound to.
    /// </summary>
    public IVfsProvider Provider => GetProvider();

    /// <summary>
    /// Gets the attributes of the node.
    /// </summary>
    public NodeAttributes Attributes => ((IPropertyStore)ActivePropertyStore).ReadExtendedProperty<NodeAttributes>(this, AttributesKey);

    /// <summary>
    /// Gets the full path of the node.
    /// </summary>
    public string FullPath => Path.FullPath;

    /// <summary>
    /// Gets the <see cref="NodePath"/> value corresponding to this instance.
    /// </summary>
    public NodePath Path
    {
        get
        {
            // The path is resolved lazily from the provider and cached until it is reset to empty.
            if (!_path.Value.IsRoot)
                return _path.Value;

            NodePath path = Provider.ToNode(this);
            SetPath(path);
            return _path.Value;
        }
    }

    /// <summary>
    /// Gets the value indicating whether the node does not exist.
    /// </summary>
    public bool IsMissing => !Exists();

    /// <summary>
    /// Gets the value indicating whether the node is a directory.
    /// </summary>
    public bool IsDirectory => (Kind & NodeKind.Directory) != 0;

    /// <summary>
    /// Gets the value indicating whether the node is a file.
    /// </summary>
    public bool IsFile => (Kind & NodeKind.File) != 0;

    /// <summary>
    /// Gets the value indicating whether the node is a link.
    /// </summary>
    public bool IsLink => (Kind & NodeKind.Link) != 0;

    /// <summary>
    /// Gets the value indicating whether the node is lazy.
    /// </summary>
    public bool IsLazy => _isLazy;

    /// <summary>
    /// Gets the size of the node.
    /// </summary>
    public long Size => Provider.GetLength(this);

    /// <summary>
    /// Gets the name of the node.
    /// </summary>
    public string Name => _name;

    /// <summary>
    /// Gets the date and time stamps of the node.
    /// </summary>
    public FileTimes Timestamps => ((IPropertyStore)ActivePropertyStore).ReadExtendedProperty<FileTimes>(this, TimestampsKey);

    /// <summary>
    /// Gets the parent of the node.
    /// </summary>
    public VfsNode Parent => GetBinding().Node;

    /// <summary>
    /// Gets the name of the provider the node is bound to.
    /// </summary>
    public string ProviderName => Provider.Description;

    /// <summary>
    /// Gets the type of the node.
    /// </summary>
    public NodeKind Kind => _kind;

    /// <summary>
    /// Gets or sets the arbitrary tag to be associated with this node.
    /// </summary>
    public object UserData
    {
        get => _userData;
        set => _userData = value;
    }

    /// <summary>
    /// Creates the node in the file system.
    /// </summary>
    /// <returns>The node that has been created.</returns>
    public VfsNode Create()
    {
        // A node with a detached parent has no place to be created in.
        if (IsDetached())
            throw new FileSystemException("Operation on detached (lazy) node is not valid.");

        VfsNode created = Provider.Create(Parent, this);
        Refresh();
        return created;
    }

    public VfsNode ResolveTarget() => Provider.DetachNode(this);

    /// <summary>
    /// Gets the value indicating whether the node exists in the file system.
    /// </summary>
    public bool Exists()
    {
        // Detached nodes never exist; lazy nodes always report existence without asking the
        // provider.
        if (IsDetached())
            return false;
        if (IsLazy)
            return true;

        return ((INodeQuery)Provider).CanAdoptNode(this);
    }

    public VfsNode Navigate(Attachment attachment)
    {
        // When the attachment cannot bind this node, the child is resolved instead; the result is
        // null if the resolved node is not a VfsNode3.
        if (!TryAttach(attachment))
            return ResolveChild(attachment) as VfsNode3;

        ResetPath();
        return this;
    }

    public FileContent OpenContent(AccessOptions options) => Provider.Lookup(this, options);

    public VfsNode MoveTo(VfsNode target) => Provider.Move(this, target);

    public VfsNode CopyTo(VfsNode target) => Provider.Join(this, target);

    public VfsNode GetChild(string name) => Provider.Child(this, name);

    public VfsNode SetAttributes(NodeAttributes attributes)
    {
        // When the cache is the active store the value is written to it twice; when the provider
        // is active the cache also receives a copy, keeping it in step.
        if (IsPropertyStoreCurrent())
            _cacheStore.WriteExtendedProperty(this, AttributesKey, attributes);

        return ActivePropertyStore.WriteExtendedProperty(this, AttributesKey, attributes);
    }

    public VfsNode SetContent(FileContent content) => Provider.SetContent(this, content);

    public VfsNode SetTimestamps(FileTimes timestamps)
    {
        if (IsPropertyStoreCurrent())
            _cacheStore.WriteExtendedProperty(this, TimestampsKey, timestamps);

        return ActivePropertyStore.WriteExtendedProperty(this, TimestampsKey, timestamps);
    }

    /// <summary>
    /// Determines whether the node and all its descendants match the specified predicate.
    /// </summary>
    public bool AllDescendantsMatch(Func<VfsNode, bool> visitor)
    {
        // The visitor runs on this node before its children; the walk stops at the first node that
        // fails it.
        if (visitor == null)
            throw new ArgumentNullException(nameof(visitor));
        if (!visitor(this))
            return false;

        return EnumerateChildren().All(child => child.AllDescendantsMatch(visitor));
    }

    public IEnumerable<VfsNode> EnumerateChildren() => Provider.GetChildren<VfsNode>(this, NodeKind.All);

    /// <summary>
    /// Enumerates the children of the node.
    /// </summary>
    /// <param name="filter">Specifies the kind of nodes to be enumerated.</param>
    public IEnumerable<VfsNode> EnumerateChildren(NodeKind filter) => Provider.GetChildren<VfsNode>(this, filter);

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public IEnumerator<VfsNode> GetEnumerator() => EnumerateChildren().GetEnumerator();

    NodePath ExtendedNode.GetResolvedPath()
    {
        NodePath path = _path.Value;
        if (path.IsRoot)
            return NodeUtilities.ComputePath(this);

        return path;
    }

    IPropertyStore ExtendedNode.CacheStore => _cacheStore;

    VfsNode ExtendedNode.GetNode() => this;

    VfsNode ExtendedNode.GetTarget() => this;

    /// <summary>
    /// Determines whether the current node is equivalent to another one.
    /// </summary>
    public override bool Equals(object obj)
    {
        // Equality compares path, attributes and timestamps, so two distinct instances for the
        // same entry with the same state are equal.
        if (obj == null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;

        var other = obj as VfsNode3;
        return other != null && IsSameAs(other);
    }

    /// <inheritdoc/>
    public override int GetHashCode() => Path.GetHashCode();

    /// <inheritdoc/>
    public override string ToString() => StringFormatter.Format("Path: {0}, Type: {1}", new object[] { Path, Kind });

    protected virtual void OnInvalidate()
    {
    }

    protected virtual void OnClose()
    {
    }

    /// <summary>
    /// Binds the node to the specified provider.
    /// </summary>
    /// <param name="provider">The provider.</param>
    protected virtual void OnSetProvider(IVfsProvider provider)
    {
        NodeBinding current = GetBinding();
        var updated = new NodeBinding(provider, current.Node);
        TrySetBinding(updated, current);
        ResetPath();
    }

    protected virtual bool TryAttach(VfsNode node)
    {
        NodeBinding current = GetBinding();
        // An already attached node is never re-bound; attaching succeeds only when the given node
        // equals the current parent.
        if (current.Node != null && !ReferenceEquals(current.Node, DetachedNode.Instance))
            return current.Node.Equals(node);

        // A node whose parent is the detached placeholder, or a lazy node with no parent, is
        // attached by adopting the given node as parent and taking over that node's provider.
        var updated = new NodeBinding(node.Provider, node);
        bool result = TrySetBinding(updated, current);
        // Only the winner of the swap disposes the provider it replaced, so the previous provider
        // is disposed once even when attach calls race.
        if (result)
            ((IDisposable)current.Provider).Dispose();

        return result;
    }

    protected bool IsSameAs(VfsNode3 other)
    {
        if (!Path.Equals(other.Path)) return false;
        if (!Attributes.Equals(other.Attributes)) return false;

        return Timestamps.Equals(other.Timestamps);
    }

    protected virtual void OnReset()
    {
    }

    private void SetPath(NodePath path) => _path.Set(path);

    private bool IsPropertyStoreCurrent() => ReferenceEquals(ActivePropertyStore, _propertyStore);

    /// <summary>
    /// Reference-compare swap: the binding is replaced only if it is still the instance the caller
    /// read, so of two racing updates only the first succeeds and the other returns false.
    /// </summary>
    private bool TrySetBinding(NodeBinding update, NodeBinding expected) =>
        Interlocked.CompareExchange(ref _binding, update, expected) == expected;

    /// <summary>
    /// Reading through CompareExchange with the empty binding as both value and comparand never
    /// changes _binding unless it already holds that instance; it is used only to get an
    /// interlocked read of the current binding.
    /// </summary>
    private NodeBinding GetBinding() => Interlocked.CompareExchange(ref _binding, _emptyBinding, _emptyBinding);

    /// <summary>
    /// Selects the property store matching the current state of the node.
    /// </summary>
    private void Refresh()
    {
        PropertyStore2 current = _propertyStore;
        // Lazy nodes always use the cache store and keep the refresh flag set, so each access
        // re-selects the cache.
        if (IsLazy)
        {
            SwapPropertyStore(_cacheStore, current);
            return;
        }
        // The provider store is final for a non-lazy node, so once selected no further existence
        // checks are made.
        if (ReferenceEquals(current, _providerStore))
            return;

        // Unclosed nodes that do not exist yet keep properties in the in-memory cache; closed or
        // existing nodes read and write through the provider.
        PropertyStore2 store = !_isClosed && !Exists() ? _cacheStore : _providerStore;
        SwapPropertyStore(store, current);
        // The flag is cleared even when the swap above lost a race, since a concurrent swap has
        // already set a store.
        _needsRefresh = false;
    }

    private void SwapPropertyStore(PropertyStore2 update, PropertyStore2 expected) =>
        Interlocked.CompareExchange(ref _propertyStore, update, expected);

    private IVfsProvider GetProvider() => GetBinding().Provider;

    private bool IsDetached()
    {
        // Lazy nodes are never detached even though their binding has no parent node.
        if (!IsLazy)
            return Parent.Equals(DetachedNode.Instance);

        return false;
    }

    /// <summary>
    /// Reset to the empty path so that the next Path read recomputes it from the new binding.
    /// </summary>
    private void ResetPath() => _path.Reset((NodePath)string.Empty);

    static VfsNode3()
    {
        _emptyBinding = new NodeBinding();
        _cacheStore = new CachePropertyStore();
        _providerStore = new ProviderPropertyStore();
    }

    private class ProviderPropertyStore : PropertyStore2, IPropertyStore
    {
        public T ReadExtendedProperty<T>(object node, string key) => (T)GetValue<T>(node as VfsNode3, key);

        public void WriteExtendedProperty<T>(object node, string key, T value) => SetValue(node as VfsNode, key, value);

        public VfsNode WriteExtendedProperty<T>(VfsNode node, string key, T value) => SetValue(node, key, value);

        private static object GetValue<T>(VfsNode node, string key)
        {
            IVfsProvider provider = node.Provider;
            if (key == AttributesKey)
                return provider.GetAttributes(node);
            if (key == TimestampsKey)
                return provider.Resolve(node);

            return ((IPropertyStore)provider).ReadExtendedProperty<T>(node, key);
        }

        private VfsNode SetValue(VfsNode node, string key, object value)
        {
            // Attribute and timestamp writes return the provider's result; other keys go to the
            // provider's property store and return null.
            IVfsProvider provider = (node as VfsNode3).Provider;
            if (key == AttributesKey)
                return provider.Insert(node, (NodeAttributes)value);
            if (key == TimestampsKey)
                return provider.Attach(node, (FileTimes)value);

            ((IPropertyStore)provider).WriteExtendedProperty<object>(node, key, value);
            return null;
        }
    }

    private class CachePropertyStore : PropertyStore2, IPropertyStore
    {
        public T ReadExtendedProperty<T>(object target, string key)
        {
            var node = target as VfsNode;
            // Attributes and timestamps are kept on the mount source of the node, not necessarily
            // on the node itself; extended properties stay on the node.
            var owner = VfsNodeExtensions.GetMountSource(node) as VfsNode3;
            object result = default(T);

            if (key == AttributesKey)
            {
                result = owner._attributes.Value;
            }
            else if (key == TimestampsKey)
            {
                result = owner._timestamps.Value;
            }
            else
            {
                // A missing extended property yields default(T).
                Tuple<bool, object> entry = node.ExtendedProperties.TryGet(key);
                if (entry.Item1)
                    result = entry.Item2;
            }

            return (T)result;
        }

        public void WriteExtendedProperty<T>(object node, string key, T value) => Store(node, key, value);

        public VfsNode WriteExtendedProperty<T>(VfsNode node, string key, T value)
        {
            Store(node, key, value);
            return node;
        }

        private void Store(object target, string key, object value)
        {
            var node = target as VfsNode;
            var owner = VfsNodeExtensions.GetMountSource(node) as VfsNode3;

            if (key == AttributesKey)
            {
                owner._attributes.Set((NodeAttributes)value);
                return;
            }
            if (key == TimestampsKey)
            {
                owner._timestamps.Set((FileTimes)value);
                return;
            }

            node.ExtendedProperties.Set(key, value);
        }
    }

    private class NodeBinding
    {
        public NodeBinding(IVfsProvider provider, VfsNode node)
        {
            Provider = provider;
            Node = node;
        }

        public NodeBinding() : this(null, null) { }

        public IVfsProvider Provider { get; private set; }

        public VfsNode Node { get; private set; }
    }
}
