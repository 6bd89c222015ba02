using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// An extended version of <see cref="FileOperationsBase"/> backed by a lazily created <see cref="ReadOnlyFileSystem"/>.
/// </summary>
internal class LazyFileSystem : FileOperationsBase
{
    /// <summary>
    /// Value is read only on first use, so the read-only file system is built when a node, check or
    /// root is first needed, not at construction.
    /// </summary>
    private readonly Lazy<ReadOnlyFileSystem> _fileSystem;

    /// <summary>Initializes a new instance of the <see cref="LazyFileSystem"/> class.</summary>
    public LazyFileSystem(Lazy<ReadOnlyFileSystem> fileSystem) : base(fileSystem)
    {
        // The message names usedRFileSystem, not the parameter. The base constructor has already
        // received the same argument by the time this runs.
        if (fileSystem == null) { throw new ArgumentNullException("usedRFileSystem"); }
        // Any member that reads Value, including Dispose, forces the file system to be created.
        this._fileSystem = fileSystem;
    }

    /// <inherited/>
    internal override IEnumerable<IObjectFactory2> EnumerateNodes() => base.EnumerateNodes().Prepend((IObjectFactory2)GetFileSystem());

    /// <summary>Gets a <see cref="ReadOnlyFileSystem"/>.</summary>
    private ReadOnlyFileSystem GetFileSystem() => _fileSystem.Value;

    /// <inherited/>
    protected override NodeAttributes ReadAttributes(VfsNode node) => node.Attributes;

    /// <inherited/>
    protected override FileTimes GetDateTimeInfoCore(VfsNode node) => node.Times;

    /// <inherited/>
    protected override VfsNode CreateEntryCore(string name, DirectoryNode parent) => parent.GetChildren().SingleOrDefault(child => child.Name == name);

    /// <inherited/>
    protected override IEnumerable<VfsNode> GetChildrenCore(DirectoryNode directory, SearchScope scope) => directory.GetChildren();

    /// <inherited/>
    protected override bool ExistsCore(NodePath path, SearchScope kind) => GetFileSystem().Exists(path) ? GetFileSystem().GetEntry(path).Kind == kind : false;

    /// <inherited/>
    protected override long GetLengthCore(VfsNode node) => node.Size;

    /// <inherited/>
    protected override NodeInfo GetContentCore(VfsNode node, AccessOptions options) => node.Enumerate(options);

    /// <inherited/>
    protected override DirectoryNode MergeNodes(DirectoryNode target, DirectoryNode source) => (DirectoryNode)source.Create();

    /// <inherited/>
    protected override FileNode MergeEntry(DirectoryNode target, FileNode source) => (FileNode)source.Create();

    /// <inherited/>
    protected override VfsNode ApplyDelete(VfsNode node) => node.CreateTemporary();

    /// <inherited/>
    protected override VfsNode ApplyRename(VfsNode node, string newName) => node.GetChild(newName);

    /// <inherited/>
    protected override VfsNode ApplySaveContent(VfsNode node, NodeInfo content) => node.LinkTo(content);

    /// <inherited/>
    protected override VfsNode ApplySetAttributes(VfsNode node, NodeAttributes attributes) => node.SetAttributes(attributes);

    /// <inherited/>
    protected override VfsNode ApplySetDateTimeInfo(VfsNode node, FileTimes times) => node.SetTimes(times);

    /// <inherited/>
    internal override DirectoryNode CreateRoot() => GetFileSystem().GetRootDirectory();

    /// <inherited/>
    protected override void Dispose(bool disposing) => GetFileSystem().Dispose();
}
