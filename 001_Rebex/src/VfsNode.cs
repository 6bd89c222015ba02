using System;
using System.Collections.Generic;

/// <summary>
/// A node of a virtual file system tree: a file (DirectoryHandle), a directory (Attachment) or a
/// link (DirectoryNode). Its state and operations go through the provider it is bound to; the
/// methods that change a node return the node as the provider holds it afterwards.
/// VfsNode3 is the base implementation.
/// </summary>
internal interface VfsNode : IEnumerable<VfsNode>
{
    IVfsProvider Provider { get; }

    NodeAttributes Attributes { get; }

    string FullPath { get; }

    NodePath Path { get; }

    bool IsMissing { get; }

    bool IsDirectory { get; }

    bool IsFile { get; }

    bool IsLink { get; }

    bool IsLazy { get; }

    long Size { get; }

    string Name { get; }

    FileTimes Timestamps { get; }

    VfsNode Parent { get; }

    string ProviderName { get; }

    NodeKind Kind { get; }

    object UserData { get; set; }

    PropertyStore ExtendedProperties { get; set; }

    VfsNode Create();

    VfsNode ResolveTarget();

    bool Exists();

    VfsNode Navigate(Attachment attachment);

    FileContent OpenContent(AccessOptions options);

    VfsNode MoveTo(VfsNode target);

    VfsNode CopyTo(VfsNode target);

    VfsNode GetChild(string name);

    VfsNode SetAttributes(NodeAttributes attributes);

    VfsNode SetContent(FileContent content);

    VfsNode SetTimestamps(FileTimes timestamps);

    bool AllDescendantsMatch(Func<VfsNode, bool> visitor);

    IEnumerable<VfsNode> EnumerateChildren();

    IEnumerable<VfsNode> EnumerateChildren(NodeKind filter);
}
