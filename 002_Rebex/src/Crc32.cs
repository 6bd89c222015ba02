/*
 * Computes a reflected, table-driven 32-bit CRC as a HashAlgorithm: crc starts at all ones, each
 * byte is folded in low bits first, and Checksum exposes the inverted register. Bytes can come
 * from arrays, whole streams or length-limited stream parts, and all of them reach HashCore.
 * HashFinal and Finish2 encode the current Checksum without resetting crc, so more data can still
 * be added afterward.
 */
using System;
using System.Security.Cryptography;
using System.IO;

internal sealed class Crc32 : HashAlgorithm, IHashAlgorithm
{
	private static readonly uint[] table;
	private uint crc;

	static Crc32()
	{
		uint[] entries = new uint[256];

		for (int index = 0; index < 256; index++)
		{
			uint value = (uint)index;
			for (int bit = 0; bit < 8; bit++)
			{
				uint lowBit = value & 1u;
				value >>= 1;

				if (lowBit != 0)
				{
					value ^= 3988292384u;
				}
			}

			entries[index] = value;
		}

		table = entries;
	}

	public Crc32() => Initialize();

	/// <summary>
	/// Setting stores the inverse of the low 32 bits, so a saved Checksum can be restored and then
	/// continued; right after Initialize it reads 0.
	/// </summary>
	public long Checksum { get => ~crc; set => crc = ~(uint)value; }

	public override int HashSize => 32;

	public byte[] Finish2() => HashFinal();

	public override void Initialize() => crc = uint.MaxValue;

	public void UpdateByte(byte value)
	{
		crc = crc >> 8 ^ table[value ^ (int)crc & 255];
	}

	public void Update(byte[] buffer, int offset, int count) => HashCore(buffer, offset, count);

	public void AddBytes(byte[] buffer) => Update(buffer, 0, buffer.Length);

	public void AddStream(Stream stream)
	{
		byte[] buffer = new byte[1024];

		while (true)
		{
			var read = stream.Read(buffer, 0, buffer.Length);
			if (read == 0)
			{
				break;
			}

			Update(buffer, 0, read);
		}
	}

	/// <summary>
	/// Stops after length bytes or at the end of the stream, whichever comes first; a length of 0
	/// or less reads nothing.
	/// </summary>
	public void AddStreamPart(Stream stream, long length)
	{
		byte[] buffer = new byte[1024];

		while (length > 0)
		{
			int chunk = (int)Math.Min(length, buffer.Length);

			int read = stream.Read(buffer, 0, chunk);

			if (read == 0)
			{
				break;
			}

			length -= read;
			Update(buffer, 0, read);
		}
	}

	public void Reset() => Initialize();

	protected override void HashCore(byte[] data, int offset, int count)
	{
		for (int i = 0; i < count; i++)
		{
			crc = crc >> 8 ^ table[data[offset++] ^ (int)crc & 255];
		}
	}

	protected override byte[] HashFinal()
	{
		byte[] result = new byte[4];

		long checksum = Checksum;
		BufferUtil.dcq(result, 0, (int)checksum);
		return result;
	}
}
