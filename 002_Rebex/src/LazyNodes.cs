/*
 * Wraps an existing group or file node for the VfsNodeBase layer; WrappedNode sends child listings
 * and ReplaceChild to the wrapped node rather than to itself, while WrappedAttribute adds nothing
 * to its base.
 */
using System.Collections.Generic;

internal class WrappedNode : VfsNodeBase, IGroupNode, INode, IEnumerable<INode>
{
    public WrappedNode(IGroupNode underlayingNode, INodePath path, INode node, IDocument provider = null)
        : base(underlayingNode, path, node, provider)
        => this.underlayingNode = underlayingNode;

    public IEnumerable<IGroupNode> GetNodes()
        => this.Provider.GetChildren<IGroupNode>(underlayingNode, SearchScope.Directories);

    public IEnumerable<FileHandle> GetLinks()
        => this.Provider.GetChildren<FileHandle>(underlayingNode, SearchScope.Files);

    public INode ReplaceChild(INode newNode)
    {
        underlayingNode.ReplaceChild(VfsNodeExtensions.GetPrimaryLinkTarget(newNode));
        // The provider must implement INodeResolver; the node returned is looked up again by
        // newNode's FullPath rather than being newNode itself.
        return ((INodeResolver)this.Provider).SelectNode(newNode.FullPath);
    }

    public IDocument GetOwnerKind()
        => underlayingNode.GetOwnerKind();

    private readonly IGroupNode underlayingNode;
}

internal class WrappedAttribute : VfsNodeBase, FileHandle, INode, IEnumerable<INode>
{
    public WrappedAttribute(FileHandle underlayingNode, INodePath path, INode node, IDocument provider = null)
        : base(underlayingNode, path, node, provider)
    { }
}
