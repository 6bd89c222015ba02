/*
 * Thin static wrappers forward integer reads and writes to BinaryCodec, each advancing the
 * caller's offset by reference. WriteBuffered writes zeros by copying from one shared zero array
 * that it allocates on first use and keeps in a static field.
 */
using System;

/// <summary>
/// Helper methods for reading and writing binary values.
/// </summary>
internal static class BinaryIo
{
	private static byte[] zeroBuffer;

	public static ushort ReadUInt16(byte[] buffer, ref int offset) => BinaryCodec.ReadUInt16(buffer, ref offset);

	public static uint ReadUInt32(byte[] buffer, ref int offset) => BinaryCodec.ReadUInt32(buffer, ref offset);

	public static long ReadInt64(byte[] buffer, ref int offset) => BinaryCodec.ReadInt64(buffer, ref offset);

	public static void WriteUInt16(ushort value, byte[] buffer, ref int offset) => BinaryCodec.WriteUInt16(value, buffer, ref offset);

	public static void WriteUInt32(uint value, byte[] buffer, ref int offset) => BinaryCodec.WriteUInt32(value, buffer, ref offset);

	public static void WriteInt64(long value, byte[] buffer, ref int offset) => BinaryCodec.WriteInt64(value, buffer, ref offset);

	/// <summary>
	/// Writes <paramref name="count"/> zero bytes to the buffer and advances the offset.
	/// </summary>
	public static void WriteBuffered(int count, byte[] buffer, ref int offset)
	{
		byte[] zeros = zeroBuffer;
		if (zeros == null)
		{
			// On first use the array is sized to the request clamped to 64..1024 bytes, so a
			// request of 10 gets 64 bytes.
			zeros = new byte[Math.Max(64, Math.Min(count, 1024))];
			zeroBuffer = zeros;
		}
		else if (count > zeros.Length << 1 && zeros.Length < 1024)
		{
			// The array is regrown only when a request exceeds twice its size and it is below
			// 1024; e.g. 64 bytes followed by a request of 200 gives 200.
			zeros = new byte[Math.Min(count, 1024)];
			zeroBuffer = zeros;
		}

		// Larger requests copy in chunks: 5000 zeros from a 1024-byte array take four full copies
		// and then one of 904.
		while (count > 0)
		{
			int chunk = Math.Min(count, zeros.Length);
			Array.Copy(zeros, 0, buffer, offset, chunk);
			offset += chunk;
			count -= chunk;
		}
	}

	public static void FillBytes(byte[] data, int offset, int count, byte value) => BinaryCodec.FillBytes(data, offset, count, value);
}
