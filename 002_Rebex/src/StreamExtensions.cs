/*
 * Wraps a stream in a NodeWriter bound to the given node's backend, rejecting a null node.
 */
using System;
using System.IO;

internal static class StreamExtensions
{
  internal static Stream ToNodeStream( this Stream stream, VfsNode node )
  {
    if( node == null )
      throw new ArgumentNullException( "node" );

    return NodeWriter.Open( stream, node.GetBackend(), null );
  }
}
