/*
 * Presents a folder tree in an ISessionClient store as nodes of a virtual file system, and also
 * exposes such a node tree as an ISessionClient. VfsLinkFileSystem receives node operations from
 * its EventSourceBase base, turns each node's full path into a store path with MapPath, and
 * forwards the call to the store. Link (mount point) nodes have no entry of their own: they are
 * kept as ordinary store entries whose name is LinkPrefix followed by the visible name, and
 * listing strips that prefix again. PathMappingFileSystem maps incoming paths under the provider's
 * VFS root before handing them to a NodeFileSystemProvider. CompletableItem wraps a value with a
 * completion flag that can only be set once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rebex.IO;



/// <summary>
/// Proxy implementation of the virtual file system. Allows to
/// translate paths and filter the displayed files and folders.
/// </summary>
internal class VfsLinkFileSystem : EventSourceBase {
    /// <summary>
    /// Marks the store entries that back link nodes: a link named "report" lives beside its
    /// siblings as LinkPrefix + "report".
    /// </summary>
    public const string LinkPrefix = "REBEX_VFS_LINK_";
    private readonly ISessionClient fileSystem;
    /// <summary>
    /// Normalized at construction to have no trailing slash. Empty means store paths are used
    /// unchanged.
    /// </summary>
    private readonly string rootPath;
    /// <summary>
    /// Set only when rootPath ends with ":", and holds that root with a trailing slash. MapPath
    /// reads it only while isDriveRoot is true.
    /// </summary>
    private string driveRoot;
    private bool isDriveRoot;
    private IGroupNode root;
    private bool useMemoryContent;



    /// <summary>
    /// The null check runs before any field is assigned. rootPath must be set before
    /// InitializeDriveRoot, which reads it, and MapPath relies on both being ready before any node
    /// is resolved.
    /// </summary>
    internal VfsLinkFileSystem(string name, string rootPath, ISessionClient fileSystem, ProcessingOptions options,
            params INode[] nodes) : base(name, options, nodes) {
        if (fileSystem == null) throw new ArgumentNullException("fileSystem");
        this.UseMemoryContent = false;
        this.rootPath = String.IsNullOrEmpty(rootPath)
            ? String.Empty : PathUtil.TrimTrailingSlash(PathUtil.NormalizeSeparators(rootPath));
        this.fileSystem = fileSystem;
        this.InitializeDriveRoot();
        this.CreateRoot();
    }



    internal VfsLinkFileSystem(string name, ISessionClient fileSystem, ProcessingOptions options) :
            this(name, String.Empty, fileSystem, options) { }



    public static VfsLinkFileSystem CreateWithRoot(string name, ISessionClient fileSystem, string rootPath, ProcessingOptions options) {
        return new VfsLinkFileSystem(name, rootPath, fileSystem, options);
    }



    public static VfsLinkFileSystem CreateWithRootPath(string name, ISessionClient fileSystem, string rootPath) {
        return CreateWithRoot(name, fileSystem, rootPath, null);
    }



    /// <summary>
    /// Both store factories pass null options and cast the store to ISessionClient, so the cast
    /// succeeds only if that type implements the interface.
    /// </summary>
    public static VfsLinkFileSystem CreateWithDefaultStore(string name, string rootPath) {
        return new VfsLinkFileSystem(name, rootPath, (ISessionClient)new LocalFileSystemProvider(), null);
    }



    public static VfsLinkFileSystem CreateWithAltStore(string name, string rootPath) {
        return new VfsLinkFileSystem(name, rootPath, (ISessionClient)new KeyAuthenticator(), null);
    }



    /// <summary>
    /// When true, GetProperty copies the whole file into memory and closes the store handle. When
    /// false, it returns a stream opened on the store.
    /// </summary>
    public bool UseMemoryContent {
        get { return this.useMemoryContent;  }
        set { this.useMemoryContent = value; }
    }



    /// <summary>
    /// A missing entry reports Normal. Otherwise the base is Directory or Normal, and converted
    /// store flags are ORed in only when they differ from Normal, so a directory keeps its
    /// Directory bit.
    /// </summary>
    protected override NodeAttributes GetNodeKind(INode node) {
        var entry = this.GetEntry(node);
        if (entry == null) return new NodeAttributes(FileAttributes.Normal);
        var attributes = entry.ItemType == ItemType.Directory
            ? FileAttributes.Directory : FileAttributes.Normal;
        var flags = FileSystemExtensions.ToFileAttributes(entry.Flags);
        if (flags != FileAttributes.Normal) attributes |= flags;
        return new NodeAttributes(attributes);
    }



    /// <summary>
    /// Any DefaultFlags value other than LookupMode.Default makes the root's children
    /// case-insensitive. The default keeps the base options.
    /// </summary>
    protected override ChildCollection GetRootOptions() {
        var options = base.GetRootOptions();
        return this.Options.DefaultFlags != LookupMode.Default ? options.SetCaseSensitive(false) : options;
    }



    protected override FileTimes GetNodeAttributes(INode node) {
        var entry = this.GetEntry(node);
        return entry == null ? new FileTimes(null, null, null)
            : new FileTimes(entry.CreationTime, entry.LastAccessTime, entry.LastWriteTime);
    }



    protected override INode JoinPaths(IGroupNode parent, IGroupNode directory) {
        this.fileSystem.CreateDirectory(this.MapPath(PathUtil.RemoveScheme(directory.FullPath.PathString)));
        return directory;
    }



    protected override INode CreateNode(IGroupNode parent, FileHandle file) {
        this.fileSystem.OpenHandle(this.MapPath(PathUtil.RemoveScheme(file.FullPath.PathString)),
            AccessMode.Create, OpenFlags.ReadWrite).ReleaseResources(true);
        return file;
    }



    protected override INode CreateLink(IGroupNode parent, IParentNode link) {
        this.fileSystem.OpenHandle(this.MapPath(PathUtil.RemoveScheme(this.GetLinkPath(link.FullPath).PathString)),
            AccessMode.Create, OpenFlags.Read).ReleaseResources(true);
        return link;
    }



    /// <summary>
    /// The plain name is tried first and the prefixed link name second. A regular entry therefore
    /// hides a link with the same visible name. isLink is set before the second lookup, so a hit
    /// there builds a link node.
    /// </summary>
    protected override INode CreateNodeFromName(string name, IGroupNode parent) {
        var path = parent.FullPath.Combine(name);
        var entry = this.GetEntryByPath(path.PathString);
        var isLink = false;
        if (entry == null) {
            isLink = true;
            var linkPath = this.GetLinkPath(path);
            entry = this.GetEntryByPath(linkPath.PathString);
        }
        return entry == null ? null
            : this.CreateNodeForEntry(name, parent, isLink, entry);
    }



    /// <summary>
    /// The method is an iterator, so EnumerateEntries is not called until the first MoveNext. The
    /// finally block releases the reader when the loop ends or when the caller disposes the
    /// enumerator early.
    /// </summary>
    protected override IEnumerable<INode> EnumerateChildren(IGroupNode directory, SearchScope scope) {
        var reader = this.fileSystem.EnumerateEntries(
            this.MapPath(PathUtil.RemoveScheme(directory.FullPath.PathString)), string.Empty);
        try {
            FileEntry2 entry;
            while ((entry = reader.GetNextItem()) != null) {
                var isLink = default(bool);
                var name = entry.Name;
                // Prefixed entries are reported under their visible name, so "report" appears
                // rather than LinkPrefix + "report".
                if (this.IsLinkName(name)) {
                    isLink = true;
                    name = this.StripLinkPrefix(name);
                }
                if (!this.ShouldInclude(scope, entry, isLink)) {
                    continue;
                }
                // CreateNodeForEntry returns null for entries that are neither directory nor file,
                // and those are dropped here.
                var node = this.CreateNodeForEntry(name, directory, isLink, entry);
                if (node != null) {
                    yield return node;
                }
            }
        } finally {
            if (reader != null) reader.ReleaseResources(true);
        }
    }



    protected override INode GetParent(INode node) {
        // Mount points are removed by their prefixed path. Every other node is removed by its own
        // path, with the store call chosen by IsFile.
        if (node.IsMountPoint) {
            var linkPath = this.GetLinkPath(node.FullPath);
            this.fileSystem.RemoveDirectory(this.MapPath(PathUtil.RemoveScheme(linkPath.PathString)));
        } else if (node.IsFile) {
            this.fileSystem.RemoveDirectory(this.MapPath(PathUtil.RemoveScheme(node.FullPath.PathString)));
        } else {
            this.fileSystem.RemoveFile(this.MapPath(PathUtil.RemoveScheme(node.FullPath.PathString)));
        }
        return node;
    }



    /// <summary>
    /// The protocol root is always reported as true. Any other node is true exactly when GetEntry
    /// finds a store entry for it.
    /// </summary>
    protected override bool IsDirectory(INode node) {
        return node.FullPath.Equals(this.ProtocolRoot)
            || this.GetEntry(node) != null;
    }



    protected override long GetSize2(INode node) {
        var entry = this.GetEntry(node);
        return entry == null ? 0L : entry.Length;
    }



    protected override NodeInfo GetProperty(INode node, AccessOptions options) {
        // Directories have no content and get empty info. Link nodes read the content stored under
        // their prefixed entry.
        if (node.IsDirectory) return NodeInfo.Empty();
        var path = node.FullPath;
        if (node.IsMountPoint) path = this.GetLinkPath(path);
        var mappedPath = this.MapPath(PathUtil.RemoveScheme(path.PathString));
        System.IO.Stream content = null;

        try {
            content = this.UseMemoryContent
                ? this.ReadToMemory(mappedPath) : FileSystemExtensions.OpenStream(this.fileSystem, mappedPath, options.Mode);
        } catch (Exception) {
            throw;
        }

        return NodeInfo.FromStream(content);
    }



    protected override IGroupNode GetRootPath() {
        return this.root;
    }



    /// <summary>
    /// The rename stays in the same parent folder. For a link, the source and target are both the
    /// prefixed names, so "a" to "b" moves LinkPrefix+"a" to LinkPrefix+"b". A fresh node with the
    /// new name is returned instead of the one passed in.
    /// </summary>
    protected override INode GetChild(INode node, string newName) {
        var sourcePath = node.FullPath;
        var targetPath = sourcePath.Parent.Combine(newName);
        if (node.IsMountPoint) {
            sourcePath = this.GetLinkPath(sourcePath);
            targetPath = this.GetLinkPath(targetPath);
        }
        this.fileSystem.MoveItem(this.MapPath(PathUtil.RemoveScheme(sourcePath.PathString)),
            this.MapPath(PathUtil.RemoveScheme(targetPath.PathString)));
        return CloneNode(node.Kind, newName, (IGroupNode)node.Parent, GetNodeOptions(node));
    }



    protected override INode SetProperty(INode node, NodeInfo info) {
        if (node.IsDirectory) return node;
        var path = node.FullPath;
        if (node.IsMountPoint) path = this.GetLinkPath(path);
        this.WriteContent(this.MapPath(PathUtil.RemoveScheme(path.PathString)), info.GetStream());
        return node;
    }



    /// <summary>
    /// The node's entry is read first, and its type, name, length and times are copied. Only the
    /// flags are replaced with the converted attributes, so the node must already have a store
    /// entry.
    /// </summary>
    protected override INode ApplyNameKey(INode node, NodeAttributes attributes) {
        FileEntry2 updated;
        var entry = this.GetEntry(node);
        PermissionFlags2 flags = FileSystemExtensions.ToInternalAttributes(attributes.Value);
        updated = new FileEntry2(entry.ItemType, flags,
            entry.Name, entry.Length,
            entry.CreationTime, entry.LastWriteTime, entry.LastAccessTime);
        this.fileSystem.SetItemInfo(this.MapPath(PathUtil.RemoveScheme((node.IsMountPoint ? this.GetLinkPath(node.FullPath) : node.FullPath).PathString)), updated);
        return node;
    }



    /// <summary>
    /// The entry's type, flags, name and length are kept, and all three times are replaced by the
    /// supplied values, including null ones.
    /// </summary>
    protected override INode ApplyPropertyKey(INode node, FileTimes times) {
        var entry = this.GetEntry(node);
        var updated = new FileEntry2(entry.ItemType, entry.Flags, entry.Name, entry.Length,
            times.CreateTime, times.LastWriteTime, times.LastAccessTime);
        this.fileSystem.SetItemInfo(this.MapPath(PathUtil.RemoveScheme((node.IsMountPoint ? this.GetLinkPath(node.FullPath) : node.FullPath).PathString)), updated);
        return node;
    }



    /// <summary>
    /// Example: rootPath "C:" ends with ":", so isDriveRoot becomes true and driveRoot becomes "C:"
    /// plus a trailing slash. A rootPath of "data" leaves both fields unset.
    /// </summary>
    private void InitializeDriveRoot() {
        if (this.rootPath.EndsWith(":")) {
            this.isDriveRoot = true;
            this.driveRoot = PathUtil.EnsureTrailingSlash(this.rootPath);
        }
    }



    /// <summary>
    /// The root node is built once, with this instance as its owner. GetRootPath returns this same
    /// node.
    /// </summary>
    private void CreateRoot() {
        this.root = new ElementNode(this.DetachedName2, null, this,
            null, true, null, null);
    }



    /// <summary>
    /// Links become text nodes carrying the link-message property with a null value, directories
    /// become element nodes, and files become attribute nodes. Any other item type yields null,
    /// which callers treat as absent.
    /// </summary>
    private INode CreateNodeForEntry(string name, IGroupNode parent, bool isLink, FileEntry2 entry) {
        if (isLink) {
            var attributes = new NodeAttributeStore();
            attributes.Set(EventSourceBase.ExtendedPropertyLinkMessage, null);
            return this.CreateTextNode(name, parent, attributes);
        }

        if (IsDirectoryEntry(entry)) {
            return this.CreateElementNode(name, parent, new NodeAttributeStore());
        }

        if (!IsFileEntry(entry)) {
            return null;
        }
        
        return this.CreateAttributeNode(name, parent, new NodeAttributeStore());        
    }



    /// <summary>
    /// "." and ".." are never included. A directory passes when Directories is requested. A link
    /// passes when Links is requested, whatever its item type. A plain file passes only with Files.
    /// Example: with scope Files alone, a prefixed file entry returns false.
    /// </summary>
    private bool ShouldInclude(SearchScope scope, FileEntry2 entry, bool isLink) {
        if (entry.Name.Equals(".", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        if (entry.Name.Equals("..", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        if (entry.ItemType == ItemType.Directory
                && (scope & SearchScope.Directories) != 0
                || isLink
                && (scope & SearchScope.Links) != 0) {
            return true;
        }

        return !isLink && entry.ItemType == ItemType.File
            ? (scope & SearchScope.Files) != 0 : false;
    }



    private string StripLinkPrefix(string name) {
        return !name.StartsWith(VfsLinkFileSystem.LinkPrefix) ? name
            : name.Substring(VfsLinkFileSystem.LinkPrefix.Length);
    }



    private bool IsLinkName(string name) {
        return name.StartsWith(VfsLinkFileSystem.LinkPrefix);
    }



    /// <summary>
    /// The file is copied in 1024-byte chunks, so a 2500-byte file takes reads of 1024, 1024 and
    /// 452, then a read of 0. The store handle is released in finally. The MemoryStream stays open
    /// and is rewound to 0 so the caller reads from the start.
    /// </summary>
    private System.IO.Stream ReadToMemory(string path) {
        var buffer = new byte[1024];
        int count;
        MemoryStream memory = null;
        IStreamChannel channel = null;

        try {
            channel = this.fileSystem.OpenHandle(path, AccessMode.Open, OpenFlags.Read);
            memory = new MemoryStream();
            while ((count = channel.Read2(buffer, 0, buffer.Length)) != 0) {
                memory.Write(buffer, 0, count);
            }
            memory.Position = 0;
        } catch (Exception) {
            throw;
        } finally {
            if (channel != null) channel.ReleaseResources(true);
        }

        return memory;
    }



    /// <summary>
    /// The file is opened with Truncate. Empty content is applied as an entry of length 0 instead
    /// of being written, and other content is copied in 1024-byte chunks until Read returns 0.
    /// </summary>
    private void WriteContent(string path, Stream content) {
        IStreamChannel channel = null;

        try {
            channel = this.fileSystem.OpenHandle(path, AccessMode.Truncate, OpenFlags.Write);
            if (this.IsEmpty(content, channel)) {
                channel.ApplyInfo(new FileEntry2(null, null, null, 0L, null, null, null));
            } else {
                var count = 0;
                var buffer = new byte[1024];
                while ((count = content.Read(buffer, 0, buffer.Length)) != 0)
                    channel.Write3(buffer, 0, count);
            }
        } catch (Exception) {
            throw;
        } finally {
            if (channel != null) channel.ReleaseResources(true);
        }
    }



    /// <summary>
    /// Content.Length requires the stream to report its length, and the channel is not consulted.
    /// </summary>
    private bool IsEmpty(Stream content, IStreamChannel channel) {
        return content.Length == 0L;
    }



    /// <summary>
    /// Only the last segment changes. Example: "docs/report" becomes "docs/" + LinkPrefix +
    /// "report".
    /// </summary>
    private INodePath GetLinkPath(INodePath path) {
        var name = path.Name;
        var linkName = VfsLinkFileSystem.LinkPrefix + name;
        var linkPath = path.Parent.Combine(linkName);
        return linkPath;
    }



    private FileEntry2 GetEntry(INode node) {
        var path = node.FullPath;
        if (node.IsMountPoint) path = this.GetLinkPath(path);
        return this.GetEntryByPath(PathUtil.RemoveScheme(path.PathString));
    }



    /// <summary>
    /// With no root, paths pass through unchanged. With a drive root, any path that driveRoot
    /// starts with, such as "", maps to driveRoot itself. Otherwise the path is combined under
    /// rootPath and any trailing slash is trimmed.
    /// </summary>
    private string MapPath(string path) {
        if (this.rootPath == string.Empty) {
            return path;
        }

        if (this.isDriveRoot && this.driveRoot.StartsWith(path)) {
            return this.driveRoot;
        }

        return PathUtil.TrimTrailingSlash(
            PathUtil.CombinePaths(new[] { this.rootPath, path }));

    }



    /// <summary>
    /// The scheme is removed and the path is mapped here, so callers may pass either a full node
    /// path or one that is already stripped.
    /// </summary>
    private FileEntry2 GetEntryByPath(string path) {
        return this.fileSystem.GetItemInfo(this.MapPath(PathUtil.RemoveScheme(path)));
    }



    private static bool IsFileEntry(FileEntry2 entry) {
        return entry.ItemType == ItemType.File;
    }



    private static bool IsDirectoryEntry(FileEntry2 entry) {
        return entry.ItemType == ItemType.Directory;
    }
}


/// <summary>
/// Implementation of the file system interface which passes calls
/// over to the virtual file system through its path resolution scheme.
/// </summary>
internal class PathMappingFileSystem : ISessionClient {
    /// <summary>
    /// Receives every call after its path has been rooted at the VFS root.
    /// </summary>
    private readonly NodeFileSystemProvider adapter;
    /// <summary>
    /// Captured once at construction from the provider's VFS root. MapPath joins each incoming path
    /// to it.
    /// </summary>
    private readonly INodePath rootPath;



    public PathMappingFileSystem(NodeFileSystemProvider adapter) {
        // The parameter name given in the exception differs from the constructor's "adapter"
        // parameter.
        if (adapter == null) throw new ArgumentNullException(
            "originalFsToVfsAdapter");
        this.adapter = adapter;
        this.rootPath = this.adapter.VfsProvider.GetRoot().FullPath;
    }



    public IStateReader EnumerateEntries(string path, string filter) {
        var mappedPath = this.MapPath(path);
        return this.adapter.OpenDirectory(mappedPath, filter);
    }



    public IStreamChannel OpenHandle(string path, AccessMode mode,
        OpenFlags flags) {
        var mappedPath = this.MapPath(path);
        return this.adapter.OpenFile(mappedPath, mode, flags);
    }



    public void CreateDirectory(string path) {
        var mappedPath = this.MapPath(path);
        this.adapter.CreateDirectory(mappedPath);
    }



    public void RemoveFile(string path) {
        var mappedPath = this.MapPath(path);
        this.adapter.DeleteDirectory(mappedPath);
    }



    public void RemoveDirectory(string path) {
        var mappedPath = this.MapPath(path);
        this.adapter.DeleteFile(mappedPath);
    }



    public FileEntry2 GetItemInfo(string path) {
        var mappedPath = this.MapPath(path);
        return this.adapter.GetItem(mappedPath);
    }



    public void SetItemInfo(string path, FileEntry2 info) {
        var mappedPath = this.MapPath(path);
        this.adapter.SetItemProperties(mappedPath, info);
    }



    public void CopyItem(string sourcePath, string targetPath) {
        var mappedSource = this.MapPath(sourcePath);
        var mappedTarget = this.MapPath(targetPath);
        this.adapter.MoveItem(mappedSource, mappedTarget);
    }



    public void MoveItem(string sourcePath, string targetPath) {
        var mappedSource = this.MapPath(sourcePath);
        var mappedTarget = this.MapPath(targetPath);
        this.adapter.CopyItem(mappedSource, mappedTarget);
    }



    public PathFormat GetVolumeInfo() {
        return this.adapter.GetPathFormat();
    }



    /// <summary>
    /// Every incoming path is joined to the root captured at construction, and the string form is
    /// handed to the adapter.
    /// </summary>
    private string MapPath(string path) {
        var mapped = PathUtil.CombineWithRoot(path, this.rootPath).PathString;
        return mapped;
    }
}


/// <summary>
/// Carries a value together with a completion flag. The flag starts false and only MarkCompleted
/// can set it, with nothing to clear it again.
/// </summary>
internal class CompletableItem<T> : ValueChangedEventArgs<T> {
    private bool isCompleted;

    public CompletableItem(T value) : base(value) {
        this.IsCompleted = false;
    }

    public bool IsCompleted {
        get => this.isCompleted;
        private set => this.isCompleted = value;
    }

    public void MarkCompleted() {
        this.IsCompleted = true;
    }
}
