using System;
using System.IO;
using System.Text;

/// <summary>
/// Little-endian reads and writes of the fixed-size fields of ZIP records; each call moves the
/// offset past the field.
/// </summary>
internal static class StreamReader2
{
	public static ushort ReadBinaryUInt16(byte[] array, ref int offset)
	{
		// Low byte first: the bytes 0x34, 0x12 read as 0x1234.
		ushort value = (ushort)(array[offset] | (array[offset + 1] << 8));
		offset += 2;
		return value;
	}

	public static uint ReadBinaryUInt32(byte[] array, ref int offset)
	{
		// The top byte shifts into the int's sign bit. The cast back to uint keeps all 32 bits as
		// an unsigned value.
		uint value = (uint)(array[offset] | (array[offset + 1] << 8) | (array[offset + 2] << 16) | (array[offset + 3] << 24));
		offset += 4;
		return value;
	}

	public static long ReadBinaryInt64(byte[] array, ref int offset)
	{
		uint low = ReadBinaryUInt32(array, ref offset);
		uint high = ReadBinaryUInt32(array, ref offset);
		// low is unsigned, so it zero-extends into the lower 32 bits. The high word's top bit
		// becomes the sign of the result.
		return (long)(((ulong)high << 32) | low);
	}

	public static void StoreBinaryUInt16(ushort number, byte[] array, ref int offset)
	{
		array[offset++] = (byte)number;
		array[offset++] = (byte)(number >> 8);
	}

	public static void StoreBinaryUInt32(uint number, byte[] array, ref int offset)
	{
		array[offset++] = (byte)number;
		array[offset++] = (byte)(number >> 8);
		array[offset++] = (byte)(number >> 16);
		array[offset++] = (byte)(number >> 24);
	}

	public static void StoreBinaryInt64(long number, byte[] array, ref int offset)
	{
		StoreBinaryUInt32((uint)number, array, ref offset);
		StoreBinaryUInt32((uint)((ulong)number >> 32), array, ref offset);
	}

	public static void Fill(byte[] buffer, int offset, int length, byte b)
	{
		for (int i = 0; i < length; i++)
			buffer[offset + i] = b;
	}

	public static string ReadString(byte[] buffer, ref int offset, int length, Encoding encoding)
	{
		string value = encoding.GetString(buffer, offset, length);
		// offset advances by the byte length, not by the number of characters decoded.
		offset += length;
		return value;
	}

	/// <summary>Reads until count bytes are read or the stream ends; returns the number read.</summary>
	public static int ReadFully(Stream stream, byte[] buffer, int offset, int count)
	{
		int total = 0;
		while (total < count)
		{
			int n = stream.Read(buffer, offset + total, count - total);
			// A read of zero means the stream has ended. The loop then returns a short count
			// instead of throwing.
			if (n <= 0)
				break;
			total += n;
		}
		return total;
	}
}
