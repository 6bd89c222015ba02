using System;
using System.Collections.Generic;

/// <summary>
/// Extension helpers that attach source descriptors to virtual file system nodes and walk, resolve
/// and mount node chains.
/// </summary>
static class VfsNodeExtensions
{
    /// <summary>
    /// Maps a node kind to the factory for its descriptor; a kind with no entry makes the lookup
    /// throw KeyNotFoundException.
    /// </summary>
    readonly static Dictionary<SearchScope, Func<INode, ReadOnlyFileSystem, string, VfsNode>> NodeFactories
        = new Dictionary<SearchScope, Func<INode, ReadOnlyFileSystem, string, VfsNode>>
        {
            [SearchScope.tmz] = (node, mount, id) => new DirectoryNode(node, mount, id),
            [SearchScope.tmy] = (node, mount, id) => new FileNode(node, mount, id),
            [SearchScope.tna] = (node, mount, id) =>
            {
                // A link takes the descriptor type of its resolved target while keeping the link
                // node, mount and id; a link whose target is again a link recurses through this
                // same table.
                INode target = ((IParentNode) node).ResolveTarget();

                // NodeFactories is read when the lambda runs, not at initialization, so this
                // self-reference is valid.
                return NodeFactories[target.Kind](node, mount, id);
            }
        };


    /// <summary>
    ///     Gets an <see cref="VfsNode"/> object with info about the physical source of the
    ///     specified <see cref="INode"/>, creating and caching it on first use.
    /// </summary>
    /// <typeparam name="T">
    ///     Type of <see cref="VfsNode"/> expected.
    /// </typeparam>
    /// <param name="vfsNode">
    ///     The <see cref="INode"/> to get source info object for.
    /// </param>
    /// <param name="fileSystem">
    ///     The file system the source info object is created for.
    /// </param>
    /// <returns>
    ///     The <see cref="VfsNode"/> with info about the physical source of the
    ///     <paramref name="vfsNode"/>, or <c>null</c> if it is not of type <typeparamref name="T"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="vfsNode"/> is <c>null</c>.
    /// </exception>
    public static T GetOrCreateCache<T>(this INode vfsNode, ReadOnlyFileSystem fileSystem) where T : VfsNode
    {
        if (vfsNode == null)
            throw new ArgumentNullException(nameof(vfsNode));

        // A cache is built only while the slot is null, so if the created descriptor is not a T,
        // null is stored and creation runs again on the next call.
        if (vfsNode.CacheValue == null)
            vfsNode.CacheValue = CreateCache(vfsNode, fileSystem) as T;

        // Cast again because an earlier call may have cached a descriptor of another type; such a
        // value yields null rather than throwing.
        return vfsNode.CacheValue as T;
    }

    /// <remarks>
    ///     Uses the file system held by the node's provider.
    ///     Returns the default value if <paramref name="node"/> is <c>null</c>.
    /// </remarks>
    public static T GetProviderCache<T>(this INode node) where T : VfsNode
    {
        if (node is null)
            return default;

        // If the provider's tag is not a ReadOnlyFileSystem, null is passed through as the file
        // system.
        return GetOrCreateCache<T>(node, node.Provider.Tag as ReadOnlyFileSystem);
    }

    public static INode CreateNode(this INode node, INodePath path, IGroupNode parent) => CreateChild(node, path, parent, null, false);

    public static INode CreateChild(this INode node, INodePath path, IGroupNode parent, IDocument provider, bool deep)
    {
        if (node == null)
            throw new ArgumentNullException(nameof(node));

        return VfsNodeBase.CreateChecked(node, path, parent, provider, deep);
    }

    public static INode ResolveRelative(this INode node, INode other)
    {
        if (node is null)
            return null;

        // Anything that is not a VfsNodeBase leaves the node unresolved and returns it unchanged.
        if (!(other is VfsNodeBase target))
            return node;

        INodePath path = target.FullPath.efk(node.FileName);

        return VfsNodeBase.CreateChecked(node, path, target, null, true);
    }

    /// <summary>
    ///     Returns the target node of the specified <see cref="INode"/> if it is
    ///     an <see cref="INodeBuilder"/>; otherwise the node itself.
    /// </summary>
    /// <param name="node">
    ///     The <see cref="INode"/> to get the target for.
    /// </param>
    public static INode GetPrimaryLinkTarget(this INode node)
        => node is INodeBuilder linkNode ? linkNode.GetTargetNode() : node;

    /// <summary>
    ///     Returns the base node of the specified <see cref="INode"/> if it is
    ///     an <see cref="INodeBuilder"/>; otherwise the node itself.
    /// </summary>
    /// <param name="node">
    ///     The <see cref="INode"/> to get the base node for.
    /// </param>
    public static INode GetSecondaryLinkTarget(this INode node)
        => node is INodeBuilder linkNode ? linkNode.GetBaseNode() : node;

    /// <summary>
    /// The node's own file name serves as the descriptor id.
    /// </summary>
    static VfsNode CreateCache(INode node, ReadOnlyFileSystem fileSystem)
        => NodeFactories[node.Kind]( node, fileSystem, node.FileName);

    /// <summary>
    ///     Builds a chain of lazily resolved directories for each part of
    ///     <paramref name="path"/> and places <paramref name="node"/> at its end.
    /// </summary>
    /// <param name="path">
    ///     A <see cref="INodePath"/> describing where the
    ///     <paramref name="node"/> is placed in the file system tree.
    /// </param>
    /// <param name="vfsProvider">
    ///     The <see cref="IDocument"/> the directories are resolved from.
    /// </param>
    /// <returns>
    ///     The created node, or <c>null</c> if <paramref name="node"/> is <c>null</c>.
    /// </returns>
    public static INode ResolveMountChain(this INode node, INodePath path, IDocument vfsProvider)
    {
        if (vfsProvider == null)
            throw new ArgumentNullException(nameof(vfsProvider));

        if (node == null)
            return null;

        IGroupNode target = null;

        // Creates one lazy directory per path part, each parented to the previous one, so the last
        // one becomes the parent of the node.
        for (int index = 0; index < path.vbt.efi(); index++)
        {
            // Copies the loop variable so the ResolveParent closure keeps the part for this
            // iteration.
            int i = index;
            INodePath subPath = path.vbt.efj(i);

            target = (IGroupNode) CreateChild(
                new LazyDirectory(ResolveParent, () => vfsProvider),
                subPath,
                target,
                vfsProvider,
                true);

            // Runs only when the lazy directory is resolved; a mount point is replaced by its
            // target so the chain continues into the mounted tree, and a result that is not a
            // group becomes null.
            IGroupNode ResolveParent()
            {
                INode result = ((INodeResolver) vfsProvider).SelectNode(subPath);

                if (result.IsMountPoint)
                    result = ((IParentNode) result).ResolveTarget();

                return result as IGroupNode;
            }
        }

        return CreateChild(node, path, target, vfsProvider, true);
    }

    /// <summary>
    ///     Enumerates this node followed by the nodes reached through
    ///     <see cref="INode.Parent"/>.
    /// </summary>
    /// <param name="node">
    ///     The first node returned.
    /// </param>
    /// <param name="endPath">
    ///     Optional path to end iteration at; the node on this path is not returned.
    ///     The root path is used if not specified.
    /// </param>
    public static IEnumerable<INode> EnumerateSelfAndAncestors(this INode node, INodePath endPath = null)
    {
        // Iteration stops at the first ancestor whose full path equals this path; without an end
        // path it stops at the root path.
        INodePath target = endPath ?? INodePath.ess;

        INode current = node;

        // The start node is always yielded, even when its own path equals the end path.
        yield return current;

        for (current = current.Parent; current != null; current = current.Parent)
        {
            if (current.FullPath.Equals(target))
                yield break;

            yield return current;
        }
    }

    /// <summary>
    /// Only link nodes can carry the mount context flag, read from the link target's properties.
    /// </summary>
    public static bool IsMountContext(this INode node)
        => node is INodeBuilder linkNode
        && linkNode.LinkTarget.GetValue<bool>(node, "___Rebex.MountContext");

    public static INodePath GetNodePath(this INode node)
    {
        return node is INodeBuilder linkNode
            ? linkNode.ResolveFullPath()
            : NodePathExtensions.GetNodePath(node);
    }
}
