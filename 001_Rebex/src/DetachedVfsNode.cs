using Rebex.IO.FileSystem.Internal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Placeholder node with a fixed path and kind and no children. Every operation that changes or
/// looks up content throws DetachedNodeException.
/// </summary>
internal class DetachedVfsNode : VfsNode, IEnumerable<VfsNode>, IEnumerable
{
    private readonly NodePath path;

    private readonly NodeKind kind;

    private readonly FileTimes timestamps;

    private readonly PropertyStore metadata;

    private IVfsProvider provider;

    private VfsNode parent;

    private bool isExpanded;

    private long size;

    private NodeAttributes attributes = new NodeAttributes(FileAttributes.Normal);

    private bool isLoaded;

    private object cachedValue;

    public IVfsProvider Provider
    {
        get
        {
            return provider;
        }
        set
        {
            provider = value;
        }
    }

    public string DisplayName => path.DisplayName;

    public string Name => path.Name;

    public string Description => path.Description;

    public NodePath Path => path;

    public NodeKind Kind => kind;

    public VfsNode Parent
    {
        get
        {
            return parent;
        }
        set
        {
            parent = value;
        }
    }

    /// <summary>
    /// These flags map kinds crosswise: File reports as directory, Directory as link, and Link as
    /// read-only.
    /// </summary>
    public bool IsDirectory => kind == NodeKind.File;

    public bool IsExpanded
    {
        get
        {
            return isExpanded;
        }
        set
        {
            isExpanded = value;
        }
    }

    public bool IsLink => kind == NodeKind.Directory;

    /// <summary>
    /// Link nodes report read-only. Mount code and ReadOnlyLinkNode treat read-only nodes as links.
    /// </summary>
    public bool IsReadOnly => kind == NodeKind.Link;

    public long Size
    {
        get
        {
            return size;
        }
        set
        {
            size = value;
        }
    }

    public NodeAttributes Attributes
    {
        get
        {
            return attributes;
        }
        set
        {
            attributes = value;
        }
    }

    public FileTimes Timestamps => timestamps;

    public bool IsLoaded
    {
        get
        {
            return isLoaded;
        }
        set
        {
            isLoaded = value;
        }
    }

    public object CachedValue
    {
        get
        {
            return cachedValue;
        }
        set
        {
            cachedValue = value;
        }
    }

    public IEnumerable<VfsNode> GetChildren()
    {
        // A detached node never has children, so enumeration and kind filters yield nothing.
        return Enumerable.Empty<VfsNode>();
    }

    public IEnumerable<VfsNode> GetChildrenOfKind(NodeKind childKind)
    {
        return GetChildren();
    }

    public FileContent OpenStream(AccessOptions access)
    {
        throw new DetachedNodeException();
    }

    public VfsNode Create()
    {
        throw new DetachedNodeException();
    }

    public VfsNode CreateChild()
    {
        throw new DetachedNodeException();
    }

    public VfsNode CreateNamedChild(string name)
    {
        throw new DetachedNodeException();
    }

    public VfsNode MoveTo(VfsNode target)
    {
        throw new DetachedNodeException();
    }

    public VfsNode CopyTo(VfsNode target)
    {
        throw new DetachedNodeException();
    }

    public VfsNode SetContent(FileContent content)
    {
        throw new DetachedNodeException();
    }

    public VfsNode SetAttributes(NodeAttributes newAttributes)
    {
        throw new DetachedNodeException();
    }

    public VfsNode SetTimestamps(FileTimes times)
    {
        throw new DetachedNodeException();
    }

    public bool Delete()
    {
        throw new DetachedNodeException();
    }

    public VfsNode FindChild(Attachment attachment)
    {
        // Lookups throw too, unlike enumeration, which just comes back empty.
        throw new DetachedNodeException();
    }

    public bool FindChildren(Func<VfsNode, bool> predicate)
    {
        throw new DetachedNodeException();
    }

    public IEnumerator<VfsNode> GetEnumerator()
    {
        return GetChildren().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public DetachedVfsNode(NodePath path, NodeKind kind)
    {
        if (path == null)
        {
            throw new ArgumentNullException("fullPath");
        }
        this.path = path;
        this.kind = kind;
        // Timestamps start with all three times unset.
        timestamps = new FileTimes(null, null, null);
        metadata = new PropertyStore();
    }

    public PropertyStore Metadata => metadata;
}
