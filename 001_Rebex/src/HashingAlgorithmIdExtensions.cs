/*
 * Maps a hashing algorithm id to HashAlgorithm2 settings built from its digest length, and keeps
 * one zero-filled buffer of that length per id in a process-wide concurrent cache.
 */
using System.Collections.Concurrent;
using Rebex.Security.Cryptography;

internal static class HashingAlgorithmIdExtensions
{
	private static readonly ConcurrentDictionary<HashingAlgorithmId, Segment<byte>> s_emptyDigestDictionary
		= new ConcurrentDictionary<HashingAlgorithmId, Segment<byte>>();

	public static HashAlgorithm2 ToHashSettings(this HashingAlgorithmId hashingAlgorithm)
		=> new HashAlgorithm2(HashProvider.GetDigestLength(hashingAlgorithm).Value);

	/// <summary>
	/// GetOrAdd may run the factory more than once under a race, but only one buffer is stored per
	/// id and every caller gets that one.
	/// </summary>
	public static Segment<byte> GetOrCreateBuffer(this HashingAlgorithmId hashingAlgorithm)
		=> s_emptyDigestDictionary.GetOrAdd(hashingAlgorithm, (alg) => (Segment<byte>)new byte[(int)alg.ToHashSettings()]);
}
