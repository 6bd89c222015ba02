using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

/// <summary>Represents a way to lazily, safely and thread-safely initialize directory.</summary>
/// <remarks>
/// An instance of this class is suitable to provide both <see cref="ExtendedNode"/> and <see cref="IChangeNotifiable"/> instances.
/// </remarks>
internal partial class NodeSelector : Attachment, VfsNode, IEnumerable<VfsNode>, IEnumerable, ExtendedNode, IChangeNotifiable
{
    private readonly Func<Attachment> _realDirectoryFactory;

    private readonly Func<IVfsProvider> _providerFactory;

    private readonly ValueHolder<ProviderState> _state;

    private readonly ValueHolder<NodeSelector> _targetNode;

    private IVfsProvider _provider;

    /// <summary>
    /// Initializes a new instance of the <see cref="NodeSelector"/> class.
    /// </summary>
    /// <param name="realDirectoryFactory">Function which creates real directory.</param>
    /// <param name="vfsProviderFactory">Function which creates VFS provider.</param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="realDirectoryFactory"/> is <b>null</b> or
    /// <paramref name="vfsProviderFactory"/> is <b>null</b>.
    /// </exception>
    public NodeSelector(Func<Attachment> realDirectoryFactory, Func<IVfsProvider> vfsProviderFactory)
    {
        if (realDirectoryFactory == null) { throw new ArgumentNullException(nameof(realDirectoryFactory)); }
        if (vfsProviderFactory == null) { throw new ArgumentNullException(nameof(vfsProviderFactory)); }

        _realDirectoryFactory = realDirectoryFactory;
        _providerFactory = vfsProviderFactory;
        _state = new ValueHolder<ProviderState>(null);
        _targetNode = new ValueHolder<NodeSelector>(null);
    }

    /// <summary>
    /// Gets a <see cref="Attachment"/> used by the object.
    /// </summary>
    public Attachment ResolvedDirectory
    {
        // Every member that forwards to ResolvedDirectory forces the real directory factory to run
        // first.
        get { Start(); return _state.Item.Directory; }
    }

    /// <inherited/>
    public void OnClose() => GetPipeline().OnClose();

    /// <inherited/>
    public void OnReset() => GetPipeline().OnReset();

    /// <inherited/>
    public void OnSetProvider(IVfsProvider document) => GetPipeline().OnSetProvider(document);

    /// <inherited/>
    public void OnInvalidate() => GetPipeline().OnInvalidate();

    /// <inherited/>
    public IEnumerator<VfsNode> GetEnumerator() => ResolvedDirectory.GetEnumerator();

    /// <inherited/>
    IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)ResolvedDirectory).GetEnumerator();

    /// <inherited/>
    public IVfsProvider Provider => GetProvider();

    /// <inherited/>
    public string ProviderName => ResolvedDirectory.ProviderName;

    /// <inherited/>
    public string Name => ResolvedDirectory.Name;

    /// <inherited/>
    public string FullPath => ResolvedDirectory.FullPath;

    /// <inherited/>
    public NodePath Path => ResolvedDirectory.Path;

    /// <inherited/>
    public NodeKind Kind => NodeKind.Directory;

    /// <inherited/>
    public VfsNode Parent => ResolvedDirectory.Parent;

    /// <inherited/>
    public bool IsDirectory => true;

    /// <inherited/>
    public bool IsLazy => ResolvedDirectory.IsLazy;

    /// <inherited/>
    public bool IsFile => false;

    /// <inherited/>
    public bool IsLink => false;

    /// <inherited/>
    public long Size => ResolvedDirectory.Size;

    /// <inherited/>
    public NodeAttributes Attributes => ResolvedDirectory.Attributes;

    /// <inherited/>
    public FileTimes Timestamps => ResolvedDirectory.Timestamps;

    /// <inherited/>
    public bool IsMissing => ResolvedDirectory.IsMissing;

    /// <inherited/>
    public object UserData { get => ResolvedDirectory.UserData; set => ResolvedDirectory.UserData = value; }

    /// <inherited/>
    public IEnumerable<VfsNode> EnumerateChildren() => ((VfsNode)ResolvedDirectory).EnumerateChildren();

    /// <inherited/>
    public IEnumerable<VfsNode> EnumerateChildren(NodeKind kind) => ((VfsNode)ResolvedDirectory).EnumerateChildren(kind);

    /// <inherited/>
    public FileContent OpenContent(AccessOptions options) => ResolvedDirectory.OpenContent(options);

    /// <inherited/>
    public VfsNode Create() => ResolvedDirectory.Create();

    /// <inherited/>
    public VfsNode ResolveTarget() => ResolvedDirectory.ResolveTarget();

    /// <inherited/>
    public VfsNode GetChild(string newName) => ResolvedDirectory.GetChild(newName);

    /// <inherited/>
    public VfsNode MoveTo(VfsNode target) => ResolvedDirectory.MoveTo(target);

    /// <inherited/>
    public VfsNode CopyTo(VfsNode target) => ResolvedDirectory.CopyTo(target);

    /// <inherited/>
    public VfsNode SetContent(FileContent content) => ResolvedDirectory.SetContent(content);

    /// <inherited/>
    public VfsNode SetAttributes(NodeAttributes attributes) => ResolvedDirectory.SetAttributes(attributes);

    /// <inherited/>
    public VfsNode SetTimestamps(FileTimes times) => ResolvedDirectory.SetTimestamps(times);

    /// <inherited/>
    public bool Exists() => ResolvedDirectory.Exists();

    /// <inherited/>
    public VfsNode Navigate(Attachment directory) => ResolvedDirectory.Navigate(directory);

    /// <inherited/>
    public bool AllDescendantsMatch(Func<VfsNode, bool> predicate) => ResolvedDirectory.AllDescendantsMatch(predicate);

    /// <inherited/>
    public IVfsProvider CreateWrapper() => ResolvedDirectory.CreateWrapper();

    /// <inherited/>
    public IEnumerable<Attachment> GetFolderChildren() => ResolvedDirectory.GetFolderChildren();

    /// <inherited/>
    public IEnumerable<DirectoryHandle> GetFileChildren() => ResolvedDirectory.GetFileChildren();

    /// <inherited/>
    public VfsNode AddChild(VfsNode child) => ResolvedDirectory.AddChild(child);

    /// <inherited/>
    public NodePath GetResolvedPath() => GetNodeBuilder().GetResolvedPath();

    /// <inherited/>
    public IPropertyStore CacheStore => GetNodeBuilder().CacheStore;

    /// <inherited/>
    public VfsNode GetNode()
    {
        // A quick check with no lock. Two threads may both build a candidate here; only the first
        // stored one is kept.
        if (_targetNode.Item == null)
        {
            NodeSelector newDirectory = new NodeSelector(this);
            // Stores newDirectory only while the slot is still null, so every caller gets the same
            // instance from the re-read below.
            _targetNode.SetIf(newDirectory, (current, _) => current == null);
        }

        return _targetNode.Item;
    }

    /// <inherited/>
    public VfsNode GetTarget() => GetNode();

    /// <summary>
    /// Sets the <see cref="_state"/> if it hasn't been set already.
    /// </summary>
    public void Start()
    {
        // Once set, the state never changes, so later calls return early without running the
        // factory again.
        if (_state.Item != null)
        {
            return;
        }

        // This runs outside any lock, so under a race the factory may be called more than once;
        // its extra results are dropped, and the factory must tolerate that.
        Attachment realFolder = _realDirectoryFactory();
        IChangeNotifiable observer = realFolder as IChangeNotifiable;
        // A directory that is not an IChangeNotifiable gets a no-op sink, so OnClose, OnReset, OnSetProvider and
        // OnInvalidate never see null.
        if (observer == null)
        {
            observer = NullVisitor.Instance;
        }

        // May be null. GetResolvedPath and CacheStore then fail with a NullReferenceException.
        ExtendedNode connections = realFolder as ExtendedNode;

        ProviderState state = new ProviderState
        {
            Directory = realFolder,
            ProviderInfo = observer,
            ProtocolInfo = connections
        };
        // Directory and both views are published together as one object, so readers never see a
        // directory paired with another's pipeline.
        _state.SetIf(state, (current, _) => current == null);
    }

    /// <summary>Safely gets the <see cref="_provider"/>.</summary>
    private IVfsProvider GetProvider()
    {
        // The same race as the state: the factory may run on several threads, and CompareExchange
        // keeps the first provider stored.
        if (_provider == null)
        {
            IVfsProvider provider = _providerFactory();
            Interlocked.CompareExchange(ref _provider, provider, null);
        }

        // Read again after the exchange so a thread that lost the race returns the winner's
        // provider, not its own.
        return _provider;
    }

    /// <summary>Safely gets the <see cref="_state"/>.<see cref="IChangeNotifiable"/>.</summary>
    private IChangeNotifiable GetPipeline()
    {
        Start();
        return _state.Item.ProviderInfo;
    }

    /// <summary>Safely gets the <see cref="_state"/>.<see cref="ExtendedNode"/>.</summary>
    private ExtendedNode GetNodeBuilder()
    {
        Start();
        return _state.Item.ProtocolInfo;
    }

    /// <inherited/>
    public PropertyStore ExtendedProperties
    {
        get
        {
            Start();
            return _state.Item.Directory.ExtendedProperties;
        }
        set
        {
            Start();
            _state.Item.Directory.ExtendedProperties = value;
        }
    }

    /// <summary>Synchronized together: <see cref="Attachment"/>, <see cref="ExtendedNode"/> and <see cref="IChangeNotifiable"/>.</summary>
    private class ProviderState
    {
        /// <summary>Gets or sets a <see cref="Attachment"/>.</summary>
        public Attachment Directory { get => _directory; set => _directory = value; }

        /// <summary>Gets or sets a <see cref="ExtendedNode"/>.</summary>
        public ExtendedNode ProtocolInfo { get => _protocolInfo; set => _protocolInfo = value; }

        /// <summary>Gets or sets a <see cref="IChangeNotifiable"/>.</summary>
        public IChangeNotifiable ProviderInfo { get => _providerInfo; set => _providerInfo = value; }

        /// <summary>Container for property <see cref="Directory"/>.</summary>
        private Attachment _directory;

        /// <summary>Container for property <see cref="ProtocolInfo"/>.</summary>
        private ExtendedNode _protocolInfo;

        /// <summary>Container for property <see cref="ProviderInfo"/>.</summary>
        private IChangeNotifiable _providerInfo;
    }
}
