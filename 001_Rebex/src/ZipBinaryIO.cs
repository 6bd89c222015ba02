/*
 * Offers offset-advancing integer reads and writes on byte arrays by delegating to StreamReader2,
 * plus a chunked copy from a scratch array that every call shares through a static field.
 */
using System;
using System.Runtime.CompilerServices;

internal static class ZipBinaryIO
{
	private static byte[] temp;

	public static ushort ReadUInt16(byte[] array, ref int offset) => StreamReader2.ReadBinaryUInt16(array, ref offset);

	public static uint ReadUInt32(byte[] array, ref int offset) => StreamReader2.ReadBinaryUInt32(array, ref offset);

	public static long ReadInt64(byte[] array, ref int offset) => StreamReader2.ReadBinaryInt64(array, ref offset);

	public static void WriteUInt16(ushort number, byte[] array, ref int offset) => StreamReader2.StoreBinaryUInt16(number, array, ref offset);

	public static void WriteUInt32(uint number, byte[] array, ref int offset) => StreamReader2.StoreBinaryUInt32(number, array, ref offset);

	public static void WriteInt64(long number, byte[] array, ref int offset) => StreamReader2.StoreBinaryInt64(number, array, ref offset);

	public static void ReadBytes(int length, byte[] buffer, ref int offset)
	{
		byte[] temp = ZipBinaryIO.temp;
		if (temp == null)
		{
			// Created lazily with 64 to 1024 bytes and replaced when a request exceeds twice its
			// size while it is under 1024; a first call for 10 bytes allocates 64, and a later
			// call for 200 replaces it with 200.
			temp = new byte[Math.Max(64, Math.Min(length, 1024))];
			ZipBinaryIO.temp = temp;
		}
		else if (length > temp.Length << 1 && temp.Length < 1024)
		{
			temp = new byte[Math.Min(length, 1024)];
			ZipBinaryIO.temp = temp;
		}

		// Copies in chunks no larger than the scratch array, advancing offset by the full length.
		while (length > 0)
		{
			int count = Math.Min(length, temp.Length);
			Array.Copy(temp, 0, buffer, offset, count);
			offset += count;
			length -= count;
		}
	}

	public static void FillBytes(byte[] buffer, int offset, int length, byte b) => StreamReader2.Fill(buffer, offset, length, b);
}
