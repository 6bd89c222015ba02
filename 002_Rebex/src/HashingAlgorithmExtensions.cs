/*
 * Maps a non-null hash provider to the descriptor for its algorithm through HashAlgorithmCache.
 */
using System;

internal static class HashingAlgorithmExtensions
{
  public static HashDescriptor ToDescriptor(this HashProvider hashingAlgorithm)
  {
    if (hashingAlgorithm == null) throw new ArgumentNullException(nameof(hashingAlgorithm));
    return HashAlgorithmCache.ToHashDescriptor(hashingAlgorithm.Algorithm);
  }
}
