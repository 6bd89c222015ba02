/// <summary>
/// An alias provider whose nodes are resolved through mount chains.
/// </summary>
internal class AliasedNodeProvider : AliasPathProvider
{
    /// <inheritdoc/>
    public override string Description { get { ThrowIfDisposed(); return PathMapping.RealPath.Protocol; } }

    /// <param name="vfsProvider">The provider the alias maps onto.</param>
    /// <param name="pathMapping">Path mapping.</param>
    public AliasedNodeProvider(INodeContainer vfsProvider, PathAlias pathMapping) : base(vfsProvider, pathMapping) { }

    /// <inheritdoc/>
    protected override VfsNode MapNode(VfsNode node, NodePath aliasPath) => VfsNodeExtensions.ResolveMountChain(node, aliasPath, this);
}
