/*
 * Maps a hashing algorithm id to a descriptor sized by HashProvider.GetHashSize, and keeps one
 * zero-filled byte buffer of that size per algorithm in a static concurrent dictionary.
 */
using System.Collections.Concurrent;
using Rebex.Security.Cryptography;

internal static class HashAlgorithmCache
{
  private static readonly ConcurrentDictionary<HashingAlgorithmId, DataBuffer<byte>> HashBuffers =
      new ConcurrentDictionary<HashingAlgorithmId, DataBuffer<byte>>();

  public static HashDescriptor ToHashDescriptor(this HashingAlgorithmId algorithm) =>
      new HashDescriptor(HashProvider.GetHashSize(algorithm).Value);

  /// <summary>
  /// Under contention GetOrAdd may run the factory more than once, but every caller gets the single
  /// stored buffer.
  /// </summary>
  public static DataBuffer<byte> GetCachedHashBuffer(this HashingAlgorithmId algorithm) =>
      HashBuffers.GetOrAdd(algorithm, id => (DataBuffer<byte>)new byte[(int)ToHashDescriptor(id)]);
}
