using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// A directory created on first use: it stands for the directory that its factory makes once the
/// provider can be had (Start, or the first member read), and forwards every member to it. The
/// factory may run on two threads at once; the first directory stored is kept.
/// </summary>
internal class NodeSelector : Attachment, VfsNode, IEnumerable<VfsNode>, IEnumerable, ExtendedNode, IChangeNotifiable
{
    private readonly Func<Attachment> _realDirectoryFactory;

    private readonly Func<IVfsProvider> _providerFactory;

    private readonly ValueHolder<Attachment> _directory;

    private IVfsProvider _provider;

    public NodeSelector(Func<Attachment> realDirectoryFactory, Func<IVfsProvider> vfsProviderFactory)
    {
        if (realDirectoryFactory == null) { throw new ArgumentNullException(nameof(realDirectoryFactory)); }
        if (vfsProviderFactory == null) { throw new ArgumentNullException(nameof(vfsProviderFactory)); }

        _realDirectoryFactory = realDirectoryFactory;
        _providerFactory = vfsProviderFactory;
        _directory = new ValueHolder<Attachment>(null);
    }

    /// <summary>
    /// The directory this one stands for; reading it creates it.
    /// </summary>
    public Attachment ResolvedDirectory
    {
        get { Start(); return _directory.Item; }
    }

    /// <summary>
    /// Creates the directory unless it exists already.
    /// </summary>
    public void Start()
    {
        if (_directory.Item != null)
            return;

        Attachment realFolder = _realDirectoryFactory();
        _directory.TryReplace(realFolder, (current, _) => current == null);
    }

    public IVfsProvider Provider
    {
        get
        {
            if (_provider == null)
                Interlocked.CompareExchange(ref _provider, _providerFactory(), null);
            return _provider;
        }
    }

    public NodeAttributes Attributes => ResolvedDirectory.Attributes;

    public string FullPath => ResolvedDirectory.FullPath;

    public NodePath Path => ResolvedDirectory.Path;

    public bool IsMissing => ResolvedDirectory.IsMissing;

    public bool IsDirectory => true;

    public bool IsFile => false;

    public bool IsLink => false;

    public bool IsLazy => ResolvedDirectory.IsLazy;

    public long Size => ResolvedDirectory.Size;

    public string Name => ResolvedDirectory.Name;

    public FileTimes Timestamps => ResolvedDirectory.Timestamps;

    public VfsNode Parent => ResolvedDirectory.Parent;

    public string ProviderName => ResolvedDirectory.ProviderName;

    public NodeKind Kind => NodeKind.Directory;

    public object UserData { get => ResolvedDirectory.UserData; set => ResolvedDirectory.UserData = value; }

    public PropertyStore ExtendedProperties { get => ResolvedDirectory.ExtendedProperties; set => ResolvedDirectory.ExtendedProperties = value; }

    public VfsNode Create() => ResolvedDirectory.Create();

    public VfsNode ResolveTarget() => ResolvedDirectory.ResolveTarget();

    public bool Exists() => ResolvedDirectory.Exists();

    public VfsNode Navigate(Attachment attachment) => ResolvedDirectory.Navigate(attachment);

    public FileContent OpenContent(AccessOptions options) => ResolvedDirectory.OpenContent(options);

    public VfsNode MoveTo(VfsNode target) => ResolvedDirectory.MoveTo(target);

    public VfsNode CopyTo(VfsNode target) => ResolvedDirectory.CopyTo(target);

    public VfsNode GetChild(string name) => ResolvedDirectory.GetChild(name);

    public VfsNode SetAttributes(NodeAttributes attributes) => ResolvedDirectory.SetAttributes(attributes);

    public VfsNode SetContent(FileContent content) => ResolvedDirectory.SetContent(content);

    public VfsNode SetTimestamps(FileTimes timestamps) => ResolvedDirectory.SetTimestamps(timestamps);

    public bool AllDescendantsMatch(Func<VfsNode, bool> visitor) => ResolvedDirectory.AllDescendantsMatch(visitor);

    public IEnumerable<VfsNode> EnumerateChildren() => ResolvedDirectory.EnumerateChildren();

    public IEnumerable<VfsNode> EnumerateChildren(NodeKind filter) => ResolvedDirectory.EnumerateChildren(filter);

    public IEnumerable<Attachment> GetFolderChildren() => ResolvedDirectory.GetFolderChildren();

    public IEnumerable<DirectoryHandle> GetFileChildren() => ResolvedDirectory.GetFileChildren();

    public VfsNode AddChild(VfsNode newNode) => ResolvedDirectory.AddChild(newNode);

    public IVfsProvider CreateWrapper() => ResolvedDirectory.CreateWrapper();

    public IEnumerator<VfsNode> GetEnumerator() => ResolvedDirectory.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    NodePath ExtendedNode.GetResolvedPath() => ((ExtendedNode)ResolvedDirectory).GetResolvedPath();

    IPropertyStore ExtendedNode.CacheStore => ((ExtendedNode)ResolvedDirectory).CacheStore;

    VfsNode ExtendedNode.GetNode() => ((ExtendedNode)ResolvedDirectory).GetNode();

    VfsNode ExtendedNode.GetTarget() => ((ExtendedNode)ResolvedDirectory).GetTarget();

    void IChangeNotifiable.OnClose() => (ResolvedDirectory as IChangeNotifiable)?.OnClose();

    void IChangeNotifiable.OnReset() => (ResolvedDirectory as IChangeNotifiable)?.OnReset();

    void IChangeNotifiable.OnSetProvider(IVfsProvider provider) => (ResolvedDirectory as IChangeNotifiable)?.OnSetProvider(provider);

    void IChangeNotifiable.OnInvalidate() => (ResolvedDirectory as IChangeNotifiable)?.OnInvalidate();
}
