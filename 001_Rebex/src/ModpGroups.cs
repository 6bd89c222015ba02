using System;
using System.Collections.Generic;
using System.Numerics;
using Rebex.Security.Cryptography;

/// <summary>
/// The MODP Diffie-Hellman groups of RFC 2409 and RFC 3526. Each prime is
/// 2^n - 2^(n-64) - 1 + 2^64 * (floor(2^(n-130) * pi) + k), so it is computed from pi here instead
/// of being spelled out; the generator is 2.
/// </summary>
internal static class ModpGroups
{
	/// <summary>
	/// The key is the group number. Bits is the prime size, and K is the group's offset in the
	/// prime formula.
	/// </summary>
	private static readonly Dictionary<int, (int Bits, int K)> s_groups = new Dictionary<int, (int, int)>
	{
		{ 1, (768, 149686) },
		{ 2, (1024, 129093) },
		{ 5, (1536, 741804) },
		{ 14, (2048, 124476) },
		{ 15, (3072, 1690314) },
		{ 16, (4096, 240904) },
		{ 17, (6144, 929484) },
		{ 18, (8192, 4743158) },
	};

	private static readonly Dictionary<int, byte[]> s_primes = new Dictionary<int, byte[]>();

	public static DiffieHellmanParameters Get(int group)
	{
		if (!s_groups.TryGetValue(group, out var g))
			throw new NotSupportedException("Diffie-Hellman group " + group + " is not supported.");
		return new DiffieHellmanParameters { P = GetPrime(g.Bits, g.K), G = new byte[] { 2 } };
	}

	/// <summary>
	/// Sizes in the table are unique, so at most one group matches.
	/// </summary>
	public static DiffieHellmanParameters GetBySize(int bits)
	{
		foreach (var pair in s_groups)
		{
			if (pair.Value.Bits == bits)
				return Get(pair.Key);
		}
		throw new NotSupportedException("No Diffie-Hellman group has a " + bits + "-bit prime.");
	}

	public static bool IsSupportedSize(int bits)
	{
		foreach (var g in s_groups.Values)
			if (g.Bits == bits) return true;
		return false;
	}

	private static byte[] GetPrime(int bits, int k)
	{
		// The lock covers both lookup and fill, so two threads never compute the same prime at
		// once.
		lock (s_primes)
		{
			if (!s_primes.TryGetValue(bits, out var prime))
			{
				// For group 2: 2^1024 - 2^960 - 1 + 2^64 * (floor(2^894 * pi) + 129093).
				var p = BigInteger.Pow(2, bits) - BigInteger.Pow(2, bits - 64) - 1 + BigInteger.Pow(2, 64) * (PiShifted(bits - 130) + k);
				// Unsigned big-endian bytes, with no leading sign byte.
				prime = p.ToByteArray(true, true);
				s_primes[bits] = prime;
			}
			// Callers get a copy, so changing it cannot alter the cached prime.
			return (byte[])prime.Clone();
		}
	}

	/// <summary>floor(2^shift * pi), by Machin's formula pi = 16 atan(1/5) - 4 atan(1/239).</summary>
	private static BigInteger PiShifted(int shift)
	{
		// The 64 extra bits absorb the truncation of each series term before the final shift drops
		// them.
		int guard = 64;
		var one = BigInteger.One << (shift + guard);
		var pi = 16 * ArcTanInverse(5, one) - 4 * ArcTanInverse(239, one);
		return pi >> guard;
	}

	private static BigInteger ArcTanInverse(int x, BigInteger one)
	{
		BigInteger x2 = x * x;
		BigInteger term = one / x;
		BigInteger sum = term;
		// Each term is an integer division, so the loop ends once the divisor outgrows one and the
		// term becomes zero.
		for (int n = 3, sign = -1; !term.IsZero; n += 2, sign = -sign)
		{
			term /= x2;
			sum += sign * (term / n);
		}
		return sum;
	}
}
