/*
 * Extension method that ties a stream to a node and content by wrapping it in NodeStream; a stream
 * that is already a NodeStream is returned unchanged, never wrapped twice.
 */
using Rebex.IO.FileSystem;
using System;
using System.IO;


internal static class StreamWrapper
{
    public static Stream WrapNodeStream(this Stream originalStream, VfsNode vfsNode, FileContent data)
    {
        if (originalStream == null) throw new ArgumentNullException(nameof(originalStream));
        if (vfsNode == null) throw new ArgumentNullException(nameof(vfsNode));

        if (!(originalStream is NodeStream))
            return new NodeStream(originalStream, data, vfsNode);

        return originalStream;
    }
}
