using System;
using System.Collections.Generic;
using Rebex.IO.FileSystem;

/// <summary>
/// The ElementNode class represents directory.
/// </summary>
internal class ElementNode : VirtualNodeBase, IGroupNode, INode, IEnumerable<INode>
{
    /// <summary>
    /// Prefix of the exception message raised when a node passed to ReplaceChild is already
    /// attached; the node's file name is appended.
    /// </summary>
    public const string ParentExistsMessage = "The node already has an existing parent  - ";

    /// <summary>
    /// Initializes a new instance of the <see cref="ElementNode"/> class with the specified name.
    /// </summary>
    /// <param name="name">The name of the node.</param>
    /// <param name="parent">The parent node.</param>
    /// <param name="provider">The provider owning the node.</param>
    public ElementNode(string name, IGroupNode parent = null, IDocument provider = null, NodeAttributes attributes = null, bool isLoaded = false, FileTimes timestamps = null, object cacheValue = null)
        : base(name, SearchScope.Directories, parent, provider, attributes, isLoaded, timestamps, cacheValue)
    { }

    public IEnumerable<IGroupNode> GetNodes()
        => this.Provider.GetChildren<IGroupNode>(this, SearchScope.Directories);

    public IEnumerable<FileHandle> GetLinks()
        => this.Provider.GetChildren<FileHandle>(this, SearchScope.Files);

    public virtual INode ReplaceChild(INode newNode)
    {
        if (newNode == null)
            throw new ArgumentNullException("newNode");

        // Only a node whose Parent is the DetachedNode.Instance sentinel counts as
        // unattached; any other value means it already belongs to a tree and is rejected.
        if (!ReferenceEquals(newNode.Parent, DetachedNode.Instance))
            throw new FileSystemException(ParentExistsMessage + newNode.FileName);

        // The provider performs the actual attach, so a detached provider may only queue the link
        // and return the node unchanged.
        return this.Provider.Create(this, newNode);
    }

    public IDocument GetOwnerKind()
    {
        var generator = new ProtocolNameGenerator();
        // The root wraps this directory, and its name is generated from the empty ChildFilter
        // marker type.
        return new RootDirectory(this, generator.GenerateName<ChildFilter>(ChildFilter.Empty));
    }

    /// <summary>
    /// Builds a copy bound to the given parent that keeps the name, provider, attributes, load
    /// state, times and cache value.
    /// </summary>
    protected override INode ResolveNode(IGroupNode parent)
        => new ElementNode(this.FileName, parent, this.Provider, this.Attributes, this.IsLoaded, this.Timestamps, this.CacheValue);

    /// <summary>
    /// Private marker type used only as the generic argument and value for root name generation.
    /// </summary>
    private class ChildFilter
    {
        public static readonly ChildFilter Empty = new ChildFilter();
    }
}
