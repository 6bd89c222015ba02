/*
 * Computes a reflected, table-driven 32-bit CRC that can be fed single bytes, arrays or streams,
 * and also works as a HashAlgorithm. The register starts at all ones, and Checksum, HashFinal and
 * ComputeHash report its complement. HashFinal does not reset the register, so more data can
 * follow a readout. Setting Checksum stores the complement back, so a saved checksum resumes the
 * computation.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal sealed class Crc32 : HashAlgorithm, IHashAlgorithm, IDisposable
{
	private static readonly uint[] table;

	private uint crc;

	public long Checksum
	{
		get
		{
			// ~crc is a uint, so the widened result always lies in 0..uint.MaxValue and is never
			// negative.
			return ~crc;
		}
		set
		{
			crc = (uint)(~value);
		}
	}

	public override int HashSize
	{
		get
		{
			return 32;
		}
	}

	static Crc32()
	{
		uint[] array = new uint[256];
		for (int i = 0; i < 256; i++)
		{
			uint num = (uint)i;
			for (int j = 0; j < 8; j++)
			{
				uint num2 = num & 1u;
				num >>= 1;
				if (num2 != 0u)
				{
					num ^= 3988292384u;
				}
			}
			array[i] = num;
		}
		table = array;
	}

	public Crc32()
	{
		Initialize();
	}

	public byte[] ComputeHash()
	{
		return HashFinal();
	}

	public override void Initialize()
	{
		crc = uint.MaxValue;
	}

	public void UpdateByte(byte value)
	{
		crc = (crc >> 8 ^ table[value ^ (int)crc & 255]);
	}

	public void Update(byte[] buffer, int offset, int count)
	{
		HashCore(buffer, offset, count);
	}

	public void AppendBytes(byte[] buffer)
	{
		Update(buffer, 0, buffer.Length);
	}

	public void AppendStream(Stream stream)
	{
		byte[] array = new byte[1024];
		while (true)
		{
			int num = stream.Read(array, 0, array.Length);
			if (num == 0)
			{
				break;
			}
			Update(array, 0, num);
		}
	}

	/// <summary>
	/// Stops after length bytes or at end of stream, whichever comes first. For length 2500 it
	/// reads 1024, 1024 and then 452 bytes, and a shorter stream ends the loop early without an
	/// error.
	/// </summary>
	public void AppendStreamPart(Stream stream, long length)
	{
		byte[] array = new byte[1024];
		while (length > 0)
		{
			int num = (int)Math.Min(length, (long)array.Length);
			num = stream.Read(array, 0, num);
			if (num == 0)
			{
				break;
			}
			Update(array, 0, num);
			length -= num;
		}
	}

	public void Reset()
	{
		Initialize();
	}

	protected override void HashCore(byte[] data, int offset, int count)
	{
		for (int num = 0; num < count; num = checked(num + 1))
		{
			crc = (crc >> 8 ^ table[data[offset++] ^ (int)crc & 255]);
		}
	}

	protected override byte[] HashFinal()
	{
		byte[] array = new byte[4];
		long num = this.Checksum;
		ArrayCopier.WriteInt32(array, 0, (int)num);
		return array;
	}
}
