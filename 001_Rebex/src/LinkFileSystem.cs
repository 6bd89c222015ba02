/*
 * Backs a virtual file system tree with an IFileSystem store, turning each node operation into
 * calls on that store beneath an optional root path. A node path has its drive root stripped and
 * is then passed through GetPath, which adds the configured root. For link nodes, GetLinkPath
 * first replaces the last segment with LinkPrefix plus the name, so a link is stored as an
 * ordinary prefixed item beside its siblings. Enumeration undoes this by removing the prefix from
 * stored names. Contents, attributes and times all go through the same translation, and the root
 * node is built once in the constructor after the root path is normalized and parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rebex.IO;

internal class LinkFileSystem : ObservableSource
{
    /// <summary>
    /// The prefix of the name of a link file.
    /// </summary>
    public const string LinkPrefix = "REBEX_VFS_LINK_";

    /// <summary>
    /// Store that every operation calls; the constructor rejects null, so it is always set
    /// afterwards.
    /// </summary>
    private readonly IFileSystem fileSystem;
    /// <summary>
    /// Root prefix with normalized separators and no trailing slash, or empty when none was given;
    /// empty makes GetPath pass item paths through unchanged.
    /// </summary>
    private readonly string path;
    /// <summary>
    /// Set only by ParseRootPath for a drive-style root ending in ':', and then holds that root
    /// with a trailing slash; otherwise it stays null.
    /// </summary>
    private string parsedPath;
    private bool isAbsoluteRootPath;
    private Attachment rootNode;
    private bool bufferStreams;

    internal LinkFileSystem(
        string description,
        string path,
        IFileSystem fileSystem,
        SessionOptions options,
        params VfsNode[] nodes)
        : base(description, options, nodes)
    {
        if (fileSystem == null)
            throw new ArgumentNullException(nameof(fileSystem));

        BufferStreams = false;
        // Null and empty both become string.Empty, which GetPath tests for by equality.
        this.path = string.IsNullOrEmpty(path) ? string.Empty : PathHelpers.TrimTrailingSlash(PathHelpers.NormalizeSeparators(path));

        // ParseRootPath reads only path, so it can run before fileSystem is assigned;
        // CreateRootNode uses Description, which the base constructor has already received.
        ParseRootPath();
        this.fileSystem = fileSystem;
        CreateRootNode();
    }

    internal LinkFileSystem(
        string description,
        IFileSystem fileSystem,
        SessionOptions options)
        : this(description, string.Empty, fileSystem, options, Array.Empty<VfsNode>())
    {
    }

    public static LinkFileSystem CreateWithOptions(string description, IFileSystem fileSystem, string path, SessionOptions options)
        => new LinkFileSystem(description, path, fileSystem, options, Array.Empty<VfsNode>());

    /// <summary>
    /// Passes null options, as CreateInMemory and CreateOnDisk also do.
    /// </summary>
    public static LinkFileSystem CreateForRoot(string description, IFileSystem fileSystem, string path)
        => CreateWithOptions(description, fileSystem, path, null);

    public static LinkFileSystem CreateInMemory(string description, string path)
        => new LinkFileSystem(description, path, new LocalFileSystemProvider(), null, Array.Empty<VfsNode>());

    public static LinkFileSystem CreateOnDisk(string description, string path)
        => new LinkFileSystem(description, path, new DiskStore(), null, Array.Empty<VfsNode>());

    /// <summary>
    /// Gets or sets whether file contents are read into memory before they are returned.
    /// </summary>
    public bool BufferStreams { get => bufferStreams; set => bufferStreams = value; }

    /// <summary>
    /// A missing item reports Normal. A directory reports Directory, and any converted store flags
    /// other than Normal are OR-ed in, so a read-only directory yields Directory plus whatever
    /// ToFileAttributes maps the read-only flag to.
    /// </summary>
    protected override NodeAttributes ReadAttributes(VfsNode node)
    {
        ItemInfo info = GetLinkItemInfo(node);

        if (info == null)
            return new NodeAttributes(FileAttributes.Normal);

        FileAttributes attributes = info.Type == ItemType.Directory ? FileAttributes.Directory : FileAttributes.Normal;
        FileAttributes flags = FileSystemExtensions.ToFileAttributes(info.Flags);

        if (flags != FileAttributes.Normal)
            attributes |= flags;

        return new NodeAttributes(attributes);
    }

    /// <summary>
    /// Only a ReadWrite mount keeps the base flags unchanged; every other mode returns them through
    /// WithValue(false).
    /// </summary>
    protected override INodeInfo GetFlags()
    {
        INodeInfo flags = base.GetFlags();

        if (Options.Mode == MountMode.ReadWrite)
            return flags;

        return flags.WithValue(false);
    }

    /// <summary>
    /// A missing item yields all-null times rather than an exception.
    /// </summary>
    protected override FileTimes ReadInfo(VfsNode node)
    {
        ItemInfo info = GetLinkItemInfo(node);

        if (info != null)
            return new FileTimes(info.CreationTime, info.LastAccessTime, info.LastWriteTime);

        return new FileTimes(null, null, null);
    }

    /// <summary>
    /// Creates a directory in the store at the node's own path, not a prefixed link path, and
    /// returns the node unchanged.
    /// </summary>
    protected override VfsNode LinkNode(Attachment parent, Attachment node)
    {
        fileSystem.CreateDirectory(GetPath(PathHelpers.StripDriveRoot(node.Path.FullPath)));
        return node;
    }

    protected override VfsNode CreateNode(Attachment parent, DirectoryHandle node)
    {
        // An empty file is created with CreateNew and closed at once, so only the store entry
        // remains.
        fileSystem.OpenFile(GetPath(PathHelpers.StripDriveRoot(node.Path.FullPath)), FileOpenMode.CreateNew, FileAccessOptions.ReadWrite).Close(true);
        return node;
    }

    protected override VfsNode CreateExtendedNode(Attachment parent, DirectoryNode node)
    {
        // The empty file goes to the prefixed link path and is opened read-only, because only its
        // existence matters here.
        fileSystem.OpenFile(GetPath(PathHelpers.StripDriveRoot(GetLinkPath(node.Path).FullPath)), FileOpenMode.CreateNew, FileAccessOptions.Read).Close(true);
        return node;
    }

    /// <summary>
    /// The plain name is tried first. If it is absent, the prefixed name is tried and the result is
    /// treated as a link; for example, "a" under "/x" checks "/x/a" and then "/x/" + LinkPrefix +
    /// "a". If neither exists, the method returns null.
    /// </summary>
    protected override VfsNode CreateNode(string name, Attachment parent)
    {
        NodePath childPath = parent.Path.Combine(name);
        ItemInfo info = GetItemInfo(childPath.FullPath);
        bool isLink = false;

        if (info == null)
        {
            isLink = true;
            info = GetItemInfo(GetLinkPath(childPath).FullPath);
        }

        if (info != null)
            return CreateItemNode(name, parent, isLink, info);

        return null;
    }

    protected override IEnumerable<VfsNode> EnumerateChildren(Attachment directory, NodeKind filter)
    {
        NodePath directoryPath = directory.Path;
        // The root directory is passed in rooted form; other directories have their drive root
        // stripped.
        string itemPath = directoryPath.IsRoot ? directoryPath.GetRootedPath() : PathHelpers.StripDriveRoot(directoryPath.FullPath);

        EntryEnumerator entries = fileSystem.EnumerateItems(GetPath(itemPath), string.Empty);

        try
        {
            // Items are pulled one at a time until NextItem returns null.
            ItemInfo info = entries.NextItem();

            while (info != null)
            {
                string itemName = info.Name;
                bool linkItem = false;

                // Prefixed names are shown without the prefix, so a stored LinkPrefix + "b"
                // appears as the link "b".
                if (IsLinkFileName(itemName))
                {
                    linkItem = true;
                    itemName = GetLinkName(itemName);
                }

                if (CheckEnumeratorFlags(filter, info, linkItem))
                    yield return CreateItemNode(itemName, directory, linkItem, info);

                info = entries.NextItem();
            }
        }
        finally
        {
            // Runs when the iterator is disposed, even if the caller stops early, so the store
            // enumerator is always closed.
            entries?.Close(true);
        }
    }

    /// <summary>
    /// Deletes the node's store item: a link deletes its prefixed file, a file deletes the file,
    /// and anything else deletes a directory. The same node is returned.
    /// </summary>
    protected override VfsNode GetParentNode(VfsNode node)
    {
        if (node.IsLink)
        {
            NodePath linkPath = GetLinkPath(node.Path);
            fileSystem.DeleteFile(GetPath(PathHelpers.StripDriveRoot(linkPath.FullPath)));
        }
        else if (node.IsFile)
        {
            fileSystem.DeleteFile(GetPath(PathHelpers.StripDriveRoot(node.Path.FullPath)));
        }
        else
        {
            fileSystem.DeleteDirectory(GetPath(PathHelpers.StripDriveRoot(node.Path.FullPath)));
        }

        return node;
    }

    protected override bool IsDirectoryNode(VfsNode node)
    {
        // The root always counts as a directory. Any other node counts whenever an item exists at
        // its link-adjusted path, whatever that item's type.
        if (node.Path.Equals(RootLocation))
            return true;

        return GetLinkItemInfo(node) != null;
    }

    protected override long GetNodeSize2(VfsNode node)
    {
        ItemInfo info = GetLinkItemInfo(node);
        return info != null ? info.Length : 0L;
    }

    /// <summary>
    /// Directories get empty content. When BufferStreams is true, the whole file is copied into
    /// memory and its handle closed before returning; otherwise a live store stream is returned.
    /// </summary>
    protected override FileContent GetAccess(VfsNode node, AccessOptions options)
    {
        if (node.IsDirectory)
            return FileContent.Empty();

        NodePath nodePath = node.Path;
        if (node.IsLink)
            nodePath = GetLinkPath(nodePath);

        string path = GetPath(PathHelpers.StripDriveRoot(nodePath.FullPath));

        Stream stream = BufferStreams ? GetBufferedStream(path) : FileSystemExtensions.OpenFile(fileSystem, path, options);

        return FileContent.FromStream(stream);
    }

    protected override Attachment GetRootPath() => rootNode;

    protected override VfsNode RenameNode2(VfsNode node, string newName)
    {
        NodePath sourcePath = node.Path;
        // The new name stays in the same parent. For links, both source and target get the prefix,
        // so the store renames LinkPrefix + "old" to LinkPrefix + "new".
        NodePath targetPath = sourcePath.Parent.Combine(newName);

        if (node.IsLink)
        {
            sourcePath = GetLinkPath(sourcePath);
            targetPath = GetLinkPath(targetPath);
        }

        fileSystem.MoveDirectory(GetPath(PathHelpers.StripDriveRoot(sourcePath.FullPath)), GetPath(PathHelpers.StripDriveRoot(targetPath.FullPath)));

        // A fresh child node of the same kind is built under the same parent to represent the
        // renamed item.
        return CreateChildNode(node.Kind, newName, (Attachment)node.Parent, CreateFrame(node));
    }

    protected override VfsNode SetAccess(VfsNode node, FileContent content)
    {
        // Directories have no contents, so writing to one does nothing.
        if (node.IsDirectory)
            return node;

        NodePath nodePath = node.Path;
        if (node.IsLink)
            nodePath = GetLinkPath(nodePath);

        SaveLinkContents(GetPath(PathHelpers.StripDriveRoot(nodePath.FullPath)), content.GetStream());
        return node;
    }

    /// <summary>
    /// For links, attributes are written to and the current values are read from the link path.
    /// info is null if the item is missing.
    /// </summary>
    protected override VfsNode SetAttributes(VfsNode node, NodeAttributes attributes)
    {
        ItemInfo info = GetLinkItemInfo(node);
        ItemFlags flags = FileSystemExtensions.ToAttributeFlags(attributes.FileAttributes);

        // Type, name, length and times are copied unchanged; only the flags are replaced.
        var newInfo = new ItemInfo(info.Type, flags, info.Name, info.Length, info.CreationTime, info.LastWriteTime, info.LastAccessTime);

        fileSystem.SetItemInfo(GetPath(PathHelpers.StripDriveRoot((node.IsLink ? GetLinkPath(node.Path) : node.Path).FullPath)), newInfo);
        return node;
    }

    protected override VfsNode SetInfo(VfsNode node, FileTimes times)
    {
        ItemInfo info = GetLinkItemInfo(node);

        // Type, flags, name and length are kept; all three times come from the argument.
        var newInfo = new ItemInfo(info.Type, info.Flags, info.Name, info.Length, times.CreateTime, times.LastWriteTime, times.LastAccessTime);

        fileSystem.SetItemInfo(GetPath(PathHelpers.StripDriveRoot((node.IsLink ? GetLinkPath(node.Path) : node.Path).FullPath)), newInfo);
        return node;
    }

    #region Internals

    private void ParseRootPath()
    {
        // Only a root ending in ':' is treated as an absolute drive root; any other root leaves
        // isAbsoluteRootPath false.
        if (!path.EndsWith(":"))
            return;

        isAbsoluteRootPath = true;
        parsedPath = PathHelpers.EnsureTrailingSlash(path);
    }

    private void CreateRootNode() => rootNode = new FolderNode(Description, null, this, null, true, null, null);

    private VfsNode CreateItemNode(string name, Attachment parent, bool isLink, ItemInfo info)
    {
        // A link becomes a directory node carrying LinkTargetPropertyName with a null value. A
        // non-link item that is neither a file nor a directory yields null.
        if (isLink)
        {
            var properties = new PropertyStore();
            properties.Set(LinkTargetPropertyName, null);
            return CreateDirectoryNode(name, parent, properties);
        }

        if (IsDirectoryItem(info))
            return CreateFolderEntry(name, parent, new PropertyStore());

        if (IsFileItem(info))
            return CreateFileNode(name, parent, new PropertyStore());

        return null;
    }

    private bool CheckEnumeratorFlags(NodeKind flags, ItemInfo item, bool isLink)
    {
        // The "." and ".." entries are always skipped. A directory then passes whenever the filter
        // includes Directory, even if its name is prefixed. A link passes on Link. Remaining links
        // and non-files are rejected, so a link with a File-only filter fails the check at the
        // isLink test.
        if (item.Name.Equals(".", StringComparison.OrdinalIgnoreCase))
            return false;

        if (item.Name.Equals("..", StringComparison.OrdinalIgnoreCase))
            return false;

        if (item.Type == ItemType.Directory && (flags & NodeKind.Directory) != 0)
            return true;

        if (isLink && (flags & NodeKind.Link) != 0)
            return true;

        if (isLink || item.Type != ItemType.File)
            return false;

        return (flags & NodeKind.File) != 0;
    }

    private string GetLinkName(string name)
    {
        if (!name.StartsWith(LinkPrefix))
            return name;

        return name.Substring(LinkPrefix.Length);
    }

    private bool IsLinkFileName(string name) => name.StartsWith(LinkPrefix);

    private Stream GetBufferedStream(string path)
    {
        // Copies in 1024-byte chunks and rewinds to position 0 so the caller reads from the start.
        // The handle is closed in finally even if a read throws.
        var buffer = new byte[1024];
        FileHandle handle = null;

        try
        {
            handle = fileSystem.OpenFile(path, FileOpenMode.Open, FileAccessOptions.Read);

            var outStream = new MemoryStream();
            int byteCount;

            while ((byteCount = handle.Read(buffer, 0, buffer.Length)) != 0)
            {
                outStream.Write(buffer, 0, byteCount);
            }

            outStream.Position = 0;
            return outStream;
        }
        finally
        {
            if (handle != null)
                handle.Close(true);
        }
    }

    private void SaveLinkContents(string path, Stream sourceStream)
    {
        FileHandle destination = null;

        try
        {
            // Create mode is used, so existing contents are replaced.
            destination = fileSystem.OpenFile(path, FileOpenMode.Create, FileAccessOptions.Write);

            // An empty source only sets a zero length on the handle; the finally block still
            // closes it.
            if (IsEmptyContentsStream(sourceStream, destination))
            {
                destination.SetItemInfo(new ItemInfo(null, null, null, 0L, null, null, null));
                return;
            }

            int bytesRead;
            var buffer = new byte[1024];

            // Copies from the source's current position in 1024-byte chunks.
            while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, bytesRead);
            }
        }
        finally
        {
            if (destination != null)
                destination.Close(true);
        }
    }

    /// <summary>
    /// Only the source length is checked; the destination argument is not read.
    /// </summary>
    private bool IsEmptyContentsStream(Stream sourceStream, FileHandle destination) => sourceStream.Length == 0L;

    /// <summary>
    /// "/dir/file" becomes "/dir/" + LinkPrefix + "file"; only the last segment changes.
    /// </summary>
    private NodePath GetLinkPath(NodePath nodePath)
    {
        string linkName = LinkPrefix + nodePath.Name;
        return nodePath.Parent.Combine(linkName);
    }

    /// <summary>
    /// Shared by the attribute, time, size and directory checks, so each of them sees a link
    /// through its prefixed store item.
    /// </summary>
    private ItemInfo GetLinkItemInfo(VfsNode node)
    {
        NodePath nodePath = node.Path;
        if (node.IsLink)
            nodePath = GetLinkPath(nodePath);

        return GetItemInfo(PathHelpers.StripDriveRoot(nodePath.FullPath));
    }

    /// <summary>
    /// An empty root returns itemPath unchanged. With a drive root whose parsedPath starts with
    /// itemPath, such as an empty itemPath, parsedPath itself is returned. Otherwise the root and
    /// item are combined and the trailing slash trimmed.
    /// </summary>
    private string GetPath(string itemPath)
    {
        if (path == string.Empty)
            return itemPath;

        if (isAbsoluteRootPath && parsedPath.StartsWith(itemPath))
            return parsedPath;

        return PathHelpers.TrimTrailingSlash(PathHelpers.CombinePaths(new[] { path, itemPath }));
    }

    /// <summary>
    /// The drive root is stripped before GetPath adds the configured root, so the store sees the
    /// root-relative path.
    /// </summary>
    private ItemInfo GetItemInfo(string itemPath) => fileSystem.GetItemInfo(GetPath(PathHelpers.StripDriveRoot(itemPath)));

    private static bool IsFileItem(ItemInfo info) => info.Type == ItemType.File;

    private static bool IsDirectoryItem(ItemInfo info) => info.Type == ItemType.Directory;

    #endregion
}
