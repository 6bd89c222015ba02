/*
 * RamDirectory wraps a directory path held by its VirtualEntry base and forwards each operation to
 * a static VirtualFile method, passing path.vcb as the directory's path string. The enumeration
 * methods wrap each returned path in a new RamDirectory or VirtualFileInfo. The Get* methods
 * collect those sequences into arrays. The combined entry listings join the directory sequence and
 * the file sequence, with directories first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Provides access to a directory in the virtual filesystem.
/// </summary>
internal sealed class RamDirectory : VirtualEntry
{
    /// <summary>
    /// The base constructor receives vfsDirectory before this null check runs, so the
    /// ArgumentNullException is thrown only after base(vfsDirectory) has finished.
    /// </summary>
    internal RamDirectory(IGroupNode vfsDirectory) : base(vfsDirectory)
    {
        if (vfsDirectory == null)
            throw new ArgumentNullException(nameof(vfsDirectory));
    }

    public RamDirectory(string path) : base(path)
    { }

    public RamDirectory Parent => VirtualFile.GetDirectoryNode(path.vcb);

    /// <summary>
    /// Each read builds a new RamDirectory from the string VirtualFile.GetDirectoryName returns for
    /// this path, so two reads give distinct objects.
    /// </summary>
    public RamDirectory Root => new RamDirectory(VirtualFile.GetDirectoryName(path.vcb));

    /// <summary>
    /// The value returned by VirtualFile.OpenDirectory is discarded; only its effect on the store
    /// matters here.
    /// </summary>
    public void Create() => VirtualFile.OpenDirectory(path.vcb);

    public void Create(DirectoryAccessControl directorySecurity) => VirtualFile.OpenDirectory(path.vcb, directorySecurity);

    /// <summary>
    /// The new path is this directory's path joined with name by PathUtil.CombinePaths, and the
    /// RamDirectory returned by OpenDirectory is passed back to the caller.
    /// </summary>
    public RamDirectory CreateSubdirectory(string name) => VirtualFile.OpenDirectory(PathUtil.CombinePaths(new string[] { path.vcb, name }));

    /// <summary>
    /// directorySecurity is not used; the call runs exactly like the one-argument overload.
    /// </summary>
    public RamDirectory CreateSubdirectory(string name, DirectoryAccessControl directorySecurity) => CreateSubdirectory(name);

    /// <summary>
    /// The parameterless form is always non-recursive.
    /// </summary>
    public void Delete() => Delete(false);

    public void Delete(bool recursive) => VirtualFile.DeleteDirectory(path.vcb, recursive);

    /// <summary>
    /// Select is deferred, so a wrapper is made for each path as the sequence is walked, and every
    /// new pass makes fresh wrappers.
    /// </summary>
    public IEnumerable<RamDirectory> EnumerateDirectories()
        => VirtualFile.EnumerateDirectories(path.vcb).Select(p => new RamDirectory(p));

    public IEnumerable<RamDirectory> EnumerateDirectories(string searchPattern)
        => VirtualFile.EnumerateDirectories(path.vcb, searchPattern).Select(p => new RamDirectory(p));

    public IEnumerable<RamDirectory> EnumerateDirectories(string searchPattern, SearchOption searchOption)
        => VirtualFile.EnumerateDirectories(path.vcb, searchPattern, searchOption).Select(p => new RamDirectory(p));

    public IEnumerable<VirtualFileInfo> EnumerateFiles()
        => VirtualFile.EnumerateFiles(path.vcb).Select(p => new VirtualFileInfo(p));

    public IEnumerable<VirtualFileInfo> EnumerateFiles(string searchPattern)
        => VirtualFile.EnumerateFiles(path.vcb, searchPattern).Select(p => new VirtualFileInfo(p));

    public IEnumerable<VirtualFileInfo> EnumerateFiles(string searchPattern, SearchOption searchOption)
        => VirtualFile.EnumerateFiles(path.vcb, searchPattern, searchOption).Select(p => new VirtualFileInfo(p));

    /// <summary>
    /// Directories come before files, and any Where or Take applied by a caller sees them in that
    /// order.
    /// </summary>
    public IEnumerable<VirtualEntry> EnumerateFileSystemEntries()
        => EnumerateDirectories().Cast<VirtualEntry>().Concat(EnumerateFiles().Cast<VirtualEntry>());

    public IEnumerable<VirtualEntry> EnumerateFileSystemEntries(string searchPattern)
        => EnumerateDirectories(searchPattern).Cast<VirtualEntry>().Concat(EnumerateFiles(searchPattern).Cast<VirtualEntry>());

    /// <summary>
    /// Both halves get the same pattern and SearchOption, so with SearchOption.AllDirectories every
    /// directory at every depth is yielded before the first file.
    /// </summary>
    public IEnumerable<VirtualEntry> EnumerateFileSystemEntries(string searchPattern, SearchOption searchOption)
        => EnumerateDirectories(searchPattern, searchOption).Cast<VirtualEntry>().Concat(EnumerateFiles(searchPattern, searchOption).Cast<VirtualEntry>());

    public DirectoryAccessControl GetAccessControl() => VirtualFile.GetAccessControl(path.vcb);

    public DirectoryAccessControl GetAccessControl(ConnectionFlags includeSections) => VirtualFile.GetAccessControl(path.vcb, includeSections);

    /// <summary>
    /// ToArray walks the whole sequence during the call, so the array is a fixed list and later
    /// store changes do not alter it.
    /// </summary>
    public RamDirectory[] GetDirectories() => EnumerateDirectories().ToArray();

    public RamDirectory[] GetDirectories(string searchPattern) => EnumerateDirectories(searchPattern).ToArray();

    public RamDirectory[] GetDirectories(string searchPattern, SearchOption searchOption) => EnumerateDirectories(searchPattern, searchOption).ToArray();

    public VirtualFileInfo[] GetFiles() => EnumerateFiles().ToArray();

    public VirtualFileInfo[] GetFiles(string searchPattern) => EnumerateFiles(searchPattern).ToArray();

    public VirtualFileInfo[] GetFiles(string searchPattern, SearchOption searchOption) => EnumerateFiles(searchPattern, searchOption).ToArray();

    public VirtualEntry[] GetFileSystemEntries() => EnumerateFileSystemEntries().ToArray();

    public VirtualEntry[] GetFileSystemEntries(string searchPattern) => EnumerateFileSystemEntries(searchPattern).ToArray();

    public VirtualEntry[] GetFileSystemEntries(string searchPattern, SearchOption searchOption) => EnumerateFileSystemEntries(searchPattern, searchOption).ToArray();

    /// <summary>
    /// Only path.vcb and destDirName are passed on; this method does not itself change the path
    /// this object holds.
    /// </summary>
    public void MoveTo(string destDirName) => VirtualFile.MoveDirectory(path.vcb, destDirName);

    public void SetAccessControl(DirectoryAccessControl directorySecurity) => VirtualFile.SetAccessControl(path.vcb, directorySecurity);
}
