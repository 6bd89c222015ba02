/*
 * Wraps a backend node as a directory of the virtual file system and exposes its contents as
 * cached wrapper nodes. Every other method first resolves the underlying group node through
 * GetDirectory. Children become DirectoryNode, FileNode or VfsNode wrappers through
 * VfsNodeExtensions.GetProviderCache. GetFolder builds a file system over the directory that is
 * only created when it is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class DirectoryNode : VfsNode
{
    internal DirectoryNode(INode node, ReadOnlyFileSystem fileSystem, string name = null)
        : base(node, fileSystem, name)
    {
    }

    internal IGroupNode GetDirectory()
    {
        var node = GetBackend();

        // A mount point keeps its group node in Content. In either branch, a node of another type
        // gives null.
        if (node.IsMountPoint)
            return Content as IGroupNode;

        return node as IGroupNode;
    }

    public IEnumerable<DirectoryNode> GetSubdirectories()
    {
        var directory = GetDirectory();

        var directories = directory.GetNodes()
            .Select(child => VfsNodeExtensions.GetProviderCache<DirectoryNode>(child));

        var mounted = directory.GetChildrenOfKind(SearchScope.Directories)
            .Select(child => VfsNodeExtensions.GetProviderCache<VfsNode>(child))
            .Where(child => child.IsFile);

        return directories.Concat(mounted.Cast<DirectoryNode>());
    }

    public IEnumerable<FileNode> GetFiles() =>
        GetDirectory().GetLinks()
            .Select(file => VfsNodeExtensions.GetProviderCache<FileNode>(file));

    internal VfsNode GetChild(VfsNode node)
    {
        if (node == null)
            throw new ArgumentNullException("node");

        var directory = GetDirectory();
        var backend = node.GetBackend();

        return VfsNodeExtensions.GetProviderCache<VfsNode>(directory.ReplaceChild(backend));
    }

    public EntryFilter GetFolder()
    {
        var events = GetDirectory().GetOwnerKind() as IDocumentEvents;

        return new LazyFileSystem(
            new Lazy<ReadOnlyFileSystem>(() => ReadOnlyFileSystem.FromFileSystem(events)));
    }
}
