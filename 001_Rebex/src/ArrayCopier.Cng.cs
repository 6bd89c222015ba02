using System;

internal static partial class ArrayCopier
{
	/// <summary>
	/// The value without its leading zero bytes (an unsigned big-endian number); all zeros leave an
	/// empty array.
	/// </summary>
	internal static byte[] TrimLeadingZeros(byte[] value)
	{
		int start = 0;
		while (start < value.Length && value[start] == 0)
			start++;

		if (start == 0)
			return value;

		byte[] result = new byte[value.Length - start];
		Buffer.BlockCopy(value, start, result, 0, result.Length);
		return result;
	}

	/// <summary>
	/// The value preceded by zero bytes to the given length (an unsigned big-endian number).
	/// </summary>
	internal static byte[] PadLeft(byte[] value, int length)
	{
		if (value.Length >= length)
			return value;

		byte[] result = new byte[length];
		Buffer.BlockCopy(value, 0, result, length - value.Length, value.Length);
		return result;
	}

	/// <summary>
	/// An agreed secret as an unsigned big-endian number without leading zero bytes; null stays
	/// null.
	/// </summary>
	internal static byte[] Normalize(byte[] secret)
	{
		return secret == null ? null : TrimLeadingZeros(secret);
	}

	/// <summary>
	/// A copy of count bytes of the array from offset.
	/// </summary>
	internal static byte[] Get(byte[] source, int offset, int count)
	{
		byte[] result = new byte[count];
		Buffer.BlockCopy(source, offset, result, 0, count);
		return result;
	}
}
