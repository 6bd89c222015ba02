/// <summary>
/// A file node.
/// </summary>
internal interface DirectoryHandle : VfsNode
{
}
