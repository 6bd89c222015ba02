/*
 * Exposes a read-only file system created by ReadOnlyFileSystem.CreateTemporary as an EntryFilter.
 * It opens directories by path, reports that one file system as its only node, and passes every
 * link and unmount request to LinkOperations together with itself.
 */
using System;
using System.Collections.Generic;

internal sealed class FileSystemProvider2 : EntryFilter
{
    private readonly ReadOnlyFileSystem fileSystem;

    public DirectoryNode Root
    {
        get => fileSystem.GetRootDirectory();
    }

    public FileSystemProvider2() => fileSystem = ReadOnlyFileSystem.CreateTemporary();

    public override EntryFilter OpenNode(NodePath path)
    {
        // OpenDirectory runs here, when OpenNode is called. The Lazy wrapper only hands back this
        // already-opened result, so any failure to open surfaces from OpenNode itself.
        var directory = fileSystem.OpenDirectory(path);
        return new LazyFileSystem(new Lazy<ReadOnlyFileSystem>(() => directory));
    }

    internal override IEnumerable<IObjectFactory2> EnumerateNodes()
    {
        // The backing file system is the only node this provider yields.
        yield return fileSystem;
    }

    /// <summary>
    /// These link operations keep no state here; each passes this provider as the owner.
    /// </summary>
    public DirectoryNode CreateLinkToNode(NodePath path, EntryFilter provider, NodePath targetPath) => LinkOperations.CreateLinkToNode(this, path, provider, targetPath);

    public DirectoryNode CreateLinkFromProvider(NodePath path, DirectoryNode target) => LinkOperations.CreateLinkFromProvider(this, path, target);

    public DirectoryNode CreateLinkBetweenProviders(NodePath path, EntryFilter provider) => LinkOperations.CreateLinkBetweenProviders(this, path, provider);

    public void Unmount(DirectoryNode target) => LinkOperations.UnmountProvider(this, target);

    public void RemoveLink(NodePath path) => LinkOperations.RemoveLinkFromProvider(this, path);
}
