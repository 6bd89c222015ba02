/*
 * Wraps a directory path as an object whose operations each pass the stored full path
 * (PathRef.FullPath) to a matching FileFacade call; the class keeps no other state of its own.
 * Enumeration methods turn the paths FileFacade returns into new VirtualDirectory or NodeFileInfo
 * objects. The Get* methods are eager forms of the Enumerate* methods. The combined listings put
 * directories first and files after them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
#nullable enable

namespace Pritemex
{
    internal sealed class VirtualDirectory : FileSystemInfoBase
    {
        /// <summary>
        /// Builds the object from an Attachment and throws ArgumentNullException when it is null;
        /// the base constructor receives the argument before this check runs.
        /// </summary>
        internal VirtualDirectory(Attachment vfsDirectory)
            : base(vfsDirectory)
        {
            if (vfsDirectory == null)
            {
                throw new ArgumentNullException(nameof(vfsDirectory));
            }
        }

        /// <summary>
        /// Builds the object from a path string, and all later operations work on the full path
        /// held in PathRef.
        /// </summary>
        public VirtualDirectory(string path)
            : base(path)
        {
        }

        public VirtualDirectory Parent => FileFacade.GetDirectoryNode(this.PathRef.FullPath);

        public VirtualDirectory Root => new VirtualDirectory(FileFacade.CreateUniqueName(this.PathRef.FullPath));

        public void Create() => FileFacade.OpenDirectory(this.PathRef.FullPath);

        public void Create(DirectorySecurity directorySecurity) => FileFacade.OpenDirectoryWith(this.PathRef.FullPath, directorySecurity);

        /// <summary>
        /// Joins this directory's full path and the given relative path with
        /// PathHelpers.CombinePaths, then returns what FileFacade.OpenDirectory gives back for the
        /// joined path.
        /// </summary>
        public VirtualDirectory CreateSubdirectory(string path) => FileFacade.OpenDirectory(PathHelpers.CombinePaths(new[] { this.PathRef.FullPath, path }));

        public VirtualDirectory CreateSubdirectory(string path, DirectorySecurity directorySecurity) => this.CreateSubdirectory(path);

        /// <summary>
        /// Delegates with recursive set to false.
        /// </summary>
        public void Delete() => this.Delete(false);

        public void Delete(bool recursive) => FileFacade.RemoveDirectory(this.PathRef.FullPath, recursive);

        /// <summary>
        /// Runs lazily: FileFacade is only queried when the sequence is enumerated, so each pass
        /// over the result queries it again. Every returned path is wrapped as a VirtualDirectory.
        /// </summary>
        public IEnumerable<VirtualDirectory> EnumerateDirectories() => FileFacade.EnumerateEntries(this.PathRef.FullPath).Select(path => new VirtualDirectory(path));

        public IEnumerable<VirtualDirectory> EnumerateDirectories(string searchPattern) => FileFacade.EnumerateEntriesMatching(this.PathRef.FullPath, searchPattern).Select(path => new VirtualDirectory(path));

        public IEnumerable<VirtualDirectory> EnumerateDirectories(string searchPattern, SearchOption searchOption) => FileFacade.EnumerateEntriesRecursive(this.PathRef.FullPath, searchPattern, searchOption).Select(path => new VirtualDirectory(path));

        public IEnumerable<NodeFileInfo> EnumerateFiles() => FileFacade.EnumerateFiles(this.PathRef.FullPath).Select(path => new NodeFileInfo(path));

        public IEnumerable<NodeFileInfo> EnumerateFiles(string searchPattern) => FileFacade.EnumerateFilesMatching(this.PathRef.FullPath, searchPattern).Select(path => new NodeFileInfo(path));

        public IEnumerable<NodeFileInfo> EnumerateFiles(string searchPattern, SearchOption searchOption) => FileFacade.EnumerateFilesRecursive(this.PathRef.FullPath, searchPattern, searchOption).Select(path => new NodeFileInfo(path));

        /// <summary>
        /// Concatenates the directory sequence and then the file sequence, both cast to the shared
        /// base type. For a directory with subfolders a and b and file c.txt, a and b come first
        /// and c.txt last.
        /// </summary>
        public IEnumerable<FileSystemInfoBase> EnumerateFileSystemInfos() => this.EnumerateDirectories().Cast<FileSystemInfoBase>()
              .Concat(this.EnumerateFiles().Cast<FileSystemInfoBase>());

        public IEnumerable<FileSystemInfoBase> EnumerateFileSystemInfos(string searchPattern) => this.EnumerateDirectories(searchPattern).Cast<FileSystemInfoBase>()
              .Concat(this.EnumerateFiles(searchPattern).Cast<FileSystemInfoBase>());

        public IEnumerable<FileSystemInfoBase> EnumerateFileSystemInfos(string searchPattern, SearchOption searchOption) => this.EnumerateDirectories(searchPattern, searchOption).Cast<FileSystemInfoBase>()
              .Concat(this.EnumerateFiles(searchPattern, searchOption).Cast<FileSystemInfoBase>());

        public DirectorySecurity GetAccessControl() => FileFacade.GetAccessControl(this.PathRef.FullPath);

        public DirectorySecurity GetAccessControl(AccessControlSections includeSections) => FileFacade.GetAccessControlFor(this.PathRef.FullPath, includeSections);

        /// <summary>
        /// ToArray forces enumeration, so FileFacade is queried once, at the time of this call. The
        /// Get* overloads below work the same way.
        /// </summary>
        public VirtualDirectory[] GetDirectories() => this.EnumerateDirectories().ToArray();

        public VirtualDirectory[] GetDirectories(string searchPattern) => this.EnumerateDirectories(searchPattern).ToArray();

        public VirtualDirectory[] GetDirectories(string searchPattern, SearchOption searchOption) => this.EnumerateDirectories(searchPattern, searchOption).ToArray();

        public NodeFileInfo[] GetFiles() => this.EnumerateFiles().ToArray();

        public NodeFileInfo[] GetFiles(string searchPattern) => this.EnumerateFiles(searchPattern).ToArray();

        public NodeFileInfo[] GetFiles(string searchPattern, SearchOption searchOption) => this.EnumerateFiles(searchPattern, searchOption).ToArray();

        public FileSystemInfoBase[] GetFileSystemEntries() => this.EnumerateFileSystemInfos().ToArray();

        public FileSystemInfoBase[] GetFileSystemEntries(string searchPattern) => this.EnumerateFileSystemInfos(searchPattern).ToArray();

        public FileSystemInfoBase[] GetFileSystemEntries(string searchPattern, SearchOption searchOption) => this.EnumerateFileSystemInfos(searchPattern, searchOption).ToArray();

        /// <summary>
        /// Passes the current full path as the source and destDirName unchanged as the destination.
        /// </summary>
        public void Move(string destDirName) => FileFacade.MoveNode(this.PathRef.FullPath, destDirName);

        public void SetAccessControl(DirectorySecurity directorySecurity) => FileFacade.SetAccessControl(this.PathRef.FullPath, directorySecurity);
    }
}
