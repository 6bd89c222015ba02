using System;
using System.Collections.Generic;
using System.Numerics;
using Rebex.Security.Cryptography;

/// <summary>
/// The finite-field Diffie-Hellman groups of TLS (RFC 7919). Each prime is
/// 2^b - 2^(b-64) + 2^64 * (floor(2^(b-130) * e) + X) - 1, so it is computed from e here instead
/// of being spelled out; the generator is 2.
/// </summary>
internal static class DhGroups
{
	private static readonly Dictionary<NamedGroup, (int Bits, int X)> s_groups = new Dictionary<NamedGroup, (int, int)>
	{
		{ NamedGroup.Ffdhe2048, (2048, 560316) },
		{ NamedGroup.Ffdhe3072, (3072, 2625351) },
		{ NamedGroup.Ffdhe4096, (4096, 5736041) },
		{ NamedGroup.Ffdhe6144, (6144, 15705020) },
		{ NamedGroup.Ffdhe8192, (8192, 10965728) },
	};

	private static readonly Dictionary<int, byte[]> s_primes = new Dictionary<int, byte[]>();

	public static bool IsKnown(NamedGroup namedGroup) => s_groups.ContainsKey(namedGroup);

	public static DiffieHellmanParameters GetParameters(NamedGroup namedGroup)
	{
		if (!s_groups.TryGetValue(namedGroup, out var g))
			throw new NotSupportedException("Named group " + namedGroup + " is no finite-field group.");
		return new DiffieHellmanParameters { P = GetPrime(g.Bits, g.X), G = new byte[] { 2 } };
	}

	private static byte[] GetPrime(int bits, int x)
	{
		lock (s_primes)
		{
			if (!s_primes.TryGetValue(bits, out var prime))
			{
				var p = BigInteger.Pow(2, bits) - BigInteger.Pow(2, bits - 64) + BigInteger.Pow(2, 64) * (EShifted(bits - 130) + x) - 1;
				prime = p.ToByteArray(true, true);
				s_primes[bits] = prime;
			}
			return (byte[])prime.Clone();
		}
	}

	/// <summary>floor(2^shift * e), by the series e = sum of 1/n!.</summary>
	private static BigInteger EShifted(int shift)
	{
		int guard = 64;
		var term = BigInteger.One << (shift + guard);
		var sum = BigInteger.Zero;
		for (int n = 1; !term.IsZero; n++)
		{
			sum += term;
			term /= n;
		}
		return sum >> guard;
	}
}
