using System;
using System.Numerics;

/// <summary>
/// Reduces multi-word numbers (little-endian words) by a modulus, as Poly1305 reduces its
/// accumulator modulo 2^130 - 5.
/// </summary>
internal static class ModularReducer
{
	/// <summary>
	/// value = value mod modulus, in place: length gives the words of value in use and comes back
	/// as the words of the remainder. Where a quotient array is given, the quotient is written to
	/// it; quotientLength is its word count.
	/// </summary>
	public static void Reduce(uint[] value, ref int length, uint[] modulus, int modulusLength, uint[] quotient, out int quotientLength)
	{
		BigInteger dividend = ToInteger(value, length);
		BigInteger divisor = ToInteger(modulus, modulusLength);
		BigInteger q = BigInteger.DivRem(dividend, divisor, out BigInteger remainder);

		Array.Clear(value, 0, length);
		length = FromInteger(remainder, value);
		quotientLength = quotient != null ? FromInteger(q, quotient) : WordCount(q);
	}

	private static BigInteger ToInteger(uint[] words, int length)
	{
		byte[] bytes = new byte[length * 4];
		for (int i = 0; i < bytes.Length; i++)
			bytes[i] = (byte)(words[i / 4] >> (8 * (i % 4)));
		return new BigInteger(bytes, isUnsigned: true);
	}

	private static int FromInteger(BigInteger number, uint[] words)
	{
		byte[] bytes = number.ToByteArray(isUnsigned: true);
		int count = WordCount(number);
		Array.Clear(words, 0, count);
		for (int i = 0; i < bytes.Length && !number.IsZero; i++)
			words[i / 4] |= (uint)bytes[i] << (8 * (i % 4));
		return count;
	}

	private static int WordCount(BigInteger number) => number.IsZero ? 0 : (int)((number.GetBitLength() + 31) / 32);
}
