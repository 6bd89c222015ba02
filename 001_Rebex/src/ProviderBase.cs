/*
 * Splits each item request into a directory case and a file case by IsReadOnly, casting to
 * FileNode or DirectoryNodeHandler, and routes each case to an abstract hook a subclass supplies.
 * Attributes are read straight from the nodes. Directory size defaults to zero and directory
 * content is always empty. Lookup, enumeration and existence checks use the path tests LinkExists
 * and IsDirectoryLink and the ListFiles and ListDirectories listings, steered by the File and
 * Directory flags of NodeKind.
 */
using System.Collections.Generic;
using System.Linq;

internal abstract class ProviderBase : VfsProviderBase
{
    protected abstract FileTimes GetDirectoryInfo(FileNode directory);

    protected abstract FileTimes GetFileInfo(DirectoryNodeHandler file);

    protected abstract FileNode OpenDirectoryChild(
        string name,
        FileNode directory);

    protected abstract IEnumerable<FileNode> ListDirectories(FileNode directory);

    protected abstract IEnumerable<DirectoryNodeHandler> ListFiles(FileNode directory);

    protected abstract bool IsDirectoryLink(VirtualPath path);

    protected abstract bool LinkExists(VirtualPath path);

    protected abstract long GetFileSize(DirectoryNodeHandler file);

    protected abstract FileContent GetFileAttributes(
        DirectoryNodeHandler file,
        AccessOptions access);

    protected abstract VfsNode2 OpenChild(
        string name,
        FileNode directory);

    protected ProviderBase()
    {
    }

    protected ProviderBase(ProviderOptions options) : base(options)
    {
    }

    /// <inheritdoc/>
    protected override NodeAttributes GetItemAttributes(VfsNode2 item)
    {
        // Dispatch rests on IsReadOnly, the directory flag, alone. A directory must be a FileNode
        // and any other item a DirectoryNodeHandler, or the cast throws.
        if (item.IsReadOnly)
        {
            return GetDirectoryMetadata((FileNode)item);
        }
        else
        {
            return GetFileMetadata((DirectoryNodeHandler)item);
        }
    }

    /// <summary>
    /// Read straight from the node, so subclasses provide no attribute read hooks.
    /// </summary>
    protected NodeAttributes GetDirectoryMetadata(FileNode directory) => directory.Attributes;

    protected NodeAttributes GetFileMetadata(DirectoryNodeHandler file) => file.Attributes;

    /// <inheritdoc/>
    protected override FileTimes ReadDateTimeInfo(VfsNode2 item)
    {
        if (item.IsReadOnly)
        {
            return GetDirectoryInfo((FileNode)item);
        }
        else
        {
            return GetFileInfo((DirectoryNodeHandler)item);
        }
    }

    /// <inheritdoc/>
    protected override VfsNode2 CreateItem(string name, FileNode directory)
    {
        // LinkExists is tried before IsDirectoryLink, so a path for which both are true opens
        // through OpenChild. For example, name x under /d checks /d/x. A name that matches neither
        // returns null rather than throwing.
        VirtualPath newPath = directory.Path.Append(name);
        if (LinkExists(newPath))
        {
            return OpenChild(name, directory);
        }
        else if (IsDirectoryLink(newPath))
        {
            return OpenDirectoryChild(name, directory);
        }

        return null;
    }

    /// <inheritdoc/>
    protected override IEnumerable<VfsNode2> EnumerateChildren(FileNode directory, NodeKind filter)
    {
        IEnumerable<VfsNode2> result = Enumerable.Empty<VfsNode2>();

        // Union drops items that compare equal, so a node listed by both ListFiles and
        // ListDirectories appears once. Union is deferred, so the listings run only when the
        // result is enumerated. A filter with neither flag returns an empty sequence; with both
        // flags, files come before directories.
        if (ExcludesDirectories(filter))
        {
            result = result.Union(ListFiles(directory).Cast<VfsNode2>());
        }

        if (ExcludesFiles(filter))
        {
            result = result.Union(ListDirectories(directory).Cast<VfsNode2>());
        }

        return result;
    }

    /// <inheritdoc/>
    protected override bool ItemExists(VirtualPath path, NodeKind filter)
    {
        bool result;

        result = false;
        // Short-circuits: once LinkExists is true, IsDirectoryLink is not called.
        if (ExcludesDirectories(filter))
        {
            result |= LinkExists(path);
        }

        if (!result &&
            ExcludesFiles(filter))
        {
            result |= IsDirectoryLink(path);
        }

        return result;
    }

    /// <summary>
    /// Each returns true when the filter carries one flag: ExcludesFiles tests Directory and
    /// ExcludesDirectories tests File. NodeKind.File | NodeKind.Directory satisfies both.
    /// </summary>
    protected static bool ExcludesFiles(NodeKind kind) => (kind & NodeKind.Directory) == NodeKind.Directory;
    protected static bool ExcludesDirectories(NodeKind kind) => (kind & NodeKind.File) == NodeKind.File;

    /// <inheritdoc/>
    protected override long GetItemLength(VfsNode2 item)
    {
        if (item.IsReadOnly)
        {
            return GetDirectorySize((FileNode)item);
        }
        else
        {
            return GetFileSize((DirectoryNodeHandler)item);
        }
    }

    /// <summary>
    /// Virtual with a default of zero.
    /// </summary>
    protected virtual long GetDirectorySize(FileNode directory) => 0;

    /// <inheritdoc/>
    protected override FileContent OpenItemContent(VfsNode2 item, AccessOptions access)
    {
        if (item.IsReadOnly)
        {
            return GetDirectoryAttributes((FileNode)item, access);
        }
        else
        {
            return GetFileAttributes((DirectoryNodeHandler)item, access);
        }
    }

    /// <summary>
    /// Ignores access and always returns FileContent.Empty().
    /// </summary>
    protected FileContent GetDirectoryAttributes(
        FileNode directory,
        AccessOptions access)
        => FileContent.Empty();
}
