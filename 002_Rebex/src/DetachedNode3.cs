/*
 * Describes a node that has a path, kind, size, attributes, timestamps and an extras store but no
 * backing storage. It reports no children, and each operation that would open, create, change,
 * copy, move, mount, search or check existence throws DetachedNodeException. All state sits in
 * plain fields behind get/set properties, and the constructor fills them with defaults.
 * Enumerating the node goes through GetChildren, so it always yields nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rebex.IO.FileSystem.Internal;

class DetachedNode3 : INode, IEnumerable<INode>
{
    /// <summary>
    /// DisplayName, FileName and Alias all read from this path. Because the constructor rejects
    /// null, those properties can rely on it being set.
    /// </summary>
    private readonly INodePath _fullPath;
    private readonly SearchScope _kind;
    /// <summary>
    /// The reference is fixed at construction. SetTimestamps throws rather than replacing it.
    /// </summary>
    private readonly FileTimes _timestamps;
    private readonly NodeAttributeStore _extras;
    private IDocument _provider;
    private INode _parent;
    private bool _isLoaded;
    private long _size;
    private NodeAttributes _attributes;
    private bool _isDirty;
    /// <summary>
    /// Holds whatever the caller stores. VfsNodeExtensions.GetOrCreateCache fills it on first use
    /// while it is null.
    /// </summary>
    private object _cacheValue;

    /// <param name="fullPath">A path to this node.</param>
    /// <param name="nodeType">Node type.</param>
    public DetachedNode3(
        INodePath fullPath,
        SearchScope nodeType)
    {
        // The check runs before any field is assigned, so a failed construction leaves no partly
        // built node.
        if (fullPath == null)
            throw new ArgumentNullException(nameof(fullPath));

        _fullPath = fullPath;
        // The defaults are Normal attributes, not dirty, size 0 and all three timestamps null.
        Attributes = new NodeAttributes(FileAttributes.Normal);
        _kind = nodeType;
        IsDirty = false;
        Size = default;
        _timestamps = new FileTimes(null, null, null);
        _extras = new NodeAttributeStore();
    }

    /// <summary>
    /// A foreach over a detached node runs zero times, because GetChildren returns an empty
    /// sequence.
    /// </summary>
    public IEnumerator<INode> GetEnumerator() => GetChildren().GetEnumerator();

    System.Collections.IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    ///     The provider of this node.
    /// </summary>
    public IDocument Provider
    {
        get => _provider;
        set => _provider = value;
    }

    public string DisplayName => _fullPath.vby;

    public string FileName => _fullPath.vbo;

    public string Alias => _fullPath.vbu;

    /// <summary>
    ///     Full file system path to this node.
    /// </summary>
    public INodePath FullPath => _fullPath;

    /// <summary>
    ///     Node type.
    /// </summary>
    public SearchScope Kind => _kind;

    public INode Parent
    {
        get => _parent;
        set => _parent = value;
    }

    /// <summary>
    /// IsDirectory, IsFile and IsMountPoint each compare the kind with one different SearchScope
    /// value, so at most one of them is true. For any other kind, all three are false.
    /// </summary>
    public bool IsDirectory => _kind == SearchScope.tmz;

    public bool IsLoaded
    {
        get => _isLoaded;
        set => _isLoaded = value;
    }

    public bool IsFile => _kind == SearchScope.tmy;

    public bool IsMountPoint => _kind == SearchScope.tna;

    /// <summary>
    ///     Node's length.
    /// </summary>
    public long Size
    {
        get => _size;
        set => _size = value;
    }

    /// <summary>
    ///     Node attributes.
    /// </summary>
    public NodeAttributes Attributes
    {
        get => _attributes;
        set => _attributes = value;
    }

    /// <summary>
    ///     Node time stamps.
    /// </summary>
    public FileTimes Timestamps => _timestamps;

    public bool IsDirty
    {
        get => _isDirty;
        set => _isDirty = value;
    }

    public object CacheValue
    {
        get => _cacheValue;
        set => _cacheValue = value;
    }

    /// <summary>
    ///     Gets an empty collection; a detached node has no children.
    /// </summary>
    public System.Collections.Generic.IEnumerable<INode> GetChildren() => Enumerable.Empty<INode>();

    /// <summary>
    ///     Gets an empty collection; a detached node has no children.
    /// </summary>
    public System.Collections.Generic.IEnumerable<INode> GetChildrenOfKind(SearchScope kind) => GetChildren();

    /// <summary>
    /// Every operation below throws instead of doing nothing. Callers must recognise a detached
    /// node before calling them.
    /// </summary>
    public NodeInfo OpenStream(AccessOptions options) => throw new DetachedNodeException();

    public INode Create() => throw new DetachedNodeException();

    public INode Clone() => throw new DetachedNodeException();

    public INode Rename(string name) => throw new DetachedNodeException();

    public INode MoveTo(INode target) => throw new DetachedNodeException();

    public INode CopyTo(INode target) => throw new DetachedNodeException();

    public INode CreateFromStream(NodeInfo info) => throw new DetachedNodeException();

    public INode SetAttributes(NodeAttributes attributes) => throw new DetachedNodeException();

    public INode SetTimestamps(FileTimes timestamps) => throw new DetachedNodeException();

    /// <summary>
    /// Returns no false here: checking existence throws like the other operations, so callers must
    /// handle the exception.
    /// </summary>
    public bool Exists() => throw new DetachedNodeException();

    public INode Mount(IGroupNode group) => throw new DetachedNodeException();

    public bool Search(Func<INode, bool> predicate) => throw new DetachedNodeException();

    /// <summary>
    ///     Properties of this node.
    /// </summary>
    public NodeAttributeStore Extras => _extras;
}
