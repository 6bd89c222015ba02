/*
 * Has the same shape as FileSystemProvider2 without the link operations, and is backed by
 * ReadOnlyFileSystem.CreateDefault. OpenNode opens the directory immediately and wraps it in an
 * already-resolved Lazy, and EnumerateNodes yields only the backing file system.
 */
using System;
using System.Collections.Generic;

internal sealed class LazyFileSystemProvider : EntryFilter
{
    private readonly ReadOnlyFileSystem fileSystem;

    public LazyFileSystemProvider() => fileSystem = ReadOnlyFileSystem.CreateDefault();

    public DirectoryNode Root
    {
        get => fileSystem.GetRootDirectory();
    }

    public override EntryFilter OpenNode(NodePath path)
    {
        var directory = fileSystem.OpenDirectory(path);
        return new LazyFileSystem(new Lazy<ReadOnlyFileSystem>(() => directory));
    }

    internal override IEnumerable<IObjectFactory2> EnumerateNodes()
    {
        yield return fileSystem;
    }
}
