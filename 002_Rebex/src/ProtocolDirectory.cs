/// <summary>
/// Represents a directory whose nodes are resolved through mount chains.
/// </summary>
internal class ProtocolDirectory : AliasVfsProvider
{
    /// <inherited/>
    public override string DetachedName2 { get { EnsureNotDisposed(); return PathMapping.RealPath.vby; } }

    /// <summary>
    /// Initializes a new instance of the <see cref="ProtocolDirectory"/> class.
    /// </summary>
    /// <param name="events">Document events.</param>
    /// <param name="mapping">Path mapping.</param>
    public ProtocolDirectory(IDocumentEvents events, PathAliasPair mapping) : base(events, mapping) { }

    /// <inherited/>
    protected override INode ResolveNode(INode node, INodePath path) => VfsNodeExtensions.ResolveMountChain(node, path, this);
}
