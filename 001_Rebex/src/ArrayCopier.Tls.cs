internal static partial class ArrayCopier
{
	/// <summary>
	/// Compares count bytes of the two arrays in a time that does not depend on where they differ;
	/// false when either range is shorter than count.
	/// </summary>
	internal static bool AreEqual(byte[] first, int firstOffset, byte[] second, int secondOffset, int count)
	{
		if (first == null || second == null || first.Length - firstOffset < count || second.Length - secondOffset < count)
		{
			return false;
		}

		int difference = 0;
		for (int i = 0; i < count; i++)
		{
			difference |= first[firstOffset + i] ^ second[secondOffset + i];
		}

		return difference == 0;
	}

	/// <summary>
	/// Writes the 64-bit value in network byte order (a TLS record sequence number).
	/// </summary>
	internal static void WriteInt64(byte[] buffer, int offset, long value)
	{
		for (int i = 7; i >= 0; i--)
		{
			buffer[offset + i] = (byte)value;
			value >>= 8;
		}
	}
}
