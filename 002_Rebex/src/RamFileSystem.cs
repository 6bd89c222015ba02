/*
 * Keeps an in-memory tree of nodes for the filesystem base class, holding each node's state in an
 * ItemSession. Each session is stored in _items under the node's full path string and is also
 * listed in its parent session's Children. Nodes enter through AddNode, which registers the
 * session and attaches it to the parent found by path, so a parent must be registered before its
 * children; the constructor registers the root. Listings and name lookups show only sessions whose
 * IsTransient flag is set. MoveNode2 and GetChild rebuild a whole subtree as new sessions, then
 * drop and dispose the old ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rebex.IO.FileSystem;

/// <summary>
/// In-memory (RAM) virtual filesystem.
/// </summary>
/// <remarks>
/// <para>The filesystem is stored entirely in memory, and its content is released when it is disposed.</para>
/// </remarks>
internal class RamFileSystem : EventSourceBase
{
    public const string ProviderName = "RAM";

    /// <summary>
    /// Keyed by ItemSession.ToPathString of a node's FullPath; a node with no entry here is treated
    /// as absent by most overrides.
    /// </summary>
    private readonly Dictionary<string, ItemSession> _items;
    private IGroupNode _root;

    #region Constructor(s)
    public RamFileSystem(string name, params INode[] nodes) : this(name, null, nodes)
    { }

    public RamFileSystem(params INode[] nodes) : this(ProviderName, null, nodes)
    { }

    /// <summary>
    /// _items must exist before InitializeRoot, because registering the root adds to it.
    /// </summary>
    public RamFileSystem(string name, ProcessingOptions options, params INode[] nodes) : base(name, options, nodes)
    {
        _items = new Dictionary<string, ItemSession>();

        InitializeRoot();
    }

    public RamFileSystem(string name) : this(name, null, EmptyNodes)
    { }

    public RamFileSystem(string name, ProcessingOptions options) : this(name, options, EmptyNodes)
    { }
    #endregion

    #region Protected members
    /// <summary>
    /// Returns the attributes kept in the session's Setting, as written by ApplyNameKey; null for
    /// an unregistered node.
    /// </summary>
    protected override NodeAttributes GetNodeKind(INode node)
    {
        ItemSession item = GetItem(node);
        if (item == null)
            return null;

        return item.Setting;
    }

    /// <summary>
    /// Returns the FileTimes kept in the session's Option, as written by ApplyPropertyKey.
    /// </summary>
    protected override FileTimes GetNodeAttributes(INode node)
    {
        ItemSession item = GetItem(node);
        if (item == null)
            return null;

        return item.Option;
    }

    /// <summary>
    /// The parent argument is not used; AttachToParent finds the parent through the node's own
    /// Parent path.
    /// </summary>
    protected override INode JoinPaths(IGroupNode parent, IGroupNode child) => AddNode(child);

    protected override INode MoveNode2(INode source, INode target)
    {
        // Nodes owned by another provider go to the base implementation; only nodes of this
        // filesystem or RootNode are moved here.
        if (source.Provider != this && source.Provider != RootNode)
            return base.MoveNode2(source, target);

        ItemSession item = GetItem(source);
        if (item == null)
            throw new MissingNodeException(source.FullPath.vcb);

        // The source is mounted under target, which is cast to IGroupNode, and the resulting node
        // becomes the new location of the subtree.
        INode moved = source.Mount(target as IGroupNode);
        return MoveItem(item, moved);
    }

    protected override INode CreateNode(IGroupNode parent, FileHandle handle) => AddNode(handle);

    protected override INode CreateLink(IGroupNode parent, IParentNode link)
    {
        INode node = AddNode(link);
        // A link's stream holds its target's full path, so GetSize2 reports that content's length
        // for the link.
        GetItem(node).Stream = PathUtil.ToStream(link.TargetNode.FullPath);
        return node;
    }

    protected override INode CreateNodeFromName(string name, IGroupNode parent)
    {
        // liveOnly makes a parent without IsTransient behave as missing, so nothing is found under
        // it.
        ItemSession item = GetItem(parent, true);
        if (item == null || !item.HasChildren)
            return null;

        // Matching ignores case, so "Data" finds a child named "data"; Find returns the first
        // match in Children order.
        ItemSession child = item.Children.Find(c => c.IsTransient && c.Item.FileName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (child == null)
            return null;

        return child.Item;
    }

    protected override IEnumerable<INode> EnumerateChildren(IGroupNode parent, SearchScope scope)
    {
        ItemSession item = GetItem(parent, true);
        if (item == null || !item.HasChildren)
            return new List<INode>();

        // scope is used as a bit mask: a child is kept when its Kind shares at least one set bit
        // with scope; Default2 skips that test.
        if (scope != SearchScope.Default2)
            return item.Children.Where(c => c.IsTransient && (c.Item.Kind & scope) != 0).Select(c => c.Item);

        return item.Children.Where(c => c.IsTransient).Select(c => c.Item);
    }

    protected override INode GetParent(INode node)
    {
        // The key is computed from the node's path and used to remove its _items entry, after
        // which the session is detached from its parent's Children and disposed.
        string key = ItemSession.ToPathString(node.FullPath);
        ItemSession item = GetItem(node);
        if (item == null)
            return node;

        _items.Remove(key);
        DetachFromParent(item);
        item.Dispose();

        return node;
    }

    protected override bool IsDirectory(INode node)
    {
        ItemSession item = GetItem(node);
        // Reports the session's IsTransient flag; an unregistered node gives false.
        if (item != null)
            return item.IsTransient;

        return false;
    }

    protected override long GetSize2(INode node)
    {
        ItemSession item = GetItem(node);
        Stream stream = (item == null || !item.HasStream) ? null : item.Stream;

        // No session, no stream, a null stream or Stream.Null all give a size of 0.
        if (stream == null || stream.Equals(Stream.Null))
            return 0;

        return stream.Length;
    }

    protected override NodeInfo GetProperty(INode node, AccessOptions options)
    {
        // Expects a registered node that has a stream; the stream is rewound to 0 so NodeInfo.ktr
        // reads it from the start.
        Stream stream = GetItem(node).Stream;
        stream.Position = 0;
        return NodeInfo.ktr(stream, node, false);
    }

    protected override IGroupNode GetRootPath() => _root;

    protected override INode GetChild(INode node, string name)
    {
        ItemSession item = GetItem(node);
        if (item == null)
            throw new MissingNodeException(node.FullPath.vcb);

        // The new node is built under node.Parent with the given name, and the session subtree is
        // moved there, so the item keeps its parent and takes the new name.
        INode child = CreateChild(node, name);
        return MoveItem(item, child);
    }

    protected override INode ApplyNameKey(INode node, NodeAttributes attributes)
    {
        ItemSession item = GetItem(node);
        item.Setting = attributes;
        return item.Item;
    }

    protected override INode ApplyPropertyKey(INode node, FileTimes times)
    {
        ItemSession item = GetItem(node);
        item.Option = times;
        return item.Item;
    }

    protected override INode SetProperty(INode node, NodeInfo info)
    {
        ItemSession item = GetItem(node);

        // When the session already holds exactly info.aks, that stream is only rewound and kept;
        // any other case stores the stream from info.ktu() through BufferStream.
        if (NeedsBuffer(info, item))
        {
            Stream copy = info.ktu();
            copy.Position = 0;
            item.BufferStream(copy);
        }
        else
        {
            Stream stream = info.aks;
            stream.Position = 0;
            item.Stream = stream;
        }

        return item.Item;
    }

    protected override object ReadNodeValue(INode node, string key)
    {
        ItemSession item = GetItem(node);
        if (item == null)
            return null;

        // Item1 tells whether the key exists, so a missing key and a missing session both give
        // null.
        Tuple<bool, object> result = item.Meta.TryGet(key);
        if (!result.Item1)
            return null;

        return result.Item2;
    }

    /// <summary>
    /// Every session is disposed before the map is cleared, and only then does the base class
    /// dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            EnumerableExtensions.ForEach(_items.Values, item => item.Dispose());
            _items.Clear();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Stores value under key in the session's Meta before returning it; the node must be
    /// registered.
    /// </summary>
    protected override object ReadNodeValueOrDefault(INode node, string key, object value)
    {
        GetItem(node).Meta.Set(key, value);
        return value;
    }
    #endregion

    #region Private members
    private void DisposeItem(INode node)
    {
        ItemSession item = GetItem(node);
        if (item != null)
            item.Dispose();
    }

    /// <summary>
    /// The subtree is rebuilt as new sessions: for example moving /a with child /a/b gives new
    /// sessions for the target and its b child, while /a and /a/b are dropped. Old entries leave
    /// _items before new ones are added, so a new path equal to an old one does not make
    /// Dictionary.Add throw.
    /// </summary>
    private INode MoveItem(ItemSession item, INode target)
    {
        ItemSession moved = item.SplitOff(target, false);

        List<ItemSession> added = new List<ItemSession>() { moved };
        List<ItemSession> removed = new List<ItemSession>() { item };

        CopyChildren(item, moved, added, removed);

        DetachFromParent(item);
        AttachToParent(moved);

        foreach (ItemSession old in removed)
        {
            _items.Remove(old.Path);
            old.Dispose();
        }

        foreach (ItemSession created in added)
        {
            RegisterItem(created);
            // Each new session gets IsTransient set, so it shows up in listings and name lookups.
            created.IsTransient = true;
        }

        sqt(added.Select(x => x.Item).ToArray());

        return target;
    }

    /// <summary>
    /// Assumes the parent's session is registered; the lookup uses the node's Parent path.
    /// </summary>
    private void AttachToParent(ItemSession item) => GetItem(item.Item.Parent).Children.Add(item);

    private void DetachFromParent(ItemSession item) => GetItem(item.Item.Parent).Children.Remove(item);

    /// <summary>
    /// Walks the source tree breadth-first with a queue, copying each level's children under the
    /// matching copy before descending. Copies of files are not expanded further.
    /// </summary>
    private void CopyChildren(ItemSession source, ItemSession target, List<ItemSession> added, List<ItemSession> removed)
    {
        Queue<NodePair> pending = new Queue<NodePair>();
        pending.Enqueue(new NodePair(source, target));

        while (pending.Count > 0)
        {
            NodePair pair = pending.Dequeue();
            ItemSession from = pair.Parent;
            ItemSession to = pair.Child;

            if (!to.Item.IsDirectory)
                continue;

            IGroupNode directory = to.Item as IGroupNode;

            foreach (ItemSession child in from.Children)
            {
                // Each child is mounted under the copy's directory node and split into a new
                // session, while the original is queued for removal.
                ItemSession copy = child.SplitOff(child.Item.Mount(directory), false);
                to.Children.Add(copy);
                added.Add(copy);
                removed.Add(child);
            }

            // Pairs originals with copies by index, which holds only while to.Children starts
            // empty and gets its copies in from.Children order.
            for (int i = 0; i < from.Children.Count; i++)
                pending.Enqueue(new NodePair(from.Children[i], to.Children[i]));
        }
    }

    /// <summary>
    /// Dictionary.Add throws an ArgumentException if a session with the same path is already
    /// registered.
    /// </summary>
    private void RegisterItem(ItemSession item) => _items.Add(item.Path, item);

    private void InitializeRoot()
    {
        // The root is an ElementNode with DetachedName2 as its name, registered like any other
        // node and returned by GetRootPath.
        ElementNode root = new ElementNode(DetachedName2, null, this, null, true, null, null);
        RegisterItem(new ItemSession(root, true));
        _root = root;
    }

    private INode AddNode(INode node)
    {
        ItemSession item = new ItemSession(node, true);
        RegisterItem(item);
        AttachToParent(item);
        return node;
    }

    /// <summary>
    /// With liveOnly set, a registered session whose IsTransient is false is reported as null, the
    /// same as an unregistered node.
    /// </summary>
    private ItemSession GetItem(INode node, bool liveOnly = false)
    {
        _items.TryGetValue(ItemSession.ToPathString(node.FullPath), out ItemSession item);

        if (liveOnly && item != null && !item.IsTransient)
            return null;

        return item;
    }

    /// <summary>
    /// The child is created in node.Parent with node's Kind and an empty NodeAttributeStore, so it
    /// is a sibling of node and not a node under it.
    /// </summary>
    private INode CreateChild(INode node, string name) => sqn(node.Kind, name, node.Parent as IGroupNode, new NodeAttributeStore());

    private bool NeedsBuffer(NodeInfo info, ItemSession item)
    {
        // A session without a stream always needs buffering; one with a stream needs it only when
        // info.aks is a different stream object.
        if (item.HasStream)
            return item.Stream != info.aks;

        return true;
    }
    #endregion

    /// <summary>
    /// Parent holds an original session and Child its copy while CopyChildren walks the tree.
    /// </summary>
    private struct NodePair
    {
        private readonly ItemSession _parent;
        private readonly ItemSession _child;

        public NodePair(ItemSession parent, ItemSession child)
        {
            _parent = parent;
            _child = child;
        }

        public ItemSession Parent => _parent;

        public ItemSession Child => _child;
    }
}
