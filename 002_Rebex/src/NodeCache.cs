using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;

/// <summary>
/// Cache of link nodes and of the child nodes registered under each path.
/// </summary>
internal class NodeCache
{
    /// <summary>
    /// Keys are link paths; values can be null when an added node is not an IParentNode.
    /// </summary>
    private readonly ConcurrentDictionary<INodePath, IParentNode> nodes;
    /// <summary>
    /// Children are grouped under their parent path; RemoveNode takes a node out of its bag.
    /// </summary>
    private readonly ConcurrentDictionary<INodePath, ConcurrentBag<INode>> childBags;

    /// <summary>
    /// Initializes a new instance of the NodeCache class.
    /// </summary>
    public NodeCache()
    {
        nodes = new ConcurrentDictionary<INodePath, IParentNode>();

        childBags = new ConcurrentDictionary<INodePath, ConcurrentBag<INode>>();
    }

    /// <summary>
    /// Check if the path is cached. If not, find a matching parent and returns its path and a message saying that the path is modified.
    /// </summary>
    /// <param name="path">Path to the node.</param>
    /// <returns>True, if the matching parent was found and the path is modified. Full path with replaced parent path.</returns>
    public Tuple<bool, INodePath> TryResolvePath(INodePath path)
    {
        // The shortest matching key is used, so an outer link wins over a nested one.
        var key = FindCachedParent(path); // first of the ordered parents
        // A key equal to the path itself is not a rewrite; the path is returned unchanged.
        var modified = key != null && !key.Equals(path);

        // path to the node
        var outputPath = path;

        if (modified)
        {
            // Reads TargetNode, which throws if the cached link is broken, and fails on a null
            // value stored for a non-link node.
            var realParentPath = nodes[key].TargetNode; // target of the cached link

            // create path by joining the cached path and the rest
            outputPath = INodePath.Combine(realParentPath.FullPath, path.Segments.Skip(key.GetSegmentCount()).ToArray());
        }

        // Example: with a link /a pointing to /x, the path /a/b/c gives (true, /x/b/c).
        return Tuple.Create(modified, outputPath);
    }

    /// <summary>
    /// Find a cached node, which is a parent of the searched path. In case of multiple matches, return the one with fewest components.
    /// </summary>
    /// <param name="path">Path to find a parent for.</param>
    /// <returns>Path to a parent, if found.</returns>
    private INodePath FindCachedParent(INodePath path) => nodes.Keys.Where(path.IsChildOf).OrderBy(p => p.GetSegmentCount()).FirstOrDefault();

    /// <summary>
    /// Cache update. If the cached node has a different string key as the new node object, the original node is removed and new one is added.
    /// </summary>
    public void ReplaceNode(INode original, INodePath oldPath, INode replacement)
    {
        // Nodes that are not links were never kept as links, so nothing is replaced.
        if (!original.IsMountPoint)
            return;

        // remove the original link
        nodes.TryRemove(oldPath, out _);

        // add replacement on proper position
        nodes.TryAdd(replacement.FullPath, replacement as IParentNode);
    }

    /// <summary>
    /// Adds to the cache with no previous-value check.
    /// </summary>
    /// <param name="node">Node to store in the cache.</param>
    public void AddNode(INode node)
    {
        // TryAdd keeps an existing entry for the same path; the child bag is updated anyway.
        nodes.TryAdd(node.FullPath, node as IParentNode);
        GenerateNodesCache(node);
    }

    #region Nodes cache

    /// <summary>
    /// Register the node in the cache container of its parent path.
    /// </summary>
    /// <param name="node">Node to register.</param>
    private void GenerateNodesCache(INode node)
    {
        // The bag key is the parent path, matching what GetChildren looks up by.
        INodePath parent = node.FullPath.Parent;

        // Two threads can each make a new bag here; the merge below joins them.
        ConcurrentBag<INode> bag;
        // When a bag exists, the node is added to the stored bag at once, before AddOrUpdate.
        if (!childBags.TryGetValue(parent, out bag))
            bag = new ConcurrentBag<INode>();

        // add the node to the bag
        bag.Add(node);

        // store the bag, or merge it with the stored one
        childBags.AddOrUpdate(parent, bag, (p, b) => new ConcurrentBag<INode>(b.Union(bag)));
    }

    /// <summary>
    /// Get a cached node by path as a key.
    /// </summary>
    /// <param name="path">Path to the node.</param>
    /// <returns>Node if found.</returns>
    public INode GetNode(INodePath path)
    {
        // Missing paths and null values both give null.
        IParentNode node;
        nodes.TryGetValue(path, out node);
        return node;
    }

    /// <summary>
    /// Delete node from the cache.
    /// </summary>
    /// <param name="node">Node to delete.</param>
    public void RemoveNode(INode node)
    {
        // The link entry is removed, and the node leaves its parent's child bag.
        nodes.TryRemove(node.FullPath, out _);
        childBags.AddOrUpdate(node.FullPath.Parent, new ConcurrentBag<INode>(), (p, b) => new ConcurrentBag<INode>(b.Where(child => !child.FullPath.Equals(node.FullPath))));
    }

    /// <summary>
    /// Check if a given node has been cached.
    /// </summary>
    /// <param name="path">Path to match the cached node.</param>
    /// <returns>True if the node has been cached, false otherwise.</returns>
    public bool ContainsPath(INodePath path) => nodes.ContainsKey(path);

    /// <summary>
    /// Get all cached child nodes for a given parent node.
    /// </summary>
    /// <param name="parentNode">The parent node.</param>
    /// <returns>Collection of nodes. Empty collection if none are found.</returns>
    public IEnumerable<INode> GetChildren(INode parentNode)
    {
        // The stored bag is returned live, so nodes added later can show up while a caller
        // enumerates.
        if (childBags.TryGetValue(parentNode.FullPath, out var bag))
            return bag;

        return Enumerable.Empty<INode>();
    }

    #endregion
}
