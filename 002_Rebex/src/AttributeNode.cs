using System.Collections.Generic;

/// <summary>
/// The AttributeNode class represents file.
/// </summary>
internal class AttributeNode : VirtualNodeBase, FileHandle, INode, IEnumerable<INode>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AttributeNode"/> class with the specified name.
    /// </summary>
    /// <param name="name">The name of the node.</param>
    /// <param name="parent">The parent node.</param>
    /// <param name="provider">The provider owning the node.</param>
    public AttributeNode(string name, IGroupNode parent = null, IDocument provider = null, NodeAttributes attributes = null, FileTimes timestamps = null, object cacheValue = null)
        : base(name, SearchScope.Files, parent, provider, attributes, false, timestamps, cacheValue)
    { }

    /// <summary>
    /// Builds a copy bound to the given parent; file nodes are always created with isLoaded set to
    /// false, so none is carried over.
    /// </summary>
    protected override INode ResolveNode(IGroupNode parent)
        => new AttributeNode(this.FileName, parent, this.Provider, this.Attributes, this.Timestamps, this.CacheValue);
}
