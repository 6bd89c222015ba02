using System.Buffers.Binary;

internal static partial class ArrayCopier
{
	/// <summary>
	/// Reads four bytes at the offset as a little-endian word (the ChaCha20 key and nonce words,
	/// RFC 8439 section 2.3).
	/// </summary>
	internal static uint ReadUInt32LittleEndian(byte[] buffer, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(new System.ReadOnlySpan<byte>(buffer, offset, 4));

	/// <summary>
	/// Writes the value little-endian into four bytes at the offset (a ChaCha20 key stream word).
	/// </summary>
	internal static void WriteInt32LittleEndian(int value, byte[] buffer, int offset) => BinaryPrimitives.WriteInt32LittleEndian(new System.Span<byte>(buffer, offset, 4), value);

	/// <summary>
	/// Writes count bytes of input XOR key stream to the output.
	/// </summary>
	internal static void Xor(byte[] input, int inputOffset, byte[] keyStream, int keyStreamOffset, byte[] output, int outputOffset, int count)
	{
		for (int i = 0; i < count; i++)
		{
			output[outputOffset + i] = (byte)(input[inputOffset + i] ^ keyStream[keyStreamOffset + i]);
		}
	}
}
