/*
 * Keeps an in-memory folder tree over the entries of a zip archive, together with a map from
 * archive path to node so that items and folders can be found by path. AddItem places each entry
 * under a parent that GetParentNode finds or creates. GetParentNode also adds missing parent
 * folders through the editor's session and pushes newer modification times up to ancestors. When
 * several entries share one path, the map holds one node for it (a folder wins over a file), and a
 * second dictionary counts the extras. UnmapNode and MapNode keep both maps in step when entries
 * are removed or re-parented. Each node writes itself into its entry header's Settings, which
 * RemoveItem and UpdateParent read back.
 */
using System;
using System.Collections.Generic;
using Rebex.IO.Compression;


internal class ArchiveTree
{
    /// <summary>
    /// Supplies the session used to add missing parent folders and resolves those new entries. It
    /// also provides the stream options used for path conversion.
    /// </summary>
    private ZipArchiveEditor2 editor;
    /// <summary>
    /// Node for the archive root; items whose name has no '/' become its children, and its
    /// modification time follows the newest such child.
    /// </summary>
    private DirectoryNode root;
    // path - item/group
    private Dictionary<string, ArchiveNode> pathNodeMap = new Dictionary<string, ArchiveNode>();
    // path - how many items there are in the archive with this path
    private Dictionary<string, int> realPathItemsCountMap = new Dictionary<string, int>();


    /// <summary>
    /// Empties both maps and the root's children but keeps the root node itself, so the tree can be
    /// filled again through AddItem.
    /// </summary>
    public void Reset()
    {
        pathNodeMap.Clear();
        realPathItemsCountMap.Clear();
        root.ClearChildren();
    }


    // Used when a path belongs to more than one item in the archive.
    private void AddCountBasedOnRealPath(string realPath)
    {
        // The stored number counts items beyond the one held in pathNodeMap. For example, three
        // files named a.txt give one mapped node and a count of 2; UnmapNode drops the entry once
        // the count would fall below 1.
        int realItemsCount;
        // already added item
        if (realPathItemsCountMap.TryGetValue(realPath, out realItemsCount))
        {
            realPathItemsCountMap[realPath] = realItemsCount + 1;
            return;
        }
        // new item
        realPathItemsCountMap[realPath] = 1;
    }


    public ZipItem AddItem(ZipEntry entry)
    {
        DirectoryNode parentNodeInfo = GetParentNode(entry);
        ArchiveNode foundNode;

        // A file always gets a new node even when its path is taken. Only the first file with a
        // path is mapped; the rest are only counted.
        if (entry.ItemType != ArchiveItemType.Directory)
        {
            var newNode = new FileNode(parentNodeInfo, new ZipItem(entry));
            parentNodeInfo.AddChild(newNode);
            if (pathNodeMap.ContainsKey(entry.FileName))
                AddCountBasedOnRealPath(entry.FileName);
            else
                pathNodeMap[entry.FileName] = newNode;
            return newNode.Item;
        }

        // Item doesn't exist yet
        if (!pathNodeMap.TryGetValue(entry.FileName, out foundNode))
        {
            foundNode = new DirectoryNode(parentNodeInfo, new ZipItem(entry));
            pathNodeMap[entry.FileName] = foundNode;
            parentNodeInfo.AddChild(foundNode);
            return foundNode.Item;
        }

        // A file with the same path exists
        if (!foundNode.Item.IsDirectory)
        {
            // The folder takes over the map entry, and the file that held it becomes a counted
            // extra, so path lookups resolve to the folder.
            foundNode = new DirectoryNode(parentNodeInfo, new ZipItem(entry));
            AddCountBasedOnRealPath(entry.FileName);
            pathNodeMap[entry.FileName] = foundNode;
            parentNodeInfo.AddChild(foundNode);
            return foundNode.Item;
        }

        // Directory already exists
        if (foundNode.Item.Header.Exists)
        {
            // A second entry for a folder that already has a real header is rejected with null
            // instead of being added.
            return null;
        }

        // Reaching here means the mapped folder node has no real header yet (Header.Exists is
        // false). The new entry is linked to that node and becomes its header, so children already
        // attached stay in place.
        entry.Settings = foundNode;
        foundNode.Item.ReplaceHeader(entry);
        return foundNode.Item;
    }


    private DirectoryNode GetParentNode(ZipEntry entry)
    {
        // An entry already attached to a node reuses that node's parent, so no path parsing or
        // time update happens.
        if (entry.Settings != null && entry.Settings.Parent != null)
        {
            return entry.Settings.Parent;
        }

        DateTime modified = entry.LastModified;
        int separatorIndex = entry.FileName.LastIndexOf('/');

        // Item is in the root
        if (separatorIndex < 0)
        {
            // With no root children yet, the first root item sets the root time outright. Later
            // items only raise it, and only when the root already has a time.
            if (root.ChildCount == 0)
            {
                root.Item.Header.LastModified = modified;
            }
            else
            {
                DateTime? rootLastWrite = root.Item.LastWriteTime;
                if (rootLastWrite.HasValue && rootLastWrite.GetValueOrDefault() < modified)
                    root.Item.Header.LastModified = modified;
            }
            return root;
        }

        string parentPath = entry.FileName.Substring(0, separatorIndex);
        ArchiveNode node;
        // A missing parent, or a parent path held by a file, leads to a new folder entry added
        // through the session. The node read back from that entry's Settings after ResolveItem
        // becomes the parent; the as-cast gives null if it is not a DirectoryNode.
        if (!pathNodeMap.TryGetValue(parentPath, out node) || node is FileNode)
        {
            string parentName = entry.Name.Substring(0, separatorIndex);
            ZipEntry created = editor.session.AddDirectory(parentName, new EntryLocation(modified));
            editor.ResolveItem(created);
            return created.Settings as DirectoryNode;
        }

        DirectoryNode parent = (DirectoryNode)node;
        // This walks upward and stamps the newer time on each implicit ancestor. It stops at the first
        // ancestor that is already as new or newer, or at an existing header such as the root, since
        // everything above it is already at least that new. Example: a folder at 10:00 and a child
        // at 12:00 set 12:00 on the folder and on each parent until one shows 12:00 or later.
        while (node != null && !node.Item.Header.Exists)
        {
            DateTime? lastWrite = node.Item.LastWriteTime;
            if (lastWrite.HasValue && lastWrite.GetValueOrDefault() >= modified)
                break;

            node.Item.Header.LastModified = modified;
            node = node.Parent;
        }
        return parent;
    }


    /// <summary>
    /// Handles three cases. If the node is a counted extra, only the count drops. If it is the
    /// mapped node and extras exist, another child of the same parent with that path takes its
    /// place and the count drops. Otherwise the path is removed. Example: with two a.txt files,
    /// removing the mapped first one maps the second and deletes the count.
    /// </summary>
    private void UnmapNode(ArchiveNode node, string path)
    {
        int count;
        if (pathNodeMap[path] != node)
        {
            count = realPathItemsCountMap[path];
            if (count == 1)
                realPathItemsCountMap.Remove(path);
            else
                realPathItemsCountMap[path] = count - 1;
            return;
        }

        if (realPathItemsCountMap.TryGetValue(path, out count))
        {
            // FindChild skips this node and throws if no other match exists. This is why
            // RemoveItem calls this method while the node is still attached to its parent.
            pathNodeMap[path] = node.Parent.FindChild(path, node);
            if (count == 1)
                realPathItemsCountMap.Remove(path);
            else
                realPathItemsCountMap[path] = count - 1;
            return;
        }

        pathNodeMap.Remove(path);
    }


    public void RemoveItem(ZipEntry entry)
    {
        ArchiveNode node = entry.Settings;
        // Order matters here: UnmapNode needs node.Parent for its lookup, so the parent link is
        // cut last. Setting Parent to null also takes the node out of its parent's child list.
        UnmapNode(node, entry.FileName);
        UnmapChildren(node);
        node.Parent = null;
    }


    /// <summary>
    /// Clears every descendant path completely, including its duplicate count, instead of
    /// decrementing as UnmapNode does. The descendant nodes stay linked under this directory.
    /// </summary>
    private void UnmapChildren(ArchiveNode node)
    {
        DirectoryNode directory = node as DirectoryNode;
        if (directory == null)
            return;

        for (int i = 0; i < directory.ChildCount; i++)
        {
            pathNodeMap.Remove(directory[i].Item.Header.FileName);
            realPathItemsCountMap.Remove(directory[i].Item.Header.FileName);
            if (directory[i].Item.IsDirectory)
                UnmapChildren(directory[i]);
        }
    }


    public void UpdateParent(ZipEntry entry)
    {
        ArchiveNode node = entry.Settings;
        // Registers the node and all its descendants under their header paths before the node is
        // attached again.
        MapNode(node);
        // If the node still has a parent, GetParentNode returns that parent. The setter then
        // removes and re-adds the node, leaving it last among that parent's children.
        node.Parent = GetParentNode(entry);
    }


    private void MapNode(ArchiveNode node)
    {
        string path = node.Item.Header.FileName;
        if (pathNodeMap.ContainsKey(path))
        {
            AddCountBasedOnRealPath(path);
            // On a clash, a folder replaces the mapped node, while a file stays a counted extra.
            if (node.Item.IsDirectory)
                pathNodeMap[path] = node;
        }
        else
        {
            pathNodeMap[path] = node;
        }

        DirectoryNode directory = node as DirectoryNode;
        if (directory == null)
            return;

        for (int i = 0; i < directory.ChildCount; i++)
        {
            MapNode(directory[i]);
        }
    }


    public ZipItemCollection GetDirectory(string path)
    {
        string archivePath = PathHelper.ToArchiveName(editor.StreamContext.Options, path, false);
        // An empty archive path stands for the root, which has no entry in pathNodeMap.
        if (archivePath.Length == 0)
            return root.ChildItems;

        ArchiveNode node;
        if (!pathNodeMap.TryGetValue(archivePath, out node))
            throw new ZipException(StringFormatter.Format("Could not find a part of the archive path ('{0}').", new object[] { path }), ArchiveProblemType.ItemNotFound);

        DirectoryNode directory = node as DirectoryNode;
        if (directory == null)
            throw new ZipException(StringFormatter.Format("Specified path is not a directory '{0}'.", new object[] { path }), ArchiveProblemType.InvalidPath);

        return directory.ChildItems;
    }


    public ZipItem GetItem(string path)
    {
        string archivePath = PathHelper.ToArchiveName(editor.StreamContext.Options, path, false);
        if (archivePath.Length == 0)
            return root.Item;

        ArchiveNode node;
        // Unlike GetDirectory, an unknown path gives null instead of an exception. A path shared
        // by several items yields the one held in the map.
        if (pathNodeMap.TryGetValue(archivePath, out node))
            return node.Item;
        return null;
    }


    internal abstract class ArchiveNode
    {
        protected ZipItem item;
        protected DirectoryNode _parent;

        public ZipItem Item { get { return item; } }

        public DirectoryNode Parent
        {
            get { return _parent; }
            // Assigning a new parent moves the node from the old child list to the new one.
            // Assigning null needs a current parent to detach from.
            set
            {
                if (value == null)
                {
                    _parent.RemoveChild(this);
                }
                else
                {
                    if (_parent != null)
                        _parent.RemoveChild(this);
                    value.AddChild(this);
                }

                _parent = value;
            }
        }

        public ArchiveNode(DirectoryNode parent, ZipItem item)
        {
            _parent = parent;
            this.item = item;
            // This back link is what entry.Settings returns in RemoveItem, UpdateParent and
            // GetParentNode. The constructor does not add the node to the parent's child list, so
            // callers call AddChild themselves.
            item.Header.Settings = this;
        }

        public override string ToString()
        {
            return item.ToString();
        }
    }

    internal class FileNode : ArchiveNode
    {
        public FileNode(DirectoryNode parent, ZipItem item) : base(parent, item)
        {
        }
    }


    internal class DirectoryNode : ArchiveNode
    {
        /// <summary>
        /// Created on the first AddChild, so a folder that has never had children holds null here
        /// and ChildCount returns 0.
        /// </summary>
        List<ArchiveNode> _children;
        /// <summary>
        /// Built lazily by ChildItems. Once built, AddChild, RemoveChild and ClearChildren update
        /// it in place instead of rebuilding it.
        /// </summary>
        ZipItemCollection _real_children_cache;

        public DirectoryNode(DirectoryNode parent, ZipItem item)
            : base(parent, item)
        {
        }

        public int ChildCount
        {
            get
            {
                if (_children != null)
                    return _children.Count;
                return 0;
            }
        }

        public ArchiveNode this[int idx]
        {
            get
            {
                return _children[idx];
            }
        }

        public ZipItemCollection ChildItems
        {
            get
            {
                if (_real_children_cache != null)  // cache contains previous result
                    return _real_children_cache;

                if (_children == null)      // node has no children, result is an empty collection
                    _real_children_cache = ZipItemCollection.Create(item.Header.Archive.StreamContext.Options.ConvertEncoding);
                else
                {
                    _real_children_cache = ZipItemCollection.Create(_children.Count, item.Header.Archive.StreamContext.Options.ConvertEncoding);

                    for (int i = 0; i < _children.Count; i++)
                    {
                        _real_children_cache.Add(_children[i].Item);
                    }
                }

                return _real_children_cache;
            }
        }

        public void AddChild(ArchiveNode node)
        {
            if (_real_children_cache != null)
                _real_children_cache.Add(node.Item);

            if (_children == null)
                _children = new List<ArchiveNode>();

            _children.Add(node);
        }

        public void RemoveChild(ArchiveNode node)
        {
            if (_real_children_cache != null)
                _real_children_cache.Remove(node.Item);

            _children.Remove(node);
        }

        public ArchiveNode FindChild(string path, ArchiveNode except_node)
        {
            for (int i = 0; i < _children.Count; i++)   // linear search
            {
                // except_node lets a caller find another node with the same path, which UnmapNode
                // uses when the mapped duplicate is removed.
                if (_children[i].Item.Header.FileName == path && _children[i] != except_node)
                    return _children[i];
            }

            throw new ZipException("Cannot perform operation. No such child node.", ArchiveProblemType.InternalError);
        }

        public void ClearChildren()
        {
            if (_children != null)
                _children.Clear();

            // The cache is emptied instead of dropped, so a collection already returned by
            // ChildItems sees the change.
            if (_real_children_cache != null)
                _real_children_cache.Clear();
        }
    }
}
