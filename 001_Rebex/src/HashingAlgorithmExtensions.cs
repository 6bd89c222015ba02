/*
 * Turns a HashProvider into HashAlgorithm2 settings through its algorithm id; a null provider is
 * rejected.
 */
using System;
using Rebex.Security.Cryptography;

internal static class HashingAlgorithmExtensions
{
	public static HashAlgorithm2 ToHashingSettings(this HashProvider hashingAlgorithm)
	{
		if (hashingAlgorithm == null)
			throw new ArgumentNullException(nameof(hashingAlgorithm));

		return hashingAlgorithm.AlgorithmId.ToHashSettings();
	}
}
