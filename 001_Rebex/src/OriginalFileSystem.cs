/*
 * Exposes an IVfsProvider node tree through the FileSystemBase operations: listing, opening files,
 * creating and deleting entries, reading and setting item info, copying files and moving
 * directories. Each public operation finds nodes by path through INodeQuery, resolves link nodes
 * through DirectoryNode.GetResolvedTarget and calls the provider. Provider exceptions are turned
 * into FileSystemException2 values that carry an error code. OpenFile picks an OpenTarget by mode,
 * OpenContent turns it into a FileContent, and the nested FileHandle reads and writes that content
 * until Close stores it back. The AllowWrites flag is false after construction and decides whether
 * changed content is pushed to the provider with SetContent, and whether write handles work on an
 * in-memory copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rebex.IO;
using Rebex.IO.FileSystem;
using Rebex.IO.FileSystem.Internal;

internal class OriginalFileSystem : FileSystemBase
{
    /// <summary>
    /// Message for IOError results from ThrowIOError, and also the text of the FileSystemException
    /// that OpenContent throws for an access value other than Read, Write or ReadWrite.
    /// </summary>
    private const string IOErrorMessage = "I/O error";
    private const string SamePathMessage = "Source path and target path should be different.";
    /// <summary>
    /// Format string whose {0} receives a FullPath in CopyFile: the target when its parent is not
    /// an Attachment, or the source when it is missing or not a file.
    /// </summary>
    private const string InvalidPathMessage = "Part of the path {0} is invalid.";
    /// <summary>
    /// Replaces the provider's default user-cancel text in GetCanceledMessage; any other cancel
    /// message passes through unchanged.
    /// </summary>
    public const string OperationNotAllowedMessage = "Operation not allowed.";
    private IVfsProvider provider;
    /// <summary>
    /// When false, SaveStream and FileHandle.SaveContent skip SetContent, and OpenContent gives
    /// write handles the provider's own content instead of an in-memory copy.
    /// </summary>
    private bool allowWrites;
    /// <summary>
    /// Set only when the provider implements IIdentified, from its owner; otherwise it stays null.
    /// </summary>
    private IFilterStage filterStage;

    /// <summary>
    /// A null provider is rejected with ArgumentNullException before any state is set.
    /// </summary>
    public OriginalFileSystem(IVfsProvider vfsProvider)
    {
        if (vfsProvider == null)
        {
            throw new ArgumentNullException("vfsProvider");
        }
        Provider = vfsProvider;
        if (vfsProvider is IIdentified identified)
        {
            FilterStage = identified.GetOwner();
        }
        AllowWrites = false;
    }

    public IVfsProvider Provider
    {
        get => provider;
        private set => provider = value;
    }

    public bool AllowWrites
    {
        get => allowWrites;
        set => allowWrites = value;
    }

    private IFilterStage FilterStage
    {
        get => filterStage;
        set => filterStage = value;
    }

    /// <summary>
    /// Only the exact pattern "*" skips name filtering. A null or empty pattern is treated as "*",
    /// and any other pattern goes through PathHelpers.WhereNameMatches on each child's Name.
    /// </summary>
    public override EntryEnumerator EnumerateItems(string path, string pattern)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException("path");
        }
        var text = pattern;
        if (string.IsNullOrEmpty(text))
        {
            text = "*";
        }
        DirectoryEnumerator enumerator = null;
        try
        {
            VfsNode node;
            // The lookup runs inside an FspOperationContext scope, which the using block closes as
            // soon as ExtractNode returns.
            using (FspOperationContext.Begin())
            {
                node = ((INodeQuery)Provider).ExtractNode(path);
            }
            if (node == null)
            {
                ThrowNotFound();
            }
            // A link node is cast to DirectoryNode to reach its target; whatever results, if it is
            // not an Attachment the call ends in PathNotFound.
            var directory = (node.IsLink ? ((DirectoryNode)node).GetResolvedTarget() : node) as Attachment;
            if (directory == null)
            {
                ThrowNotFound();
            }
            var enumerable = Provider.GetChildren<VfsNode>(directory, NodeKind.All);
            // Children become ItemInfo values only as NextItem advances, because
            // DirectoryEnumerator maps them with a deferred LINQ Select.
            var source = IsMatchAll(text) ? enumerable : PathHelpers.WhereNameMatches(enumerable, child => child.Name, text);
            enumerator = new DirectoryEnumerator(this, directory, source);
        }
        catch (FileSystemException2)
        {
            // Errors that already carry a FileSystemException2 code pass through unchanged instead
            // of reaching the generic catch below, which would recode them as IOError.
            throw;
        }
        catch (MissingNodeException)
        {
            ThrowNotFound();
        }
        catch (FileSystemOperationCanceledException ex)
        {
            ThrowCanceled(ex);
        }
        catch (FileSystemException ex2)
        {
            throw ToFileSystemError(ex2);
        }
        catch (Exception ex3)
        {
            // Any other failure becomes IOError, with the original exception attached as the inner
            // exception.
            ThrowIOError(ex3);
        }
        // Every Throw helper always throws, so this return is reached only when the try block
        // completes.
        return enumerator;
    }

    /// <summary>
    /// The mode picks the node and any content that is already open (ResolveOpenTarget).
    /// OpenContent turns that into the FileContent the handle owns, and the handle keeps the
    /// caller's path as OriginalPath.
    /// </summary>
    public override global::FileHandle OpenFile(string path, FileOpenMode mode, FileAccessOptions access)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException("path");
        }
        // Argument checks run before the try block, so their exceptions are not recoded.
        validateArguments(mode, access);
        FileHandle handle = null;
        try
        {
            var target = ResolveOpenTarget(path, mode, access);
            // OpenContent runs before the FileHandle constructor, so the content exists when the
            // handle takes it over; the handle disposes it on Close.
            return new FileHandle(this, target.FileNode, path, OpenContent(target, access), access);
        }
        catch (FileSystemException2)
        {
            throw;
        }
        catch (MissingNodeException)
        {
            ThrowNotFound();
        }
        catch (FileSystemIsReadOnlyException ex)
        {
            ThrowReadOnly(ex);
        }
        catch (FileSystemOperationCanceledException ex2)
        {
            ThrowCanceled(ex2);
        }
        catch (FileSystemException ex3)
        {
            throw ToFileSystemError(ex3);
        }
        catch (Exception ex4)
        {
            ThrowIOError(ex4);
        }
        return handle;
    }

    /// <summary>
    /// Parent lookup and entry construction run before the try block, so only exceptions from
    /// Provider.Create are recoded. The new folder entry takes the last path segment as its name
    /// and starts with an empty PropertyStore.
    /// </summary>
    public override void CreateDirectory(string path)
    {
        NodePath nodePath = path;
        var parent = VfsProviderExtensions.ResolveDirectory(Provider, nodePath);
        Attachment directory = ((IChangeTracker)Provider).CreateFolderEntry(nodePath.Name, parent, new PropertyStore());
        try
        {
            Provider.Create(parent, directory);
        }
        catch (ArgumentException ex)
        {
            // A duplicate is recognized by this message prefix, compared case-insensitively; any
            // other ArgumentException is rethrown unchanged.
            if (ex.Message.StartsWith("Node already exists.", StringComparison.OrdinalIgnoreCase))
            {
                ThrowAlreadyExists();
            }
            throw;
        }
        catch (FileSystemIsReadOnlyException ex2)
        {
            ThrowReadOnly(ex2);
        }
        catch (FileSystemOperationCanceledException ex3)
        {
            ThrowCanceled(ex3);
        }
        catch (FileSystemException ex4)
        {
            throw ToFileSystemError(ex4);
        }
    }

    /// <summary>
    /// File and directory deletion differ only in the NodeKind the resolved node must have; a
    /// mismatch, such as DeleteFile on a directory, reports PathNotFound.
    /// </summary>
    public override void DeleteFile(string path)
    {
        DeleteNode(path, NodeKind.File);
    }

    public override void DeleteDirectory(string path)
    {
        DeleteNode(path, NodeKind.Directory);
    }

    /// <summary>
    /// Unlike EnumerateItems, a path the provider resolves to null yields null rather than
    /// PathNotFound; a MissingNodeException still maps to PathNotFound.
    /// </summary>
    public override ItemInfo GetItemInfo(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException("path");
        }
        VfsNode node = null;
        try
        {
            using (FspOperationContext.Begin())
            {
                node = ((INodeQuery)Provider).ExtractNode(path);
            }
            if (node == null)
            {
                return null;
            }
        }
        catch (FileSystemException2)
        {
            throw;
        }
        catch (MissingNodeException)
        {
            ThrowNotFound();
        }
        catch (FileSystemOperationCanceledException ex)
        {
            ThrowCanceled(ex);
        }
        catch (FileSystemException ex2)
        {
            throw ToFileSystemError(ex2);
        }
        catch (Exception ex3)
        {
            ThrowIOError(ex3);
        }
        // ToItemInfo runs outside the try block, so an exception while building the ItemInfo is
        // not recoded.
        return ToItemInfo(node);
    }

    /// <summary>
    /// Timestamps are applied before the length. This lookup runs without an FspOperationContext
    /// scope, and a length change is stored only when AllowWrites is set.
    /// </summary>
    public override void SetItemInfo(string path, ItemInfo info)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException("path");
        }
        try
        {
            var node = ((INodeQuery)Provider).ExtractNode(path);
            ApplyTimes(node, info);
            ApplyLength(node, info);
        }
        catch (MissingNodeException)
        {
            ThrowNotFound();
        }
        catch (FileSystemIsReadOnlyException ex)
        {
            ThrowReadOnly(ex);
        }
        catch (FileSystemOperationCanceledException ex2)
        {
            ThrowCanceled(ex2);
        }
        catch (FileSystemException ex3)
        {
            throw ToFileSystemError(ex3);
        }
        catch (Exception ex4)
        {
            ThrowIOError(ex4);
        }
    }

    /// <summary>
    /// Only files are copied. The target must not exist, its parent must resolve to an Attachment,
    /// and the source must resolve to a file node.
    /// </summary>
    public override void CopyFile(string sourcePath, string targetPath)
    {
        if (string.IsNullOrEmpty(sourcePath))
        {
            throw new ArgumentException("sourcePath");
        }
        if (string.IsNullOrEmpty(targetPath))
        {
            throw new ArgumentException("targetPath");
        }
        var source = (NodePath)sourcePath;
        var target = (NodePath)targetPath;
        // Paths are compared as NodePath values before any lookup, so copying a file onto itself
        // fails before anything is looked up.
        try
        {
        if (source == target)
        {
            throw new FileSystemException(SamePathMessage);
        }
        var value = target.Name;
        var parentPath = target.Parent;
        // These checks run inside the try block, so their exceptions are mapped to server error
        // codes like those of the copy.
        if (((INodeQuery)Provider).CanAdoptPath(target))
        {
            // CanAdoptPath serves as an existence test here, in MoveDirectory and in the open
            // paths; true for the target means the name is already taken.
            ThrowAlreadyExists();
        }
        // ExtractNode on the parent path must give an Attachment; null or any other node type
        // yields the InvalidPathMessage error naming the target.
        if (!(((INodeQuery)Provider).ExtractNode(parentPath) is Attachment directory))
        {
            throw new FileSystemException(StringFormatter.Format(InvalidPathMessage, target.FullPath));
        }
        var node = ((INodeQuery)Provider).ExtractNode(sourcePath);
        // A missing source, or one that is not a file such as a directory, yields the error naming
        // the source path.
        if (node == null || !node.IsFile)
        {
            throw new FileSystemException(StringFormatter.Format(InvalidPathMessage, source.FullPath));
        }
            // The copy works from the target name, the parent node and the source node, not from
            // the paths.
            CopyFileContent(value, directory, node);
        }
        catch (MissingNodeException)
        {
            ThrowNotFound();
        }
        catch (FileSystemIsReadOnlyException ex)
        {
            ThrowReadOnly(ex);
        }
        catch (FileSystemOperationCanceledException ex2)
        {
            ThrowCanceled(ex2);
        }
        catch (FileSystemException ex3)
        {
            throw ToFileSystemError(ex3);
        }
    }

    /// <summary>
    /// The existence checks run before the try block, so a missing source or an existing target
    /// throws its mapped error directly. Example: "/a/x" to "/a/y" shares the parent "/a" and is a
    /// rename through Provider.Child, while "/a/x" to "/b/y" is a Move into "/b" followed by a
    /// rename to "y".
    /// </summary>
    public override void MoveDirectory(string sourcePath, string targetPath)
    {
        var text = sourcePath;
        if (string.IsNullOrEmpty(text))
        {
            throw new ArgumentException("sourcePath");
        }
        var text2 = targetPath;
        if (string.IsNullOrEmpty(text2))
        {
            throw new ArgumentException("targetPath");
        }
        if (!((INodeQuery)Provider).CanAdoptPath(sourcePath))
        {
            ThrowNotFound();
        }
        if (((INodeQuery)Provider).CanAdoptPath(text2))
        {
            ThrowAlreadyExists();
        }
        var value = PathHelpers.GetLastSegment(text2);
        var targetParent = PathHelpers.GetParentPath(text2);
        var sourceParent = PathHelpers.GetParentPath(text);
        try
        {
            if (SamePath(targetParent, sourceParent))
            {
                Provider.Child(text, value);
            }
            else
            {
                // The mount source of the node is moved, not the node that ExtractNode returns.
                var node = VfsNodeExtensions.GetMountSource(((INodeQuery)Provider).ExtractNode(text));
                var moved = Provider.Move(node, targetParent);
                // The rename is skipped when the moved name already equals the target name
                // ignoring case, so a target that differs only in case keeps the moved node's
                // name.
                if (!moved.Name.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    Provider.Child(moved, value);
                }
            }
        }
        catch (FileSystemIsReadOnlyException ex)
        {
            ThrowReadOnly(ex);
        }
        catch (FileSystemOperationCanceledException ex2)
        {
            ThrowCanceled(ex2);
        }
        catch (FileSystemException ex3)
        {
            throw ToFileSystemError(ex3);
        }
    }

    public override IItemEnumerator2 GetPathSettings()
    {
        return new IItemEnumerator2('/', '/', ':', false, false, new char[0]);
    }

    /// <summary>
    /// Creates the file under the directory, then opens the source for reading and passes its
    /// stream to SetContent. This store does not consult AllowWrites, and the source stream is
    /// disposed even if SetContent throws.
    /// </summary>
    private void CopyFileContent(string name, Attachment directory, VfsNode source)
    {
        DirectoryHandle fileNode = new FileNode2(name, directory, null, null, null, null);
        // The node returned by Create replaces the local one, so SetContent targets the node the
        // provider holds.
        fileNode = Provider.Create(directory, fileNode) as DirectoryHandle;
        var stream = Provider.Lookup(source, AccessOptions.Read).GetStream();
        try
        {
            Provider.SetContent(fileNode, FileContent.FromStream(stream));
        }
        finally
        {
            stream?.Dispose();
        }
    }

    /// <summary>
    /// Only the message is kept; the code is always ProviderError and the original exception is not
    /// attached.
    /// </summary>
    private static FileSystemException2 ToFileSystemError(FileSystemException error)
    {
        return new FileSystemException2(FileSystemErrorCode.ProviderError, error.Message);
    }

    /// <summary>
    /// Always throws OperationCanceled, with the message chosen by GetCanceledMessage.
    /// </summary>
    private void ThrowCanceled(FileSystemOperationCanceledException error)
    {
        var message = GetCanceledMessage(error);
        throw new FileSystemException2(FileSystemErrorCode.OperationCanceled, message);
    }

    private static string GetCanceledMessage(FileSystemOperationCanceledException error)
    {
        if (!error.Message.Equals("VfsProvider operation canceled by the user.", StringComparison.OrdinalIgnoreCase))
        {
            return error.Message;
        }
        return OperationNotAllowedMessage;
    }

    /// <summary>
    /// The provider exception is not used; the result carries only the ReadOnly code.
    /// </summary>
    private static void ThrowReadOnly(Exception error)
    {
        throw new FileSystemException2(FileSystemErrorCode.ReadOnly);
    }

    /// <summary>
    /// Only the exact "*" counts; a pattern such as "*.*" still goes through name matching.
    /// </summary>
    private bool IsMatchAll(string pattern)
    {
        return "*".Equals(pattern, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Content comes either from target.Content, which only OpenAndTruncate sets, or from a fresh
    /// Lookup with the access kind. Example: with AllowWrites on, ReadWrite on a 5-byte file yields
    /// a MemoryStream holding those 5 bytes at position 0. The provider content is disposed in the
    /// finally block once the return value is built.
    /// </summary>
    private FileContent OpenContent(OpenTarget target, FileAccessOptions access)
    {
        Stream value = null;
        // When AllowWrites is set and the handle writes, this holds the provider content that gets
        // swapped for a wrapped stream, and the finally block disposes it once the wrapper is built.
        FileContent replaced = null;
        try
        {
            var content = target.Content;
            if (content != null)
            {
                value = target.Content.GetStream();
            }
            else
            {
                // When a lookup is needed, only these three exact values are accepted. Any other
                // value throws with IOErrorMessage, which OpenFile recodes to ProviderError.
                if (access != FileAccessOptions.Read && access != FileAccessOptions.Write && access != FileAccessOptions.ReadWrite)
                {
                    throw new FileSystemException(IOErrorMessage);
                }
                var options = FileSystemExtensions.KindOf(access);
                content = Provider.Lookup(target.FileNode, options);
                value = content.GetStream();
            }
            // With AllowWrites set, a handle that writes works on an in-memory copy instead of the
            // provider stream. ReadWrite copies the current bytes and rewinds to position 0, and
            // Write starts from an empty stream. The data reaches the provider only through
            // SaveContent. Read keeps the provider content.
            if (AllowWrites && access != FileAccessOptions.Read)
            {
                if (access == FileAccessOptions.ReadWrite)
                {
                    var memoryStream = new MemoryStream();
                    value.CopyTo(memoryStream);
                    memoryStream.Position = 0L;
                    value = memoryStream;
                }
                if (access == FileAccessOptions.Write)
                {
                    value = new MemoryStream();
                }
                replaced = content;
                content = FileContent.FromStream(value);
            }
            // With AllowWrites off, this is the provider's own content, so handle writes go to its
            // stream directly.
            return content;
        }
        finally
        {
            replaced?.Dispose();
        }
    }

    /// <summary>
    /// For a link, the type and attributes come from the resolved target, while the name, size and
    /// timestamps come from the link node itself.
    /// </summary>
    private static ItemInfo ToItemInfo(VfsNode node)
    {
        var target = node;
        if (node.IsLink)
        {
            target = ((DirectoryNode)node).GetResolvedTarget();
        }
        var times = node.Timestamps;
        return new ItemInfo(target.IsDirectory ? ItemType.Directory : ItemType.File, FileSystemExtensions.ToAttributeFlags(target.Attributes.FileAttributes), node.Name, node.Size, times.CreateTime, times.LastWriteTime, times.LastAccessTime);
    }

    /// <summary>
    /// Only Open can yield null here, through OpenExisting on a missing node, because OpenOrCreate
    /// falls back to creation and the other branches always build a target. Null is reported as
    /// PathNotFound, and an unknown mode throws IOError.
    /// </summary>
    private OpenTarget ResolveOpenTarget(string path, FileOpenMode mode, FileAccessOptions access)
    {
        OpenTarget obj = null;
        switch (mode)
        {
            case FileOpenMode.CreateNew:
                obj = CreateNewFile(path, mode, access);
                break;
            case FileOpenMode.Create:
                obj = CreateOrTruncate(path, mode, access);
                break;
            case FileOpenMode.Truncate:
                obj = OpenTruncated(path, access);
                break;
            case FileOpenMode.Open:
                obj = OpenExisting(path, mode, access);
                break;
            case FileOpenMode.OpenOrCreate:
                obj = OpenOrCreate(path, mode, access);
                break;
            default:
                ThrowIOError(null);
                break;
        }
        if (obj == null)
        {
            ThrowNotFound();
        }
        return obj;
    }

    private OpenTarget OpenOrCreate(string path, FileOpenMode mode, FileAccessOptions access)
    {
        return OpenExisting(path, mode, access) ?? CreateNewFile(path, mode, access);
    }

    /// <summary>
    /// Leaves Content null so that OpenContent does the lookup with the caller's access. A resolved
    /// node that is not a DirectoryHandle gives a null FileNode.
    /// </summary>
    private OpenTarget OpenExisting(string path, FileOpenMode mode, FileAccessOptions access)
    {
        VfsNode node;
        using (FspOperationContext.Begin())
        {
            node = ((INodeQuery)Provider).ExtractNode(path);
        }
        if (node == null)
        {
            return null;
        }
        if (node.IsLink)
        {
            node = ((DirectoryNode)node).GetResolvedTarget();
        }
        var fileNode = node as DirectoryHandle;
        return new OpenTarget
        {
            FileNode = fileNode,
            Content = null
        };
    }

    private OpenTarget OpenTruncated(string path, FileAccessOptions access)
    {
        return OpenAndTruncate(path, access);
    }

    /// <summary>
    /// Create mode: a path that does not exist gets a new file, and an existing one is truncated
    /// the same way as in Truncate mode.
    /// </summary>
    private OpenTarget CreateOrTruncate(string path, FileOpenMode mode, FileAccessOptions access)
    {
        if (!((INodeQuery)Provider).CanAdoptPath(path))
        {
            return CreateFile(path);
        }
        return OpenAndTruncate(path, access);
    }

    /// <summary>
    /// Truncates the existing file to zero length and returns the looked-up content, so OpenContent
    /// reuses it instead of looking up again. Existence is not checked first; the ExtractNode
    /// result is used directly.
    /// </summary>
    private OpenTarget OpenAndTruncate(string path, FileAccessOptions access)
    {
        var node = ((INodeQuery)Provider).ExtractNode(path);
        if (node.IsLink)
        {
            node = ((DirectoryNode)node).GetResolvedTarget();
        }
        var fileNode = node as DirectoryHandle;
        // For Read access the provider receives empty content through SetContent before the
        // lookup, whatever AllowWrites is. For other access the stream below is emptied, and
        // SaveStream stores it only when AllowWrites is set.
        if (access == FileAccessOptions.Read)
        {
            Provider.SetContent(fileNode, FileContent.Empty());
        }
        var content = Provider.Lookup(node, FileSystemExtensions.KindOf(access));
        var stream = content.GetStream();
        SetStreamLength(stream, 0L);
        SaveStream(node, stream);
        return new OpenTarget
        {
            Content = content,
            FileNode = fileNode
        };
    }

    /// <summary>
    /// An existing path throws IOError here, not AlreadyExists.
    /// </summary>
    private OpenTarget CreateNewFile(string path, FileOpenMode mode, FileAccessOptions access)
    {
        if (((INodeQuery)Provider).CanAdoptPath(path))
        {
            ThrowIOError(null);
        }
        return CreateFile(path);
    }

    /// <summary>
    /// After link resolution, the file node is built by the IChangeTracker of the parent's own
    /// provider, then created through this Provider under the parent path; the node that Create
    /// returns becomes FileNode.
    /// </summary>
    private OpenTarget CreateFile(string path)
    {
        var text = PathHelpers.GetLastSegment(path);
        var parentPath = PathHelpers.GetParentPath(path);
        var parent = ((INodeQuery)Provider).ExtractNode(parentPath);
        var directory = (!parent.IsLink) ? parent : ((DirectoryNode)parent).GetResolvedTarget();
        var fileNode = ((IChangeTracker)directory.Provider).CreateFileNode(text, directory as Attachment, new PropertyStore());
        fileNode = (DirectoryHandle)Provider.Create((NodePath)parentPath, fileNode);
        return new OpenTarget
        {
            FileNode = fileNode,
            Content = null
        };
    }

    /// <summary>
    /// Ordinal case-insensitive comparison, so "/A" and "/a" count as the same parent.
    /// </summary>
    private static bool SamePath(string first, string second)
    {
        return first.Equals(second, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: a Length field of 10 on a 25-byte file shrinks the ReadWrite stream to 10 bytes.
    /// The change is stored with SetContent only when AllowWrites is set, and the content is
    /// disposed either way.
    /// </summary>
    private void ApplyLength(VfsNode node, ItemInfo info)
    {
        if (!HasLength(info))
        {
            return;
        }
        FileContent content = Provider.Lookup(node, AccessOptions.ReadWrite);
        try
        {
            var stream = content.GetStream();
            SetStreamLength(stream, info.Length);
            SaveStream(node, stream);
        }
        finally
        {
            content?.Dispose();
        }
    }

    /// <summary>
    /// SetLength is called only when the length differs; the same stream is returned.
    /// </summary>
    private Stream SetStreamLength(Stream stream, long length)
    {
        if (stream.Length != length)
        {
            stream.SetLength(length);
        }
        return stream;
    }

    /// <summary>
    /// Stores the stream as the node's new content only when AllowWrites is set; otherwise nothing
    /// happens.
    /// </summary>
    private void SaveStream(VfsNode node, Stream stream)
    {
        if (AllowWrites)
        {
            Provider.SetContent(node, FileContent.FromStream(stream));
        }
    }

    /// <summary>
    /// Each timestamp is taken from info when its flag is set in Fields, and from the node's
    /// current timestamps otherwise; all three are then attached together. Example: with only the
    /// LastWriteTime flag set, the write time comes from info while the creation and access times
    /// stay as they were.
    /// </summary>
    private void ApplyTimes(VfsNode node, ItemInfo info)
    {
        if (!HasTimes(info))
        {
            return;
        }
        // Bit 0x40 of Fields selects info.LastAccessTime; the other two times are tested with
        // named ItemFields flags.
        int num = (int)info.Fields & 0x40;
        var dateTime = (num != 0x40) ? node.Timestamps.LastAccessTime : info.LastAccessTime;
        var dateTime2 = (info.Fields & ItemFields.LastWriteTime) != ItemFields.LastWriteTime ? node.Timestamps.LastWriteTime : info.LastWriteTime;
        var dateTime3 = (info.Fields & ItemFields.CreationTime) != ItemFields.CreationTime ? node.Timestamps.CreateTime : info.CreationTime;
        var times = new FileTimes(dateTime3, dateTime, dateTime2);
        Provider.Attach(node, times);
    }

    /// <summary>
    /// True when any bit of mask 0x70 is set in Fields; otherwise ApplyTimes returns without
    /// attaching anything.
    /// </summary>
    private static bool HasTimes(ItemInfo info)
    {
        return ((int)info.Fields & 0x70) > 0;
    }

    private bool HasLength(ItemInfo info)
    {
        return (info.Fields & ItemFields.Length) != 0;
    }

    /// <summary>
    /// The inner exception may be null, as in the calls from ResolveOpenTarget and CreateNewFile.
    /// </summary>
    private static void ThrowIOError(Exception error)
    {
        throw new FileSystemException2(FileSystemErrorCode.IOError, 0, IOErrorMessage, error);
    }

    /// <summary>
    /// The kind check uses the link target, while the emptiness check and DetachNode use the node
    /// found at the path. A directory with any child throws DirectoryNotEmpty, which the first
    /// catch passes through unchanged.
    /// </summary>
    private void DeleteNode(string path, NodeKind kind)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException(path);
        }
        try
        {
            var node = ((INodeQuery)Provider).ExtractNode(path);
            EnsureNodeKind(node, kind);
            EnsureDirectoryEmpty(node);
            Provider.DetachNode(node);
        }
        catch (FileSystemException2)
        {
            throw;
        }
        catch (MissingNodeException)
        {
            ThrowNotFound();
        }
        catch (FileSystemIsReadOnlyException ex)
        {
            ThrowReadOnly(ex);
        }
        catch (FileSystemOperationCanceledException ex2)
        {
            ThrowCanceled(ex2);
        }
        catch (FileSystemException ex3)
        {
            throw ToFileSystemError(ex3);
        }
        catch (Exception ex4)
        {
            ThrowIOError(ex4);
        }
    }

    private void EnsureDirectoryEmpty(VfsNode node)
    {
        if (node.IsDirectory)
        {
            if (node.EnumerateChildren().Any())
            {
                throw new FileSystemException2(FileSystemErrorCode.DirectoryNotEmpty);
            }
        }
    }

    private void EnsureNodeKind(VfsNode node, NodeKind kind)
    {
        var target = node;
        if (node.IsLink)
        {
            target = ((DirectoryNode)node).GetResolvedTarget();
        }
        if (target.Kind != kind)
        {
            ThrowNotFound();
        }
    }

    private static void ThrowNotFound()
    {
        throw FileSystemBase.CreateException(FileSystemErrorCode.PathNotFound);
    }

    private void ThrowAlreadyExists()
    {
        throw new FileSystemException2(FileSystemErrorCode.AlreadyExists);
    }

    /// <summary>
    /// Shared base of the enumerator and the file handle. It keeps the owning file system and the
    /// node, makes Close run DisposeCore once, and routes SetItemInfo through ApplyItemInfo.
    /// </summary>
    private abstract class HandleBase : IItemEnumerator
    {
        private bool disposed;
        private OriginalFileSystem owner;
        private VfsNode node;

        protected HandleBase(OriginalFileSystem owner, VfsNode node)
        {
            Owner = owner;
            Node = node;
            disposed = false;
        }

        protected OriginalFileSystem Owner
        {
            get => owner;
            private set => owner = value;
        }

        protected VfsNode Node
        {
            get => node;
            private set => node = value;
        }

        void IItemEnumerator.Close(bool disposing)
        {
            // disposed is set only after DisposeCore returns, so if DisposeCore throws, the handle
            // stays open and a later Close runs it again.
            if (!disposed)
            {
                DisposeCore(disposing);
                disposed = true;
            }
        }

        void IItemEnumerator.SetItemInfo(ItemInfo info)
        {
            ThrowIfDisposed();
            ApplyItemInfo(info);
        }

        protected void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        protected abstract void DisposeCore(bool disposing);

        /// <summary>
        /// Applies only timestamps, and any exception, mapped or not, becomes IOError; FileHandle
        /// extends this with the length.
        /// </summary>
        protected virtual void ApplyItemInfo(ItemInfo info)
        {
            try
            {
                Owner.ApplyTimes(Node, info);
            }
            catch (Exception arg)
            {
                ThrowIOError(arg);
            }
        }
    }

    /// <summary>
    /// Example: a directory with children "a" and "b" yields ".", "..", "a", "b", then null. Both
    /// dot entries carry the listed directory's own timestamps, size 0 and null attributes.
    /// </summary>
    private class DirectoryEnumerator : HandleBase, EntryEnumerator, IItemEnumerator
    {
        private readonly IEnumerator<ItemInfo> entries;

        public DirectoryEnumerator(OriginalFileSystem owner, Attachment directory, IEnumerable<VfsNode> children)
            : base(owner, directory)
        {
            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }
            if (children == null)
            {
                throw new ArgumentNullException("children");
            }
            var times = directory.Timestamps;
            var value = new ItemInfo(ItemType.Directory, null, ".", 0L, times.CreateTime, times.LastWriteTime, times.LastAccessTime);
            var value2 = new ItemInfo(ItemType.Directory, null, "..", 0L, times.CreateTime, times.LastWriteTime, times.LastAccessTime);
            IEnumerable<ItemInfo> enumerable = children.Select(ToItemInfo).Prepend(value2).Prepend(value);
            entries = enumerable.GetEnumerator();
        }

        /// <summary>
        /// Returns null once the sequence ends; name filtering and ToItemInfo run lazily on each
        /// call.
        /// </summary>
        ItemInfo EntryEnumerator.NextItem()
        {
            ThrowIfDisposed();
            if (!entries.MoveNext())
            {
                return null;
            }
            return entries.Current;
        }

        protected override void DisposeCore(bool disposing)
        {
            entries.Dispose();
        }
    }

    /// <summary>
    /// Wraps one FileContent. Read and Write check the access given at open, Write marks the handle
    /// modified, and Close completes the content, stores it back if it was modified and disposes
    /// it.
    /// </summary>
    private class FileHandle : HandleBase, global::FileHandle, IItemEnumerator
    {
        private readonly FileAccessOptions access;
        private bool modified;
        private string originalPath;
        private FileContent content;

        public FileHandle(OriginalFileSystem owner, DirectoryHandle fileNode, string originalFilePath, FileContent content, FileAccessOptions access)
            : base(owner, fileNode)
        {
            if (fileNode == null)
            {
                throw new ArgumentNullException("fileNode");
            }
            if (originalFilePath == null)
            {
                throw new ArgumentNullException("originalFilePath");
            }
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }
            OriginalPath = originalFilePath;
            Content = content;
            this.access = access;
            modified = false;
        }

        public string OriginalPath
        {
            get => originalPath;
            private set => originalPath = value;
        }

        public FileContent Content
        {
            get => content;
            private set => content = value;
        }

        long global::FileHandle.Seek(SeekMode mode, long offset)
        {
            try
            {
                // Errors become SeekFailed, except FileSystemException, which becomes
                // ProviderError.
                var origin = FileSystemExtensions.SeekOriginOf(mode);
                return Content.GetStream().Seek(offset, origin);
            }
            catch (FileSystemException error)
            {
                throw ToFileSystemError(error);
            }
            catch (Exception arg)
            {
                throw FileSystemBase.CreateException(FileSystemErrorCode.SeekFailed, arg);
            }
        }

        int global::FileHandle.Read(byte[] buffer, int offset, int count)
        {
            ArgumentValidator.CheckBuffer(buffer, offset, count);
            StreamBase.EnsureReadable(access);
            try
            {
                return Content.GetStream().Read(buffer, offset, count);
            }
            catch (FileSystemException error2)
            {
                throw ToFileSystemError(error2);
            }
            catch (Exception arg2)
            {
                throw FileSystemBase.CreateException(FileSystemErrorCode.ReadFailed, arg2);
            }
        }

        void global::FileHandle.Write(byte[] buffer, int offset, int count)
        {
            ArgumentValidator.CheckBuffer(buffer, offset, count);
            StreamBase.EnsureWritable(access);
            try
            {
                // The flag is set before writing, so even a failed write leads to a save on Close.
                MarkModified();
                Content.GetStream().Write(buffer, offset, count);
            }
            catch (FileSystemIsReadOnlyException ex)
            {
                ThrowReadOnly(ex);
            }
            catch (FileSystemException error2)
            {
                throw ToFileSystemError(error2);
            }
            catch (Exception arg2)
            {
                throw FileSystemBase.CreateException(FileSystemErrorCode.WriteFailed, arg2);
            }
        }

        /// <summary>
        /// Flushing is not offered; data is stored on Close, or on a length change through
        /// SetItemInfo.
        /// </summary>
        void global::FileHandle.Flush()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Times go through the base first. A length field then resizes this handle's stream and
        /// saves it at once, which also clears the modified flag.
        /// </summary>
        protected override void ApplyItemInfo(ItemInfo info)
        {
            base.ApplyItemInfo(info);
            try
            {
                if (Owner.HasLength(info))
                {
                    Content.GetStream().SetLength(info.Length);
                    SaveContent();
                }
            }
            catch (FileSystemException error)
            {
                throw ToFileSystemError(error);
            }
            catch (Exception arg)
            {
                ThrowIOError(arg);
            }
        }

        protected override void DisposeCore(bool disposing)
        {
            try
            {
                var current = Content;
                var flush = !disposing;
                current.Complete(flush);
                // Content is stored back only if Write ran since the last save. SaveContent
                // clears the flag, so the same data is not stored twice.
                if (modified)
                {
                    SaveContent();
                }
                // If Complete or SaveContent throws, Content is not disposed here, and the mapped
                // error leaves the handle open for another Close.
                Content.Dispose();
            }
            catch (FileSystemException error)
            {
                throw ToFileSystemError(error);
            }
            catch (Exception arg)
            {
                ThrowIOError(arg);
            }
        }

        /// <summary>
        /// Rewinds the stream to 0 so the provider reads the whole content. With AllowWrites off
        /// nothing is stored, but the flag is still cleared, because writes then went to the
        /// provider's own stream from OpenContent.
        /// </summary>
        private void SaveContent()
        {
            var owner = Owner;
            if (owner.AllowWrites)
            {
                Content.GetStream().Position = 0L;
                owner.Provider.SetContent(Node, Content);
            }
            ClearModified();
        }

        private void MarkModified()
        {
            modified = true;
        }

        private void ClearModified()
        {
            modified = false;
        }
    }

    /// <summary>
    /// Carries the file node from ResolveOpenTarget to OpenContent, together with content that is
    /// already open when it comes from OpenAndTruncate.
    /// </summary>
    private class OpenTarget
    {
        private DirectoryHandle fileNode;
        private FileContent content;

        public OpenTarget()
        {
        }

        public DirectoryHandle FileNode
        {
            get => fileNode;
            set => fileNode = value;
        }

        public FileContent Content
        {
            get => content;
            set => content = value;
        }
    }
}
