/*
 * Holds a node's data (path, kind, size, attributes, timestamps, an extended property store and a
 * user-data slot), and each of these can be set in memory without any provider. The node has no
 * children, so enumerating it yields an empty sequence, either directly or through
 * EnumerateChildren with any kind filter. Every operation that would read or change the file
 * system throws DetachedNodeException instead. These operations are opening content, creating,
 * moving, copying, resolving a link target, checking existence and navigating.
 */
using Rebex.IO.FileSystem.Internal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal class DetachedVfsNode : VfsNode, IEnumerable<VfsNode>, IEnumerable
{
    /// <summary>
    /// Path, kind and timestamps are fixed at construction, and the other fields are backing stores
    /// for the public setters.
    /// </summary>
    private readonly NodePath path;

    private readonly NodeKind kind;

    private readonly FileTimes timestamps;

    private PropertyStore metadata;

    private IVfsProvider provider;

    private VfsNode parent;

    private bool isExpanded;

    private long size;

    /// <summary>
    /// Attributes start as Normal until a caller assigns others.
    /// </summary>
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

    /// <summary>
    /// Provider name, name and full path are all read from the NodePath, so they always agree with
    /// it.
    /// </summary>
    public string ProviderName => path.Protocol;

    public string Name => path.Name;

    public string FullPath => path.FullPath;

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

    public bool IsFile => kind == NodeKind.File;

    /// <summary>
    /// IsMissing reads and writes the isExpanded field, and no other member touches that field.
    /// </summary>
    public bool IsMissing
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

    public bool IsDirectory => kind == NodeKind.Directory;

    public bool IsLink => kind == NodeKind.Link;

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

    /// <summary>
    /// IsLazy reads and writes isLoaded, which nothing else in the class uses.
    /// </summary>
    public bool IsLazy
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

    /// <summary>
    /// UserData is the slot that GetOrCreateCached in VfsNodeExtensions fills with the wrapper node
    /// it creates, so the wrapper is reused on later calls.
    /// </summary>
    public object UserData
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

    public IEnumerable<VfsNode> EnumerateChildren()
    {
        return Enumerable.Empty<VfsNode>();
    }

    /// <summary>
    /// The kind filter is ignored because there are never children to filter.
    /// </summary>
    public IEnumerable<VfsNode> EnumerateChildren(NodeKind childKind)
    {
        return EnumerateChildren();
    }

    public FileContent OpenContent(AccessOptions access)
    {
        throw new DetachedNodeException();
    }

    public VfsNode Create()
    {
        throw new DetachedNodeException();
    }

    public VfsNode ResolveTarget()
    {
        throw new DetachedNodeException();
    }

    public VfsNode GetChild(string name)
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

    public bool Exists()
    {
        throw new DetachedNodeException();
    }

    public VfsNode Navigate(Attachment attachment)
    {
        throw new DetachedNodeException();
    }

    public bool AllDescendantsMatch(Func<VfsNode, bool> predicate)
    {
        throw new DetachedNodeException();
    }

    /// <summary>
    /// Enumerating the node itself goes through EnumerateChildren, so it always yields nothing.
    /// </summary>
    public IEnumerator<VfsNode> GetEnumerator()
    {
        return EnumerateChildren().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// A null path is rejected, and kind may be any value.
    /// </summary>
    public DetachedVfsNode(NodePath path, NodeKind kind)
    {
        if (path == null)
        {
            throw new ArgumentNullException("fullPath");
        }
        this.path = path;
        this.kind = kind;
        // All three times start as null and can never be replaced, since the field is readonly and
        // the property has no setter.
        timestamps = new FileTimes(null, null, null);
        // Each node gets its own empty property store, which the ExtendedProperties setter may
        // later swap out.
        metadata = new PropertyStore();
    }

    public PropertyStore ExtendedProperties
    {
        get
        {
            return metadata;
        }
        set
        {
            metadata = value;
        }
    }
}
