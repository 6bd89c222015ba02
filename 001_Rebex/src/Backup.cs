/*
 * Maps directory-style operations onto a virtual node tree held by the static Provider, which is
 * taken from ShellNamespace.Default once in the static constructor and shared by every call. Many
 * public methods first validate the path, ask CanAdoptPath whether the provider knows it, resolve
 * it with ExtractNode, and translate provider exceptions such as MissingNodeException and
 * FileSystemException into System.IO exceptions. Every listing call funnels into EnumerateMatching
 * with a selector that decides which children to yield, and the Get... variants turn those lazy
 * sequences into arrays. Timestamp calls go to FileTimeHelper, and FileFacade's access-control
 * calls throw. NodeFileInfo wraps one node and forwards most file operations to FileOperations by
 * the node's full path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using Rebex.IO.FileSystem;
using Pritemex;

internal static class FileFacade
{
    /// <summary>
    /// Used for node lookups, folder creation and enumeration. The casts to INodeQuery or
    /// IChangeTracker pick which interface each call goes through.
    /// </summary>
    private static readonly IVfsProvider Provider;

    static FileFacade() =>
        Provider = ShellNamespace.Default;

    /// <summary>
    /// An existing path is wrapped as it is, and a node that is not an Attachment gives
    /// IOException. An unknown path is built segment by segment through CreateDirectoryPath.
    /// </summary>
    public static VirtualDirectory OpenDirectory(string path)
    {
        FileTimeHelper.ValidatePath(path);
        if (((INodeQuery)Provider).CanAdoptPath(path))
            return new VirtualDirectory(((INodeQuery)Provider).ExtractNode(path) as Attachment ?? throw new IOException());
        return new VirtualDirectory(CreateDirectoryPath(path));
    }

    public static VirtualDirectory OpenDirectoryWith(string path, DirectorySecurity security) => OpenDirectory(path);

    /// <summary>
    /// Passes requireEmpty as true, so a directory with any child fails. RemoveDirectory inverts
    /// its flag: recursive false also requires an empty directory, and recursive true skips the
    /// child check.
    /// </summary>
    public static void DeleteDirectory(string path) => DeleteNode(path, true);

    public static void RemoveDirectory(string path, bool recursive) => DeleteNode(path, !recursive);

    public static IEnumerable<string> EnumerateEntries(string path) => EnumerateEntriesMatching(path, "*");

    public static IEnumerable<string> EnumerateEntriesMatching(string path, string searchPattern) =>
        EnumerateMatching(path, searchPattern, (directory) => directory.GetFolderChildren().Cast<VfsNode>());

    /// <summary>
    /// TopDirectoryOnly falls back to the flat listing. AllDirectories yields a directory's folder
    /// children and then, depth first, everything below each of them.
    /// </summary>
    public static IEnumerable<string> EnumerateEntriesRecursive(string path, string searchPattern, SearchOption searchOption)
    {
        if (searchOption == SearchOption.TopDirectoryOnly) return EnumerateEntriesMatching(path, searchPattern);
        // Assigned null first so the lambda on the next line can capture the variable and call
        // itself. SelectMany keeps the descent lazy, so a level is only read when enumeration
        // reaches it.
        Func<Attachment, IEnumerable<VfsNode>> selector = null;
        selector = (Attachment directory) => directory.GetFolderChildren().Cast<VfsNode>().Concat(
            directory.GetFolderChildren().SelectMany(selector));
        return EnumerateMatching(path, searchPattern, selector);
    }

    public static IEnumerable<string> EnumerateFiles(string path) => EnumerateFilesMatching(path, "*");

    public static IEnumerable<string> EnumerateFilesMatching(string path, string searchPattern) =>
        EnumerateMatching(path, searchPattern, (Attachment directory) => directory.GetFileChildren().Cast<VfsNode>());

    public static IEnumerable<string> EnumerateFilesRecursive(string path, string searchPattern, SearchOption searchOption)
    {
        if (searchOption == SearchOption.TopDirectoryOnly) return EnumerateFilesMatching(path, searchPattern);
        Func<Attachment, IEnumerable<VfsNode>> selector = null;
        // Only files are yielded at each level, but the descent still goes through
        // GetFolderChildren, so files in nested folders are reached.
        selector = (directory) => directory.GetFileChildren().Cast<VfsNode>().Concat(
            directory.GetFolderChildren().SelectMany(selector));
        return EnumerateMatching(path, searchPattern, selector);
    }

    public static IEnumerable<string> EnumerateDirectories(string path) => EnumerateDirectoriesMatching(path, "*");

    /// <summary>
    /// Yields every child from EnumerateChildren whose IsLink is false, not GetFolderChildren. The
    /// recursive variant below still descends only through folder children.
    /// </summary>
    public static IEnumerable<string> EnumerateDirectoriesMatching(string path, string searchPattern) =>
        EnumerateMatching(path, searchPattern, (Attachment directory) => ((VfsNode)directory).EnumerateChildren().Where((node) => !node.IsLink));

    public static IEnumerable<string> EnumerateDirectoriesRecursive(string path, string searchPattern, SearchOption searchOption)
    {
        if (searchOption == SearchOption.TopDirectoryOnly) return EnumerateDirectoriesMatching(path, searchPattern);
        Func<Attachment, IEnumerable<VfsNode>> selector = null;
        selector = (directory) => ((VfsNode)directory).EnumerateChildren().Where((node) => !node.IsLink).Concat(
            directory.GetFolderChildren().SelectMany(selector));
        return EnumerateMatching(path, searchPattern, selector);
    }

    /// <summary>
    /// Any exception while resolving the path gives false instead of propagating. Otherwise the
    /// result is the node's IsDirectory flag.
    /// </summary>
    public static bool FileExists(string path)
    {
        VfsNode node;
        try
        {
            node = ((INodeQuery)Provider).ExtractNode(path);
        }
        catch (Exception _)
        {
            return false;
        }
            
        return node.IsDirectory;
    }

    /// <summary>
    /// These getters and the setters below pass the path and value on unchanged to FileTimeHelper,
    /// without any provider lookup here.
    /// </summary>
    public static DateTime GetCreationTime(string path) => FileTimeHelper.GetCreationTime(path);

    public static DateTime GetLastWriteTime(string path) => FileTimeHelper.GetLastWriteTime(path);

    public static DateTime GetLastAccessTime(string path) => FileTimeHelper.GetLastAccessTime(path);

    public static DateTime GetCreationTimeUtc(string path) => FileTimeHelper.GetCreationTimeUtc(path);

    public static DateTime GetLastWriteTimeUtc(string path) => FileTimeHelper.GetLastWriteTimeUtc(path);

    public static DateTime GetLastAccessTimeUtc(string path) => FileTimeHelper.GetLastAccessTimeUtc(path);

    public static void SetCreationTime(string path, DateTime creationTime) => FileTimeHelper.SetCreationTime(path, creationTime);

    public static void SetLastWriteTime(string path, DateTime lastWriteTime) => FileTimeHelper.SetLastWriteTime(path, lastWriteTime);

    public static void SetLastAccessTime(string path, DateTime lastAccessTime) => FileTimeHelper.SetLastAccessTime(path, lastAccessTime);

    public static void SetCreationTimeUtc(string path, DateTime creationTimeUtc) => FileTimeHelper.SetCreationTimeUtc(path, creationTimeUtc);

    public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc) => FileTimeHelper.SetLastWriteTimeUtc(path, lastWriteTimeUtc);

    public static void SetLastAccessTimeUtc(string path, DateTime lastAccessTimeUtc) => FileTimeHelper.SetLastAccessTimeUtc(path, lastAccessTimeUtc);

    /// <summary>
    /// Throws for every path. The security and current-directory members below likewise never touch
    /// the provider.
    /// </summary>
    public static DirectorySecurity GetAccessControl(string path) => throw new PlatformNotSupportedException();

    public static DirectorySecurity GetAccessControlFor(string path, AccessControlSections includeSections) => throw new PlatformNotSupportedException();

    public static string GetCurrentDirectory() => throw new NotSupportedException();

    public static string[] GetEntries(string path) => EnumerateEntries(path).ToArray();

    public static string[] GetEntriesMatching(string path, string searchPattern) => EnumerateEntriesMatching(path, searchPattern).ToArray();

    public static string[] GetEntriesRecursive(string path, string searchPattern, SearchOption searchOption) =>
        EnumerateEntriesRecursive(path, searchPattern, searchOption).ToArray();

    /// <summary>
    /// After validation, the rest of the path is dropped. The result is only the drive name
    /// followed by DriveRootSeparator.
    /// </summary>
    public static string CreateUniqueName(string path)
    {
        FileTimeHelper.ValidatePath(path);
        return PathHelpers.GetDriveName(path) + PathHelpers.DriveRootSeparator;
    }

    public static string[] GetFiles(string path) => EnumerateFiles(path).ToArray();

    public static string[] GetFilesMatching(string path, string searchPattern) => EnumerateFilesMatching(path, searchPattern).ToArray();

    public static string[] GetFilesRecursive(string path, string searchPattern, SearchOption searchOption) =>
        EnumerateFilesRecursive(path, searchPattern, searchOption).ToArray();

    public static string[] GetDirectories(string path) => EnumerateDirectories(path).ToArray();

    public static string[] GetDirectoriesMatching(string path, string searchPattern) => EnumerateDirectoriesMatching(path, searchPattern).ToArray();

    public static string[] GetDirectoriesRecursive(string path, string searchPattern, SearchOption searchOption) =>
        EnumerateDirectoriesRecursive(path, searchPattern, searchOption).ToArray();

    /// <summary>
    /// One entry per registered protocol name, each with the drive root separator appended. The
    /// provider tree is not consulted.
    /// </summary>
    public static string[] GetRootDirectories() =>
        ProviderRegistry.GetProtocolNames().Select((name) => name + PathHelpers.DriveRootSeparator).ToArray();

    public static VirtualDirectory GetDirectoryNode(string path)
    {
        FileTimeHelper.ValidatePath(path);
        try
        {
            var node = ((INodeQuery)Provider).ExtractNode(path);
            // This returns null rather than throwing when the resolved node has no Parent. A missing
            // path becomes DirectoryNotFoundException.
            return node.Parent == null ? null : new VirtualDirectory((Attachment)node.Parent);
        }
        catch (MissingNodeException _)
        {
            throw new DirectoryNotFoundException(path);
        }
    }

    /// <summary>
    /// The checks run in a fixed order. Paths equal ignoring case throw IOException, so "A:/X" to
    /// "a:/x" fails. An existing destination also throws IOException. A missing source or a missing
    /// destination parent throws DirectoryNotFoundException.
    /// </summary>
    public static void MoveNode(string sourcePath, string destinationPath)
    {
        FileTimeHelper.ValidatePath(sourcePath);
        FileTimeHelper.ValidatePath(destinationPath);
        if (sourcePath.Equals(destinationPath, StringComparison.OrdinalIgnoreCase))
            throw new IOException();
        if (((INodeQuery)Provider).CanAdoptPath(destinationPath))
            throw new IOException();
        if (!((INodeQuery)Provider).CanAdoptPath(sourcePath))
            throw new DirectoryNotFoundException();
        var destinationParent = PathHelpers.GetParentPath(destinationPath);
        if (!((INodeQuery)Provider).CanAdoptPath(destinationParent))
            throw new DirectoryNotFoundException();
        try
        {
            var source = ((INodeQuery)Provider).ExtractNode(sourcePath);
            // MoveTo receives the resolved destination parent node and returns the node at its new
            // place. The name comparison is case-insensitive, so a move that differs only in
            // letter case skips the GetChild call.
            var movedNode = source.MoveTo(((INodeQuery)Provider).ExtractNode(destinationParent));
            var destinationName = PathHelpers.GetLastSegment(destinationPath);
            if (!source.Name.Equals(destinationName, StringComparison.OrdinalIgnoreCase))
                movedNode.GetChild(destinationName);
        }
        catch (FileSystemException _)
        {
            // Only FileSystemException is mapped here. The exceptions thrown by the checks above
            // escape unchanged.
            throw new IOException();
        }
    }

    public static void SetAccessControl(string path, DirectorySecurity directorySecurity) => throw new PlatformNotSupportedException();

    public static void GetLinkTarget(string path) => throw new NotSupportedException();

    /// <summary>
    /// Walks from the root of the provider registered for the path's drive name, reusing or
    /// creating a folder per segment. Afterwards it creates and returns a folder entry named after
    /// the last segment under the folder reached.
    /// </summary>
    private static Attachment CreateDirectoryPath(string path)
    {
        var output = ((INodeQuery)ProviderRegistry.GetProvider(PathHelpers.GetDriveName(path))).Root();
        var name = PathHelpers.GetLastSegment(path);
        // Skip(1) drops the first segment, which the root taken from the drive name already stands
        // for.
        foreach (var segment in PathHelpers.SplitSegments(path).Skip(1))
        {
            // A child whose name matches ignoring case is reused. Otherwise a new entry is made,
            // and Create runs only when Exists reports false, so folders already present are not
            // recreated.
            var folder = output.GetFolderChildren().FirstOrDefault((child) => child.Name.Equals(segment, StringComparison.OrdinalIgnoreCase)) ?? ((IChangeTracker)Provider).CreateFolderEntry(segment, output, new PropertyStore());
            output = folder;
            if (output.Exists()) continue;
            output.Create();
        }

        Attachment directory = ((IChangeTracker)Provider).CreateFolderEntry(name, output, new PropertyStore());
        directory.Create();
        return directory;
    }

    /// <summary>
    /// This is an iterator method, so the validation and DirectoryNotFoundException below run only
    /// when enumeration starts, not when it is called. The Get... wrappers trigger them at once
    /// through ToArray.
    /// </summary>
    private static IEnumerable<string> EnumerateMatching(string path, string searchPattern, Func<Attachment, IEnumerable<VfsNode>> selector)
    {
        FileTimeHelper.ValidatePath(path);
        if (!((INodeQuery)Provider).CanAdoptPath(path)) throw new DirectoryNotFoundException(path);
        Attachment output = GetDirectory(path);
        IEnumerable<VfsNode> source = null;
        // The match-all pattern uses the selector's sequence directly. Any other pattern takes the
        // filtering branch, which calls the selector twice and so walks a recursive tree twice.
        if (IsMatchAll(searchPattern)) source = selector(output);
        if (source == null)
        {
            // The names WhereNodeNamesMatch returns become a lookup set. Every node whose name is
            // in it is kept, so two nodes sharing a matching name are both yielded.
            var names = PathHelpers.WhereNodeNamesMatch(selector(output).Select((VfsNode node) => node.Name), searchPattern);
            source = selector(output).Where((node) => names.Contains(node.Name));
        }

        foreach (var item in source)
            yield return item.Path.FullPath;
    }

    /// <summary>
    /// Only the exact string "*" counts as match-all. Patterns such as "*.*" go through name
    /// filtering instead.
    /// </summary>
    private static bool IsMatchAll(string searchPattern) => "*"
    .Equals(searchPattern, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// MissingNodeException becomes DirectoryNotFoundException with the path. A resolved node that
    /// is not an Attachment gives IOException.
    /// </summary>
    private static Attachment GetDirectory(string path)
    {
        try
        {
            return ((INodeQuery)Provider).ExtractNode(path) as Attachment ?? throw new IOException();
        }
        catch (MissingNodeException _)
        {
            throw new DirectoryNotFoundException(path);
        }
    }

    private static void DeleteNode(string path, bool requireEmpty)
    {
        FileTimeHelper.ValidatePath(path);
        // CanAdoptPath is checked first, so an unknown path reports DirectoryNotFoundException
        // rather than whatever ExtractNode would throw.
        if (!((INodeQuery)Provider).CanAdoptPath(path)) throw new DirectoryNotFoundException(path);
        var node = ((INodeQuery)Provider).ExtractNode(path);
        // The node must pass the IsDirectory check before deletion. When requireEmpty is set, any child at
        // all causes an IOException.
        if (!node.IsDirectory || requireEmpty && node.EnumerateChildren().Any()) throw new IOException();
        node.ResolveTarget();
    }
}
/// <summary>
/// Per-node file wrapper built from a handle or a path. Property reads call EnsureNode before using
/// Node, and most operations delegate to FileOperations with PathRef.FullPath.
/// </summary>
internal sealed class NodeFileInfo : FileSystemInfoBase
    {
        internal NodeFileInfo(DirectoryHandle item) : base((VfsNode)item)
        {
        }

        public NodeFileInfo(string path) : base(path)
        {
        }

        /// <summary>
        /// A new VirtualDirectory is built from the parent's path string on every access. The value
        /// is not cached.
        /// </summary>
        public VirtualDirectory Directory => new VirtualDirectory(PathRef.Parent.FullPath);

        public string FullPath => PathRef.GetInfo().FullPath;

        public bool IsReadOnly
        {
            get
            {
                EnsureNode();
                return Node.Attributes.IsReadOnly;
            }
            set
            {
                EnsureNode();
                // Only the ReadOnly bit is set or cleared, and all other attribute bits are kept.
                // Node is reassigned because SetAttributes returns the updated node.
                Node = value ? Node.SetAttributes(new NodeAttributes(Node.Attributes.FileAttributes | FileAttributes.ReadOnly)) : Node.SetAttributes(new NodeAttributes(Node.Attributes.FileAttributes & ~FileAttributes.ReadOnly));
            }
        }

        /// <summary>
        /// Read from the node's Size after EnsureNode, so the value comes from the node this
        /// instance holds.
        /// </summary>
        public long Length
        {
            get
            {
                EnsureNode();
                return Node.Size;
            }
        }

        public StreamWriter CreateText() => FileOperations.CreateText(PathRef.FullPath);

        /// <summary>
        /// The returned object describes the destination. This instance still refers to the source
        /// path.
        /// </summary>
        public NodeFileInfo CopyTo(string destFileName, bool overwrite)
        {
            FileOperations.CopyFile(PathRef.FullPath, destFileName, overwrite);
            return new NodeFileInfo(destFileName);
        }

        /// <summary>
        /// Defaults to overwrite false, so the FileOperations.CopyFile rules for an existing
        /// destination apply.
        /// </summary>
        public NodeFileInfo CopyTo(string destFileName) => CopyTo(destFileName, false);

        public Stream Create() => FileOperations.Create(PathRef.FullPath);

        public StreamWriter AppendText() => FileOperations.AppendText(PathRef.FullPath);

        public void Delete() => FileOperations.DeleteFile(PathRef.FullPath);

        public void ClearFlags() => FileOperations.NoOp(PathRef.FullPath);

        public void SetFlags() => FileOperations.NoOpFolder(PathRef.FullPath);

        public FileSecurity GetAccessControl() => FileOperations.GetAccessControl(PathRef.FullPath);

        public FileSecurity GetAccessControlFor(AccessControlSections includeSections) => FileOperations.GetAccessControlWithSections(PathRef.FullPath, includeSections);

        public void SetOwner(string destFileName) => FileOperations.Move(PathRef.FullPath, destFileName);

        public Stream Open(FileMode mode) => FileOperations.OpenWithMode(PathRef.FullPath, mode);

        public Stream OpenWithAccess(FileMode mode, FileAccess access) => FileOperations.OpenStream(PathRef.FullPath, mode, access);

        public Stream OpenWithShare(FileMode mode, FileAccess access, FileShare share) =>
            FileOperations.OpenShared(PathRef.FullPath, mode, access, share);

        public Stream OpenRead() => FileOperations.OpenRead(PathRef.FullPath);

        public StreamReader OpenText() => FileOperations.OpenText(PathRef.FullPath);

        public Stream OpenWrite() => FileOperations.OpenWrite(PathRef.FullPath);

        /// <summary>
        /// After FileOperations.Replace, a fresh wrapper for the destination path is returned. The
        /// backup name is only passed through.
        /// </summary>
        public NodeFileInfo Replace(string destinationFileName, string destinationBackupFileName)
        {
            FileOperations.Replace(PathRef.FullPath, destinationFileName, destinationBackupFileName);
            return new NodeFileInfo(destinationFileName);
        }

        /// <summary>
        /// Same as the two-argument overload, but it also passes ignoreMetadataErrors on to
        /// ReplaceWithBackup.
        /// </summary>
        public NodeFileInfo Replace(string destinationFileName, string destinationBackupFileName, bool ignoreMetadataErrors)
        {
            FileOperations.ReplaceWithBackup(PathRef.FullPath, destinationFileName, destinationBackupFileName, ignoreMetadataErrors);
            return new NodeFileInfo(destinationFileName);
        }

        public void SetAccessControl(FileSecurity fileSecurity) => FileOperations.SetAccessControl(PathRef.FullPath, fileSecurity);
    }
