/*
 * Adapts a lazily created NodeScope to the FileOperationProvider base class. Most overrides
 * forward to the node or directory they are given, while part lookup, existence checks, root
 * creation and disposal go through the scope. ItemExists returns false when the path has no entry,
 * and otherwise returns true only if the entry's Type equals the requested kind. CreateItem looks
 * a child up by name with SingleOrDefault, so it returns null when no child matches and throws
 * when more than one child has that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// An extended version of <see cref="FileOperationProvider"/> backed by a lazily created <see cref="NodeScope"/>.
/// </summary>
internal class LazyProviderWrapper : FileOperationProvider
{
    /// <summary>
    /// Lazy&lt;T&gt; runs its factory on the first Value read, and this field is read only through
    /// GetFileSystem. GetPart, ItemExists, CreateRoot and Dispose therefore create the scope if it
    /// does not exist yet.
    /// </summary>
    private readonly Lazy<NodeScope> _fileSystem;

    /// <summary>Initializes a new instance of the <see cref="LazyProviderWrapper"/> class.</summary>
    public LazyProviderWrapper(Lazy<NodeScope> fileSystem) : base(fileSystem)
    {
        // This check runs after the base constructor has already been given fileSystem, so a null
        // argument reaches base before this exception is thrown.
        if (fileSystem == null) { throw new ArgumentNullException("usedRFileSystem"); }
        this._fileSystem = fileSystem;
    }

    /// <inherited/>
    internal override object GetPart(Type type) => type.IsInstanceOfType(GetFileSystem()) ? GetFileSystem() : base.GetPart(type);

    /// <summary>Gets a <see cref="NodeScope"/>.</summary>
    private NodeScope GetFileSystem() => _fileSystem.Value;

    /// <inherited/>
    protected override NodeAttributes GetItemAttributes(VfsNode2 node) => node.Attributes;

    /// <inherited/>
    protected override FileTimes ReadDateTimeInfo(VfsNode2 node) => node.Timestamps;

    /// <inherited/>
    protected override VfsNode2 CreateItem(string name, FileNode parent) => parent.GetChildren().SingleOrDefault(child => child.Name == name);

    /// <inherited/>
    protected override IEnumerable<VfsNode2> EnumerateChildren(FileNode directory, NodeKind scope) => directory.GetChildren();

    /// <inherited/>
    protected override bool ItemExists(VirtualPath path, NodeKind kind) => GetFileSystem().EntryExists(path) ? GetFileSystem().GetEntry(path).Type == kind : false;

    /// <inherited/>
    protected override long GetItemLength(VfsNode2 node) => node.Size;

    /// <inherited/>
    protected override FileContent OpenItemContent(VfsNode2 node, AccessOptions options) => node.Search(options);

    /// <inherited/>
    protected override FileNode CreateDirectoryCore(FileNode target, FileNode source) => (FileNode)source.Create();

    /// <inherited/>
    protected override DirectoryNodeHandler CreateFileCore(FileNode target, DirectoryNodeHandler source) => (DirectoryNodeHandler)source.Create();

    /// <inherited/>
    protected override VfsNode2 DeleteCore(VfsNode2 node) => node.CreateCopy();

    /// <inherited/>
    protected override VfsNode2 RenameCore(VfsNode2 node, string newName) => node.GetChild(newName);

    /// <inherited/>
    protected override VfsNode2 SaveContentCore(VfsNode2 node, FileContent content) => node.OpenStream(content);

    /// <inherited/>
    protected override VfsNode2 SetAttributesCore(VfsNode2 node, NodeAttributes attributes) => node.SetAttributes(attributes);

    /// <inherited/>
    protected override VfsNode2 SetDateTimeInfoCore(VfsNode2 node, FileTimes times) => node.SetTimestamps(times);

    /// <inherited/>
    internal override FileNode CreateRoot() => GetFileSystem().GetRootNode();

    /// <inherited/>
    protected override void Dispose(bool disposing) => GetFileSystem().Dispose();
}
