/// <summary>
/// Wraps a backend node as a file. GetFile returns the mount point's resolved target, or the
/// backend itself, as a FileHandle, and gives null when the cast fails.
/// </summary>
internal class FileNode : VfsNode
{
    internal FileNode(INode node, ReadOnlyFileSystem fileSystem, string name = null)
        : base(node, fileSystem, name)
    {
    }

    internal FileHandle GetFile()
    {
        var node = GetBackend();

        if (node.IsMountPoint)
            return ((IParentNode)node).ResolveTarget() as FileHandle;

        return node as FileHandle;
    }
}
