using System;
using System.Collections.Generic;

/// <summary>
/// Contains shortcut extensions methods for <see cref="NodePath"/> and <see cref="VfsNode" />.
/// </summary>
internal static class NodeUtilities
{
    /// <summary>
    /// Gets a <see cref="NodePath" /> of the <paramref name="node"/>.
    /// </summary>
    /// <remarks>
    /// The path is built from the <see cref="VfsNode.Name"/> of every node in the chain and the
    /// <see cref="VfsNode.ProviderName"/> of the last one.
    /// </remarks>
    /// <param name="node">Source node.</param>
    /// <exception cref="ArgumentNullException"><paramref name="node"/> is <b>null</b>.</exception>
    public static NodePath ComputePath(this VfsNode node)
    {
        // Walks Parent to its end. A cycle in that chain would never end.
        if (node == null) { throw new ArgumentNullException(nameof(node)); }
        var names = new Stack<string>();
        for (VfsNode current = node; current != null; current = current.Parent)
        {
            // Every link gives its Name; only the last one reached gives its ProviderName.
            names.Push(current.Parent != null ? current.Name : current.ProviderName);
        }

        // The last name pushed (the end of the chain) becomes the first argument; the rest follow
        // in reverse order of the walk, starting from node.
        return NodePath.Create(names.Pop(), names.ToArray());
    }
}
