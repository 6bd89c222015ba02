/*
 * Roots a read-only file system at a path. The constructor builds it once from the root and log
 * mode, and RootDirectory, CreateFolder and EnumerateNodes all hand out that one instance or
 * directories opened from it.
 */
using System;
using System.Collections.Generic;

internal sealed class FileSystemRoot : EntryFilter
{
    public FileSystemRoot(string root, LogState mode)
    {
        var operations = LinkOperations.CreateFileSystemWithMode(root, mode);

        m_fileSystem = ((IObjectFactory2)operations).Create3<ReadOnlyFileSystem>();
    }

    public FileSystemRoot(string root) : this(root, LogState.Default)
    {
    }

    public DirectoryNode RootDirectory => m_fileSystem.GetRootDirectory();

    public override EntryFilter CreateFolder(NodePath path)
    {
        // The directory is opened right away; the Lazy only returns the instance that is already
        // open.
        var fileSystem = m_fileSystem.OpenDirectory(path);

        return new LazyFileSystem(new Lazy<ReadOnlyFileSystem>(() => fileSystem));
    }

    internal override IEnumerable<IObjectFactory2> EnumerateNodes()
    {
        yield return m_fileSystem;
    }

    private readonly ReadOnlyFileSystem m_fileSystem;
}
