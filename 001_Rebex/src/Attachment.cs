using System.Collections.Generic;

/// <summary>
/// A directory node.
/// </summary>
internal interface Attachment : VfsNode
{
    IEnumerable<Attachment> GetFolderChildren();

    IEnumerable<DirectoryHandle> GetFileChildren();

    /// <summary>
    /// Adds a node that has no parent yet under this directory and returns it as created.
    /// </summary>
    VfsNode AddChild(VfsNode newNode);

    /// <summary>
    /// A provider whose root is this directory.
    /// </summary>
    IVfsProvider CreateWrapper();
}
