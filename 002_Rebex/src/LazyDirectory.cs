using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

/// <summary>Represents a way to lazily, safely and thread-safely initialize directory.</summary>
/// <remarks>
/// An instance of this class is suitable to provide both <see cref="INodeBuilder"/> and <see cref="IPipeline"/> instances.
/// </remarks>
internal partial class LazyDirectory : IGroupNode, INode, IEnumerable<INode>, IEnumerable, INodeBuilder, IPipeline
{
    private readonly Func<IGroupNode> _realDirectoryFactory;

    private readonly Func<IDocument> _providerFactory;

    private readonly ValueHolder<ProviderState> _state;

    private readonly ValueHolder<LazyDirectory> _targetNode;

    private IDocument _provider;

    /// <summary>
    /// Initializes a new instance of the <see cref="LazyDirectory"/> class.
    /// </summary>
    /// <param name="realDirectoryFactory">Function which creates real directory.</param>
    /// <param name="vfsProviderFactory">Function which creates VFS provider.</param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="realDirectoryFactory"/> is <b>null</b> or
    /// <paramref name="vfsProviderFactory"/> is <b>null</b>.
    /// </exception>
    public LazyDirectory(Func<IGroupNode> realDirectoryFactory, Func<IDocument> vfsProviderFactory)
    {
        if (realDirectoryFactory == null) { throw new ArgumentNullException(nameof(realDirectoryFactory)); }
        if (vfsProviderFactory == null) { throw new ArgumentNullException(nameof(vfsProviderFactory)); }

        _realDirectoryFactory = realDirectoryFactory;
        _providerFactory = vfsProviderFactory;
        _state = new ValueHolder<ProviderState>(null);
        _targetNode = new ValueHolder<LazyDirectory>(null);
    }

    /// <summary>
    /// Gets a <see cref="IGroupNode"/> used by the object.
    /// </summary>
    public IGroupNode ResolvedDirectory
    {
        // Every member that forwards to ResolvedDirectory forces the real directory factory to run
        // first.
        get { EnsureInitialized(); return _state.rtt.Directory; }
    }

    /// <inherited/>
    public void Flush() => GetPipeline().Flush();

    /// <inherited/>
    public void Reset() => GetPipeline().Reset();

    /// <inherited/>
    public void Apply(IDocument document) => GetPipeline().Apply(document);

    /// <inherited/>
    public void Commit() => GetPipeline().Commit();

    /// <inherited/>
    public IEnumerator<INode> GetEnumerator() => ResolvedDirectory.GetEnumerator();

    /// <inherited/>
    IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)ResolvedDirectory).GetEnumerator();

    /// <inherited/>
    public IDocument Provider => GetProvider();

    /// <inherited/>
    public string DisplayName => ResolvedDirectory.DisplayName;

    /// <inherited/>
    public string FileName => ResolvedDirectory.FileName;

    /// <inherited/>
    public string Alias => ResolvedDirectory.Alias;

    /// <inherited/>
    public INodePath FullPath => ResolvedDirectory.FullPath;

    /// <inherited/>
    public SearchScope Kind => SearchScope.tmz;

    /// <inherited/>
    public INode NextSibling => ResolvedDirectory.NextSibling;

    /// <inherited/>
    public bool IsDirectory => true;

    /// <inherited/>
    public bool IsLoaded => ResolvedDirectory.IsLoaded;

    /// <inherited/>
    public bool IsFile => false;

    /// <inherited/>
    public bool IsMountPoint => false;

    /// <inherited/>
    public long Size => ResolvedDirectory.Size;

    /// <inherited/>
    public NodeAttributes Attributes => ResolvedDirectory.Attributes;

    /// <inherited/>
    public FileTimes Timestamps => ResolvedDirectory.Timestamps;

    /// <inherited/>
    public bool IsDirty => ResolvedDirectory.IsDirty;

    /// <inherited/>
    public object CacheValue { get => ResolvedDirectory.CacheValue; set => ResolvedDirectory.CacheValue = value; }

    /// <inherited/>
    public IEnumerable<INode> GetChildren() => ((INode)ResolvedDirectory).GetChildren();

    /// <inherited/>
    public IEnumerable<INode> GetChildrenOfKind(SearchScope kind) => ((INode)ResolvedDirectory).GetChildrenOfKind(kind);

    /// <inherited/>
    public NodeInfo OpenStream(AccessOptions options) => ResolvedDirectory.OpenStream(options);

    /// <inherited/>
    public INode Create() => ResolvedDirectory.Create();

    /// <inherited/>
    public INode Clone() => ResolvedDirectory.Clone();

    /// <inherited/>
    public INode Rename(string newName) => ResolvedDirectory.Rename(newName);

    /// <inherited/>
    public INode MoveTo(INode target) => ResolvedDirectory.MoveTo(target);

    /// <inherited/>
    public INode CopyTo(INode target) => ResolvedDirectory.CopyTo(target);

    /// <inherited/>
    public INode CreateFromStream(NodeInfo content) => ResolvedDirectory.CreateFromStream(content);

    /// <inherited/>
    public INode SetAttributes(NodeAttributes attributes) => ResolvedDirectory.SetAttributes(attributes);

    /// <inherited/>
    public INode SetTimestamps(FileTimes times) => ResolvedDirectory.SetTimestamps(times);

    /// <inherited/>
    public bool IsEmpty() => ResolvedDirectory.IsEmpty();

    /// <inherited/>
    public INode Mount(IGroupNode directory) => ResolvedDirectory.Mount(directory);

    /// <inherited/>
    public bool Search(Func<INode, bool> predicate) => ResolvedDirectory.Search(predicate);

    /// <inherited/>
    public IDocument GetOwnerKind() => ResolvedDirectory.GetOwnerKind();

    /// <inherited/>
    public IEnumerable<IGroupNode> GetNodes() => ResolvedDirectory.GetNodes();

    /// <inherited/>
    public IEnumerable<FileHandle> GetLinks() => ResolvedDirectory.GetLinks();

    /// <inherited/>
    public INode ReplaceChild(INode child) => ResolvedDirectory.ReplaceChild(child);

    /// <inherited/>
    public INodePath ResolveFullPath() => GetNodeBuilder().ResolveFullPath();

    /// <inherited/>
    public IGenericAccessor LinkTarget => GetNodeBuilder().LinkTarget;

    /// <inherited/>
    public INode GetTargetNode()
    {
        // A quick check with no lock. Two threads may both build a candidate here; only the first
        // stored one is kept.
        if (_targetNode.rtt == null)
        {
            LazyDirectory newDirectory = new LazyDirectory(this);
            // Stores newDirectory only while the slot is still null, so every caller gets the same
            // instance from the re-read below.
            _targetNode.xlb(newDirectory, (current, _) => current == null);
        }

        return _targetNode.rtt;
    }

    /// <inherited/>
    public INode GetBaseNode() => GetTargetNode();

    /// <summary>
    /// Sets the <see cref="_state"/> if it hasn't been set already.
    /// </summary>
    public void EnsureInitialized()
    {
        // Once set, the state never changes, so later calls return early without running the
        // factory again.
        if (_state.rtt != null)
        {
            return;
        }

        // This runs outside any lock, so under a race the factory may be called more than once;
        // its extra results are dropped, and the factory must tolerate that.
        IGroupNode realFolder = _realDirectoryFactory();
        IPipeline observer = realFolder as IPipeline;
        // A directory that is not an IPipeline gets a no-op sink, so Flush, Reset, Apply and
        // Commit never see null.
        if (observer == null)
        {
            observer = NoOpSink.Instance;
        }

        // May be null. ResolveFullPath and LinkTarget then fail with a NullReferenceException.
        INodeBuilder connections = realFolder as INodeBuilder;

        ProviderState state = new ProviderState
        {
            Directory = realFolder,
            ProviderInfo = observer,
            ProtocolInfo = connections
        };
        // Directory and both views are published together as one object, so readers never see a
        // directory paired with another's pipeline.
        _state.xlb(state, (current, _) => current == null);
    }

    /// <summary>Safely gets the <see cref="_provider"/>.</summary>
    private IDocument GetProvider()
    {
        // The same race as the state: the factory may run on several threads, and CompareExchange
        // keeps the first provider stored.
        if (_provider == null)
        {
            IDocument provider = _providerFactory();
            Interlocked.CompareExchange(ref _provider, provider, null);
        }

        // Read again after the exchange so a thread that lost the race returns the winner's
        // provider, not its own.
        return _provider;
    }

    /// <summary>Safely gets the <see cref="_state"/>.<see cref="IPipeline"/>.</summary>
    private IPipeline GetPipeline()
    {
        EnsureInitialized();
        return _state.rtt.ProviderInfo;
    }

    /// <summary>Safely gets the <see cref="_state"/>.<see cref="INodeBuilder"/>.</summary>
    private INodeBuilder GetNodeBuilder()
    {
        EnsureInitialized();
        return _state.rtt.ProtocolInfo;
    }

    /// <inherited/>
    public NodeAttributeStore Extras
    {
        get
        {
            EnsureInitialized();
            return _state.rtt.Directory.Extras;
        }
    }

    /// <summary>Synchronized together: <see cref="IGroupNode"/>, <see cref="INodeBuilder"/> and <see cref="IPipeline"/>.</summary>
    private class ProviderState
    {
        /// <summary>Gets or sets a <see cref="IGroupNode"/>.</summary>
        public IGroupNode Directory { get => _directory; set => _directory = value; }

        /// <summary>Gets or sets a <see cref="INodeBuilder"/>.</summary>
        public INodeBuilder ProtocolInfo { get => _protocolInfo; set => _protocolInfo = value; }

        /// <summary>Gets or sets a <see cref="IPipeline"/>.</summary>
        public IPipeline ProviderInfo { get => _providerInfo; set => _providerInfo = value; }

        /// <summary>Container for property <see cref="Directory"/>.</summary>
        private IGroupNode _directory;

        /// <summary>Container for property <see cref="ProtocolInfo"/>.</summary>
        private INodeBuilder _protocolInfo;

        /// <summary>Container for property <see cref="ProviderInfo"/>.</summary>
        private IPipeline _providerInfo;
    }
}
