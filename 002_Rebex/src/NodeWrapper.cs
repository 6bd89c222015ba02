using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Wrapper of a link node under its own alias path.
/// </summary>
internal class NodeWrapper : VfsNodeBase, IParentNode, INode, IEnumerable<INode>, IEnumerable
{
    /// <summary>
    /// Every link operation is forwarded to this node, so link state is kept in one place.
    /// </summary>
    private readonly IParentNode link; // wrapped link node

    // ctor
    public NodeWrapper(IParentNode node, INodePath path, INode parent, IDocument fileSystem = default(IDocument))
        : base(node, path, parent, fileSystem)
    {
        // The base keeps the same object as its inner node; this copy only keeps the link-typed
        // view.
        this.link = node;
    }

    /// <summary>
    /// Gets target of link.
    /// </summary>
    public INode TargetNode => this.link.TargetNode;


    /// <inheritdoc />
    public INode ResolveTarget() => this.link.ResolveTarget();

    /// <inheritdoc />
    public LookupResult TryResolve() => this.link.TryResolve();

    /// <inheritdoc />
    public LookupResult GetLinkState() => this.link.GetLinkState();
}
