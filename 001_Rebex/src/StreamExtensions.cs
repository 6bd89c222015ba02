using System;
using System.IO;

internal static class StreamExtensions
{
    internal static Stream WrapWithNode(this Stream stream, VfsNode2 node)
    {
        // Only the node is checked; the stream goes to StreamWrapper.WrapNodeStream as given.
        if (node is null) throw new ArgumentNullException(nameof(node));

        return StreamWrapper.WrapNodeStream(stream, node.GetVfsNode(), null);
    }
}
