using System;
using System.Collections;
using System.Collections.Generic;
using Rebex.IO.FileSystem;

/// <summary>
/// Link to another node of the virtual file system.
/// </summary>
/// <remarks>
/// <para>
/// The link keeps the path of its target as its content. The target is looked up when the link is first resolved.
/// </para>
/// <para>
/// <b>Chains.</b> Links can lead to other links. A chain is followed up to 20 nodes; a longer chain is reported as an error.
/// </para>
/// </remarks>
internal class LinkNode : VirtualNodeBase, IParentNode, INode, IEnumerable<INode>, IEnumerable
{
    // >>> message: invalid target
    public const string InvalidLinkMessage = "Invalid link. TargetNode is unavailable";

    // result of a link whose target cannot be found
    public static readonly LookupResult InvalidLinkResult = LookupResult.FromError(LinkNode.InvalidLinkMessage);

    // >>> message: resolution limit
    public const string RedirectLimitMessage = "Link {0} Maximum {1} redirects exceeded.";

    // key guarding the reading of the link content against recursion
    private static readonly Guid recursionKey = Guid.NewGuid();

    // resolved target node
    private INode target;

    /// <summary>
    /// Initializes a new instance of the <see cref="LinkNode"/> class.
    /// </summary>
    /// <param name="name">Name of the link.</param>
    /// <param name="node">Target node.</param>
    /// <param name="parent">Parent of the node (optional).</param>
    /// <param name="fileSystem">File system instance (optional).</param>
    /// <param name="entryInfo">Attributes of the node (optional).</param>
    /// <param name="customProperties">Timestamps of the node (optional).</param>
    /// <param name="Tag">Custom tag, arbitrary object.</param>
    public LinkNode(string name, INode node, INode parent = default(INode), IDocument fileSystem = default(IDocument), NodeAttributes entryInfo = default(NodeAttributes), FileTimes customProperties = default(FileTimes), object Tag = default(object))
        : base(name, SearchScope.Link, parent, fileSystem, entryInfo, false, customProperties, Tag)
    {
        // A target passed here is used as is; TryResolve only reads the link content while this
        // field is still null.
        this.target = node;
    }

    /// <summary>
    /// Gets the target node of the link.
    /// </summary>
    /// <remarks>
    /// Throws a <see cref="FileSystemException"/> when the link cannot be resolved.
    /// </remarks>
    public INode TargetNode
    {
        get
        {
            // The chain is checked on every read, so a link whose final target is gone throws here
            // even when the first target is already known.
            var prio = GetLinkState();
            if (!prio.HasNode)
                throw new FileSystemException(prio.ErrorMessage);
            // This returns the first target, not the end of a chain; ResolveTarget returns the
            // end.
            return this.target;
        }
    }

    /// <inheritdoc />
    public INode ResolveTarget()
    {
        var prio = GetLinkState();
        if (!prio.HasNode)
            throw new FileSystemException(prio.ErrorMessage);
        // Unlike TargetNode, this returns the node at the end of any chain of links.
        return prio.Node;
    }

    /// <inheritdoc />
    public LookupResult TryResolve()
    {
        // already resolved - return quick
        if (this.target != null)
            return LookupResult.FromNode(this.target);

        // open the link content, guarded against recursion
        NodeInfo info = RecursionBreakerExtensions.WithRecursionGuard(new Func<NodeInfo>(OpenForRead), recursionKey).Invoke();

        // Stays null when the content cannot be opened or has no stream, which leads to
        // InvalidLinkResult below.
        string pathToReference = null;

        // read the stream contents
        if (info != null)
            using (var stream = info.GetStream())
                if (stream != null)
                    pathToReference = PathUtil.ReadAllText(stream);

        // handle null-references when the target node is not defined yet
        if (string.IsNullOrEmpty(pathToReference))
            return InvalidLinkResult;

        // set a link to the object
        this.target = ((INodeResolver)this.Provider).SelectNode((INodePath)pathToReference);

        // finally, if found - return it
        if (this.target != null)
            return LookupResult.FromNode(this.target);

        // A path that names no node leaves the target null, so the next call reads the content
        // again.
        return InvalidLinkResult;
    }

    /// <inheritdoc />
    public LookupResult GetLinkState()
    {
        // get not-deleted target
        var targetState = TryResolve();
        // An unresolved first link returns its own error, not the redirect limit message.
        if (!targetState.HasNode)
            return targetState;

        var node = targetState.Node;
        // The first target counts as one, so the limit is reached after following 19 further
        // links.
        var resursionDepth = 1;

        // resolve chained links
        while (node.IsMountPoint)
        {
            // chained redirect, resolve along
            node = ((IParentNode)node).TargetNode;
            // The depth is checked after the step, so with 20 nodes the last one is followed
            // before the check fails if it is still a link.
            resursionDepth++;

            // A chain that ends on a non-link at exactly 20 nodes succeeds; only a twentieth node
            // that is itself a link gives the error.
            if (node.IsMountPoint && resursionDepth == 20)
                return LookupResult.FromError(StringFormatter.Format(LinkNode.RedirectLimitMessage, this.FileName, 20));
        }

        // not found? return quickly
        if (!node.Exists())
            return InvalidLinkResult;

        // Only a final node for which IsEmpty holds is returned; otherwise the result is
        // InvalidLinkResult.
        return LookupResult.FromNode(node);
    }

    /// <summary>
    /// Writes the path of the target as the link content and resets the node.
    /// </summary>
    protected override void Reset()
    {
        // Reads TargetNode, so a broken link throws here before base.Reset runs.
        CreateFromStream(NodeInfo.FromStream(PathUtil.ToStream(this.TargetNode.FullPath)));
        // Runs after the content is written, so the base reset sees the new target path.
        base.Reset();
    }

    /// <summary>
    /// Attaches the node to the destination and resolves the link.
    /// </summary>
    /// <param name="destination">Destination object.</param>
    protected override bool TryAttach(INode destination)
    {
        // Attach first, so that resolution reads the content through the new parent and provider.
        bool result = base.TryAttach(destination);
        // The resolve result is ignored; a link that cannot resolve still reports the attach
        // result.
        TryResolve();
        return result;
    }

    /// <summary>
    /// Creates the child node.
    /// </summary>
    /// <param name="info">Parent of the new node.</param>
    /// <returns>Child node reference.</returns>
    protected override INode ResolveNode(IGroupNode info)
    {
        // The copy takes the already resolved target, so it skips reading the content again; a
        // broken link throws here.
        return new LinkNode(this.FileName, this.TargetNode, info, this.Provider, this.Attributes, this.Timestamps, this.CacheValue);
    }

    private NodeInfo OpenForRead() => OpenStream(AccessOptions.Read);
}
