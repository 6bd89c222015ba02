using System;
using System.Collections.Generic;

/// <summary>
/// Paths of nodes.
/// </summary>
internal static class NodeUtilities
{
    /// <summary>
    /// The path of the node from its chain of parents: the name of every node and, for the last
    /// one (the root), the name of its provider.
    /// </summary>
    public static NodePath ComputePath(VfsNode node)
    {
        if (node == null) { throw new ArgumentNullException(nameof(node)); }
        var names = new Stack<string>();
        for (VfsNode current = node; current != null; current = current.Parent)
        {
            names.Push(current.Parent != null ? current.Name : current.ProviderName);
        }

        return NodePath.Create(names.Pop(), names.ToArray());
    }
}
