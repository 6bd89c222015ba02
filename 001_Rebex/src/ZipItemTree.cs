/*
 * Builds and maintains an in-memory folder tree over the entries of a ZIP archive, so items can be
 * looked up by path and folders listed. Each entry is linked to a node through its Handler, and a
 * path-keyed index maps each SafeFileName to one node, while a second dictionary counts how many
 * extra nodes share that key. AddItem and AttachItem insert nodes and create missing parent
 * folders, DeleteItem detaches a subtree, and ListDirectory and GetItem read the tree. Parent
 * folders take the newest write time of the entries placed under them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;
using Rebex;
using Rebex.IO;
using Rebex.IO.Compression;

internal class ZipItemTree
{
    private ZipShrinkSession session;

    private ZipItemTree.ZipFolderNode root;

    /// <summary>
    /// Holds one node per path; when several entries share a path, this keeps one of them and the
    /// rest are only counted in duplicates.
    /// </summary>
    private Dictionary<string, ZipItemTree.ZipNode> nodes;

    /// <summary>
    /// Number of extra nodes beyond the indexed one for a path; a key is absent when there are
    /// none, so a value of 2 means three nodes share it.
    /// </summary>
    private Dictionary<string, int> duplicates;

    public ZipItemTree(ZipShrinkSession session)
    {
        this.session = session;
        // Path keys compare case-sensitively only when the host's PathComparison option is true,
        // so "A/b" and "a/b" are one key otherwise.
        StringComparer comparer = session.Host.Options.PathComparison ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        this.nodes = new Dictionary<string, ZipItemTree.ZipNode>(comparer);
        this.duplicates = new Dictionary<string, int>(comparer);
        this.root = new ZipItemTree.ZipFolderNode(null, session.RootItem);
    }

    public void Reset()
    {
        this.nodes.Clear();
        this.duplicates.Clear();
        this.root.ClearChildren();
    }

    private void IncrementDuplicate(string key)
    {
        int num;
        if (this.duplicates.TryGetValue(key, out num))
        {
            this.duplicates[key] = num + 1;
            return;
        }
        this.duplicates[key] = 1;
    }

    /// <summary>
    /// Files always get a new node even when their path is taken, but the index keeps the node that
    /// was there first and only the duplicate count grows.
    /// </summary>
    public ZipItem AddItem(ZipEntry entry)
    {
        ZipItemTree.ZipFolderNode parent = this.GetParentFolder(entry);
        ZipItemTree.ZipNode node;
        if (entry.ItemType != ArchiveItemType.Directory)
        {
            node = new ZipItemTree.ZipFileNode(parent, new ZipItem(entry));
            parent.AddChild(node);
            if (this.nodes.ContainsKey(entry.SafeFileName))
            {
                this.IncrementDuplicate(entry.SafeFileName);
            }
            else
            {
                this.nodes[entry.SafeFileName] = node;
            }
            return node.Item;
        }

        if (this.nodes.TryGetValue(entry.SafeFileName, out node))
        {
            // A folder takes over an index slot held by a file, so later children can resolve that
            // path as their parent folder.
            if (!node.Item.IsDirectory)
            {
                node = new ZipItemTree.ZipFolderNode(parent, new ZipItem(entry));
                this.IncrementDuplicate(entry.SafeFileName);
                this.nodes[entry.SafeFileName] = node;
                parent.AddChild(node);
                return node.Item;
            }
            // A folder whose entry already exists is kept as it is and the entry gets no item.
            if (node.Item.FileHeader.Exists)
            {
                return null;
            }
            // An existing folder node without a real header, such as one created implicitly for a
            // child, adopts this entry instead of a second node being made.
            entry.Handler = node;
            node.Item.ReplaceFileHeader(entry);
            return node.Item;
        }

        node = new ZipItemTree.ZipFolderNode(parent, new ZipItem(entry));
        this.nodes[entry.SafeFileName] = node;
        parent.AddChild(node);
        return node.Item;
    }

    /// <summary>
    /// Reuses the current parent when the entry's node is already linked; otherwise the parent is
    /// found from the text before the last '/'.
    /// </summary>
    private ZipItemTree.ZipFolderNode GetParentFolder(ZipEntry entry)
    {
        if (entry.Handler != null && entry.Handler.Parent != null)
        {
            return entry.Handler.Parent;
        }

        DateTime dateTime = entry.LastWriteTime;
        int separator = entry.SafeFileName.LastIndexOf('/');
        if (separator < 0)
        {
            DateTime? rootTime = this.root.Item.LastWriteTime;
            // The root's time is set by its first child, and after that only by a newer one; a
            // root with children but no time is left unset.
            if (this.root.ChildCount == 0 || (rootTime.HasValue && rootTime.GetValueOrDefault() < dateTime))
            {
                this.root.Item.FileHeader.LastWriteTime = dateTime;
            }
            return this.root;
        }

        string parentPath = entry.SafeFileName.Substring(0, separator);
        ZipItemTree.ZipNode node;
        if (!this.nodes.TryGetValue(parentPath, out node) || node is ZipItemTree.ZipFileNode)
        {
            // The folder path is cut from SafeName at the same index, so the created folder entry
            // carries that form of the name.
            string abspath = entry.SafeName.Substring(0, separator);
            // A missing parent, or one whose path is held by a file, is created as a new folder
            // entry stamped with the child's time and then resolved into a node.
            ZipEntry folderEntry = this.session.Context.AddEntry(abspath, new ItemTimestamps(dateTime));
            this.session.ResolveItem(folderEntry);
            return folderEntry.Handler as ZipItemTree.ZipFolderNode;
        }

        ZipItemTree.ZipFolderNode folder = (ZipItemTree.ZipFolderNode)node;
        // Newer times climb from the parent toward root, stopping at the first existing folder or
        // the first ancestor already as new. For example, a child written at 10:00 under a folder
        // at 09:00 sets that folder to 10:00 and goes on upward.
        while (node != null)
        {
            if (node.Item.FileHeader.Exists)
            {
                break;
            }
            DateTime? nodeTime = node.Item.LastWriteTime;
            if (nodeTime.HasValue && nodeTime.GetValueOrDefault() >= dateTime)
            {
                break;
            }
            node.Item.FileHeader.LastWriteTime = dateTime;
            node = node.Parent;
        }
        return folder;
    }

    private void RemoveFromIndex(ZipItemTree.ZipNode node, string key)
    {
        // The key must be indexed; the index lookup throws otherwise.
        ZipItemTree.ZipNode current = this.nodes[key];
        int count;
        // When the index points to another node with the same path, the removed node was only
        // counted, so only the count drops.
        if ((object)current != (object)node)
        {
            count = this.duplicates[key];
            if (count == 1)
            {
                this.duplicates.Remove(key);
                return;
            }
            this.duplicates[key] = count - 1;
            return;
        }

        if (!this.duplicates.TryGetValue(key, out count))
        {
            this.nodes.Remove(key);
            return;
        }

        // The index falls back to a sibling with the same key, which must sit in the same parent
        // folder or FindChild throws.
        this.nodes[key] = node.Parent.FindChild(key, node);
        if (count == 1)
        {
            this.duplicates.Remove(key);
            return;
        }
        this.duplicates[key] = count - 1;
    }

    /// <summary>
    /// Descendants are dropped from the index but stay linked under the node, so AttachItem can
    /// index the whole subtree again later.
    /// </summary>
    public void DeleteItem(ZipEntry entry)
    {
        ZipItemTree.ZipNode node = entry.Handler;
        this.RemoveFromIndex(node, entry.SafeFileName);
        this.RemoveDescendants(node);
        node.Parent = null;
    }

    private void RemoveDescendants(ZipItemTree.ZipNode node)
    {
        ZipItemTree.ZipFolderNode folder = node as ZipItemTree.ZipFolderNode;
        if (folder == null)
        {
            return;
        }
        for (int i = 0; i < folder.ChildCount; i++)
        {
            // Duplicate counts for descendant paths are cleared outright instead of decremented.
            this.nodes.Remove(folder[i].Item.FileHeader.SafeFileName);
            this.duplicates.Remove(folder[i].Item.FileHeader.SafeFileName);
            if (folder[i].Item.IsDirectory)
            {
                this.RemoveDescendants(folder[i]);
            }
        }
    }

    /// <summary>
    /// Indexing comes before linking; since a detached node has no parent, GetParentFolder works
    /// the parent out from the path and may create it.
    /// </summary>
    public void AttachItem(ZipEntry entry)
    {
        ZipItemTree.ZipNode node = entry.Handler;
        this.IndexSubtree(node);
        node.Parent = this.GetParentFolder(entry);
    }

    private void IndexSubtree(ZipItemTree.ZipNode node)
    {
        string key = node.Item.FileHeader.SafeFileName;
        if (!this.nodes.ContainsKey(key))
        {
            this.nodes[key] = node;
        }
        else
        {
            this.IncrementDuplicate(key);
            // As in AddItem, a folder replaces a file in the index when both share a path, while a
            // second file only adds to the count.
            if (node.Item.IsDirectory)
            {
                this.nodes[key] = node;
            }
        }

        ZipItemTree.ZipFolderNode folder = node as ZipItemTree.ZipFolderNode;
        if (folder == null)
        {
            return;
        }
        for (int i = 0; i < folder.ChildCount; i++)
        {
            this.IndexSubtree(folder[i]);
        }
    }

    public ZipItemCollection ListDirectory(string wfv)
    {
        // An empty normalized path means the archive root.
        string abspath = PathNormalizer.NormalizeSeparators(this.session.Host.Options, wfv, false);
        if (abspath.Length == 0)
        {
            return this.root.ChildItems;
        }
        ZipItemTree.ZipNode node;
        if (!this.nodes.TryGetValue(abspath, out node))
        {
            throw new ZipException(StringFormatter.Format("Could not find a part of the archive path ('{0}').", new object[]
            {
                wfv
            }), ArchiveProblemType.ItemNotFound);
        }
        ZipItemTree.ZipFolderNode folder = node as ZipItemTree.ZipFolderNode;
        if (folder == null)
        {
            throw new ZipException(StringFormatter.Format("Specified path is not a directory '{0}'.", new object[]
            {
                wfv
            }), ArchiveProblemType.InvalidPath);
        }
        return folder.ChildItems;
    }

    public ZipItem GetItem(string wfw)
    {
        string value = PathNormalizer.NormalizeSeparators(this.session.Host.Options, wfw, false);
        if (value.Length == 0)
        {
            return this.root.Item;
        }
        ZipItemTree.ZipNode node;
        // Unknown paths give null here, unlike ListDirectory, which throws.
        if (!this.nodes.TryGetValue(value, out node))
        {
            return null;
        }
        return node.Item;
    }

    internal abstract class ZipNode
    {
        protected ZipItem item;

        protected ZipItemTree.ZipFolderNode parentFolder;

        public ZipItem Item
        {
            get
            {
                return this.item;
            }
        }

        public ZipItemTree.ZipFolderNode Parent
        {
            get
            {
                return this.parentFolder;
            }
            set
            {
                // Clearing the parent assumes one is set and removes this node from its children
                // list.
                if (value == null)
                {
                    this.parentFolder.RemoveChild(this);
                }
                else
                {
                    // A move detaches from the old folder before joining the new one, so the node
                    // is listed under only one folder.
                    if (this.parentFolder != null)
                    {
                        this.parentFolder.RemoveChild(this);
                    }
                    value.AddChild(this);
                }
                this.parentFolder = value;
            }
        }

        /// <summary>
        /// The constructor links the header's Handler to this node but does not add it to the
        /// parent's children; callers do that separately.
        /// </summary>
        public ZipNode(ZipItemTree.ZipFolderNode parent, ZipItem zipItem)
        {
            this.parentFolder = parent;
            this.item = zipItem;
            zipItem.FileHeader.Handler = this;
        }

        public override string ToString()
        {
            return this.item.ToString();
        }
    }

    internal class ZipFileNode : ZipItemTree.ZipNode
    {
        public ZipFileNode(ZipItemTree.ZipFolderNode parent, ZipItem zipItem) : base(parent, zipItem)
        {
        }
    }

    internal class ZipFolderNode : ZipItemTree.ZipNode
    {
        private List<ZipItemTree.ZipNode> children;

        private ZipItemCollection itemCollection;

        public ZipFolderNode(ZipItemTree.ZipFolderNode parent, ZipItem zipItem) : base(parent, zipItem)
        {
        }

        public int ChildCount
        {
            get
            {
                // A folder's children list is created only on its first AddChild, so an empty
                // folder reports zero.
                if (this.children != null)
                {
                    return this.children.Count;
                }
                return 0;
            }
        }

        [IndexerName("Child")]
        public ZipItemTree.ZipNode this[int idx]
        {
            get
            {
                return this.children[idx];
            }
        }

        /// <summary>
        /// The item collection is built on first read and cached; AddChild, RemoveChild and
        /// ClearChildren update it after that so it stays in step with the children list.
        /// </summary>
        public ZipItemCollection ChildItems
        {
            get
            {
                if (this.itemCollection != null)
                {
                    return this.itemCollection;
                }
                if (this.children == null)
                {
                    this.itemCollection = ZipItemCollection.Create(this.item.FileHeader.Archive.Context.Options.PathComparison);
                    return this.itemCollection;
                }
                this.itemCollection = ZipItemCollection.Create(this.children.Count, this.item.FileHeader.Archive.Context.Options.PathComparison);
                for (int i = 0; i < this.children.Count; i++)
                {
                    this.itemCollection.AddItem(this.children[i].Item);
                }
                return this.itemCollection;
            }
        }

        public void AddChild(ZipItemTree.ZipNode child)
        {
            if (this.itemCollection != null)
            {
                this.itemCollection.AddItem(child.Item);
            }
            if (this.children == null)
            {
                this.children = new List<ZipItemTree.ZipNode>();
            }
            this.children.Add(child);
        }

        public void RemoveChild(ZipItemTree.ZipNode child)
        {
            if (this.itemCollection != null)
            {
                this.itemCollection.RemoveItem(child.Item);
            }
            // Assumes at least one child was added before, since the list does not exist until
            // then.
            this.children.Remove(child);
        }

        /// <summary>
        /// Matches the key by plain string equality, whatever comparer the index uses, and skips
        /// the excluded node; no match throws an internal error.
        /// </summary>
        public ZipItemTree.ZipNode FindChild(string key, ZipItemTree.ZipNode excluded)
        {
            for (int i = 0; i < this.children.Count; i++)
            {
                if (this.children[i].Item.FileHeader.SafeFileName == key && (object)this.children[i] != (object)excluded)
                {
                    return this.children[i];
                }
            }
            throw new ZipException("Cannot perform operation. No such child node.", ArchiveProblemType.InternalError);
        }

        public void ClearChildren()
        {
            if (this.children != null)
            {
                this.children.Clear();
            }
            if (this.itemCollection != null)
            {
                this.itemCollection.ClearItems();
            }
        }
    }
}
