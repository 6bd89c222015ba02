/// <summary>
/// Byte-wise operations over buffers.
/// </summary>
internal static class BitUtils
{
	/// <summary>
	/// Writes first XOR second, byte by byte, to the output (which may be either input).
	/// </summary>
	public static void Xor(Segment<byte> first, Segment<byte> second, Segment<byte> output)
	{
		for (int i = 0; i < first.Count; i++)
		{
			output[i] = (byte)(first[i] ^ second[i]);
		}
	}
}
