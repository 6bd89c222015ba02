/// <summary>
/// A link node: it points at a target node, which may be a link again.
/// </summary>
internal interface DirectoryNode : VfsNode
{
    VfsNode ResolvedTarget { get; }

    /// <summary>
    /// The node at the end of the chain of links.
    /// </summary>
    VfsNode GetResolvedTarget();

    /// <summary>
    /// The target, or an error result when it is unavailable.
    /// </summary>
    NodeResult ResolveTargetNode();

    /// <summary>
    /// Follows the chain of links to its end, or returns an error result.
    /// </summary>
    NodeResult FollowRedirects();
}
