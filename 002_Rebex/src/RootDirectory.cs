using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Represents the root directory of a protocol, based on a used directory.
/// </summary>
internal sealed class NodeScopeProvider : AliasPathProvider
{
    /// <summary>
    /// Gets the directory this root is based on.
    /// </summary>
    public Attachment UsedDirectory => _usedDirectory;

    /// <summary>
    /// Format of the root directory name.
    /// </summary>
    public const string RootDirectoryPattern = "Directory_Root_{0}";

    /// <summary>
    /// Kept apart from the base class so UsedDirectory returns the exact instance passed in.
    /// </summary>
    private readonly Attachment _usedDirectory;

    /// <summary>
    /// Compared by reference in MapNode, so it must stay the single root instance.
    /// </summary>
    private readonly LinkedFolderNode _root;

    /// <summary>
    /// Initializes a new instance of the <see cref="NodeScopeProvider"/> class.
    /// </summary>
    /// <param name="usedDirectory">Directory to use</param>
    /// <param name="protocol">Protocol name</param>
    public NodeScopeProvider(Attachment usedDirectory, string protocol) : base(usedDirectory.Provider as INodeContainer, new PathAlias(usedDirectory.Path, (NodePath)(protocol + ":")))
    {
        // The base constructor reads usedDirectory.Provider and FullPath before this body runs, so
        // a null usedDirectory fails there with a NullReferenceException and this check is never
        // reached for it.
        if (usedDirectory == null) { throw new ArgumentNullException(nameof(usedDirectory)); }
        if (string.IsNullOrEmpty(protocol)) { throw new ArgumentException(nameof(protocol)); }

        _usedDirectory = usedDirectory;
        // The root node gets the protocol followed by the scheme separator as its alias path and
        // has no parent; MapNode returns this same instance wherever the chain reaches the
        // root.
        _root = new LinkedFolderNode(UsedDirectory, (NodePath)(protocol + PathHelpers.DriveRootSeparator), null, this);
    }

    #region Protected methods

    /// <inherited/>
    protected override Attachment GetLinkedRoot() => _root;

    /// <inherited/>
    protected override VfsNode MapNode(VfsNode node, NodePath path)
    {
        // The first thing to do is to create a sequence containing all nodes on the path.

        IEnumerable<VfsNode> sequence = VfsNodeExtensions.EnumerateSelfAndAncestors(node, AliasRootNode.Path)
                                      .Concat(CreatePathNodes(node, path));

        // Generate hierarchic structure of nodes using the sequence we just created.

        return sequence.Reverse()
                       .Zip(Enumerable.Range(0, path.PartCount()), (item, index) => new NodeAliasPair<VfsNode, NodePath>(item, path.GetSubPath(index)))
                       // Use aggregation to create a chained (nested) structure of nodes from the sequence.
                       .Aggregate(default(VfsNode), (parent, pair) => ReferenceEquals(pair.Node, _root)
                                ? _root
                                : NodeBase.WrapNode(pair.Node, pair.AliasPath, parent as Attachment, this, false));
    }

    #endregion

    #region New private methods

    /// <summary>
    /// Returns the root node when the full path of <paramref name="node" /> qualifies and is as deep as
    /// <paramref name="path" />.
    /// </summary>
    /// <param name="node">Node (file or directory).</param>
    /// <param name="path">Path to the node.</param>
    /// <returns>Coroutine representing the created nodes.</returns>
    private IEnumerable<VfsNode> CreatePathNodes(VfsNode node, NodePath path)
    {
        // Yields the root only for a path with exactly as many segments as the node's full path,
        // so the zipped chain always starts at the root; otherwise nothing is appended.
        if (!node.Path.IsRoot && path.PartCount() == node.Path.PartCount())
        {
            yield return _root;
        }
    }

    #endregion
}
