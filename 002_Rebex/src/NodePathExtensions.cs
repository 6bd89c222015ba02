using System;
using System.Collections.Generic;

/// <summary>
/// Contains shortcut extensions methods for <see cref="INodePath"/> and <see cref="INode" />.
/// </summary>
internal static class NodePathExtensions
{
    /// <summary>
    /// Gets a <see cref="INodePath" /> of the <paramref name="node"/>.
    /// </summary>
    /// <remarks>
    /// The path is built from the <see cref="INode.FileName"/> of every node in the chain and the
    /// <see cref="INode.DisplayName"/> of the last one.
    /// </remarks>
    /// <param name="node">Source node.</param>
    /// <exception cref="ArgumentNullException"><paramref name="node"/> is <b>null</b>.</exception>
    public static INodePath GetNodePath(this INode node)
    {
        // Walks NextSibling to its end. A cycle in that chain would never end.
        if (node == null) { throw new ArgumentNullException(nameof(node)); }
        var names = new Stack<string>();
        for (INode current = node; current != null; current = current.NextSibling)
        {
            // Every link gives its FileName; only the last one reached gives its DisplayName.
            names.Push(current.NextSibling != null ? current.FileName : current.DisplayName);
        }

        // The last name pushed (the end of the chain) becomes the first argument; the rest follow
        // in reverse order of the walk, starting from node.
        return INodePath.Create(names.Pop(), names.ToArray());
    }
}
