/*
 * Extension helpers for VfsNode that build and cache a wrapper node chosen by node kind and wrap
 * nodes under a path and parent attachment through NodeBase.WrapNode. They also unwrap
 * ExtendedNode instances to their source or target and walk a node's parent chain.
 * ResolveMountChain builds a parent attachment for each step of a path before wrapping the node
 * under the last one. IsMounted and GetFullPath read mount state and paths from ExtendedNode where
 * the node is one.
 */
using System;
using System.Collections.Generic;

internal static class VfsNodeExtensions
{
    /// <summary>
    /// Each kind maps to a factory that takes the node, scope and name. A kind not in the table
    /// makes the lookup throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<NodeKind, Func<VfsNode, NodeScope, string, VfsNode2>> NodeFactories = new Dictionary<NodeKind, Func<VfsNode, NodeScope, string, VfsNode2>>
    {
        {
            NodeKind.File,
            (VfsNode node, NodeScope scope, string name) => new DirectoryNodeHandler(node, scope, name)
        },
        {
            NodeKind.Directory,
            (VfsNode node, NodeScope scope, string name) => new FileNode(node, scope, name)
        },
        {
            NodeKind.Link,
            delegate(VfsNode node, NodeScope scope, string name)
            {
                // A link is followed to its target and the target kind's factory is used, so a
                // link to a link passes through this entry again. The cast to DirectoryNode throws
                // InvalidCastException for any other node type.
                VfsNode target = ((DirectoryNode)node).GetResolvedTarget();
                return NodeFactories[target.Kind](node, scope, name);
            }
        }
    };

    public static TNode GetOrCreateCached<TNode>(this VfsNode node, NodeScope scope) where TNode : VfsNode2
    {
        if (node == null)
        {
            throw new ArgumentNullException("vfsNode");
        }
        // A wrapper is created only when UserData is empty and is then stored back, so later calls
        // return the same instance. If the stored or created object is not a TNode, the as casts
        // yield null.
        object cached = node.UserData;
        if (cached == null)
        {
            cached = CreateNode(node, scope) as TNode;
        }
        node.UserData = cached;
        return node.UserData as TNode;
    }

    public static TNode GetCachedFor<TNode>(this VfsNode node) where TNode : VfsNode2
    {
        // A null node yields null, and the scope comes from the provider's Tag, becoming null if
        // that Tag is not a NodeScope.
        return node?.GetOrCreateCached<TNode>(node.Provider.Tag as NodeScope);
    }

    public static VfsNode ResolveChild(this VfsNode node, NodePath path, Attachment parent)
    {
        // Passes no provider and an unresolved flag.
        return node.ResolveChildWith(path, parent, null, false);
    }

    public static VfsNode ResolveChildWith(this VfsNode node, NodePath path, Attachment parent, IVfsProvider provider, bool resolved)
    {
        if (node == null)
        {
            throw new ArgumentNullException("node");
        }
        return NodeBase.WrapNode(node, path, parent, provider, resolved);
    }

    public static VfsNode ResolveLinkTarget(this VfsNode node, VfsNode source)
    {
        NodeBase sourceFileSystem;
        if (node == null)
        {
            return null;
        }
        // A source that is not a NodeBase leaves the node as it is. Otherwise the node is
        // rewrapped under the source's path joined with its own name, with the source as parent
        // and marked resolved.
        sourceFileSystem = source as NodeBase;
        if (sourceFileSystem == null)
        {
            return node;
        }
        NodePath fullPath = sourceFileSystem.Path.Combine(node.Name);
        return NodeBase.WrapNode(node, fullPath, sourceFileSystem, null, true);
    }

    public static VfsNode GetMountSource(this VfsNode node)
    {
        if (node == null)
        {
            return null;
        }
        // A node that is not an ExtendedNode is its own source and target.
        if (!(node is ExtendedNode extended))
        {
            return node;
        }
        return extended.GetNode();
    }

    public static VfsNode GetMountTarget(this VfsNode node)
    {
        if (node == null)
        {
            return null;
        }
        if (!(node is ExtendedNode extended))
        {
            return node;
        }
        return extended.GetTarget();
    }

    private static VfsNode2 CreateNode(VfsNode node, NodeScope scope)
    {
        return NodeFactories[node.Kind](node, scope, node.Name);
    }

    public static VfsNode ResolveMountChain(this VfsNode node, NodePath path, IVfsProvider provider)
    {
        if (provider == null)
        {
            throw new ArgumentNullException("vfsProvider");
        }
        if (node == null)
        {
            return null;
        }
        // Each index below the parent path's PartCount gives a sub-path from GetSubPath, which is
        // wrapped with the previous step's attachment as its parent. The first step therefore gets
        // a null parent and each later step hangs under the one before.
        Attachment parent = null;
        NodePath parentPath = path.Parent;
        for (int i = 0; i < parentPath.PartCount(); i++)
        {
            NodePath stepPath = parentPath.GetSubPath(i);
            // The lookup is deferred into the selector. Link steps are followed to their link
            // target before use as the parent.
            Func<Attachment> resolveStep = delegate
            {
                // A node returned for the step that is not an Attachment becomes a null parent.
                VfsNode found = ((INodeQuery)provider).ExtractNode(stepPath);
                if (found.IsLink)
                {
                    found = ((DirectoryNode)found).GetResolvedTarget();
                }
                return found as Attachment;
            };
            Func<IVfsProvider> getProvider = () => provider;
            parent = (Attachment)new NodeSelector(resolveStep, getProvider).ResolveChildWith(stepPath, parent, provider, true);
        }
        // When the parent path has no parts, the node is wrapped with a null parent.
        return node.ResolveChildWith(path, parent, provider, true);
    }

    /// <summary>
    /// The start node is always yielded first, even if its path equals the stop path. The walk then
    /// ends at a null parent or at the first ancestor whose path equals the stop path, and that
    /// ancestor is not yielded. Without a stop path the root is used, so the root itself is
    /// excluded.
    /// </summary>
    public static IEnumerable<VfsNode> EnumerateSelfAndAncestors(this VfsNode node, NodePath stopPath = null)
    {
        NodePath endPath = stopPath ?? NodePath.Root;
        VfsNode current = node;
        do
        {
            yield return current;
            current = current.Parent;
        }
        while (current != null && !current.Path.Equals(endPath));
    }

    public static bool IsMounted(this VfsNode node)
    {
        ExtendedNode extended = node as ExtendedNode;
        if (extended == null)
        {
            return false;
        }
        // Mount state is a boolean extended property kept in the node's cache store under the
        // MountContext key.
        return extended.CacheStore.ReadExtendedProperty<bool>(node, "___Rebex.MountContext");
    }

    public static NodePath GetFullPath(this VfsNode node)
    {
        ExtendedNode extended = node as ExtendedNode;
        if (extended == null)
        {
            // Plain nodes have their path computed by NodeUtilities, and extended nodes report
            // their resolved path.
            return NodeUtilities.ComputePath(node);
        }
        return extended.GetResolvedPath();
    }
}
