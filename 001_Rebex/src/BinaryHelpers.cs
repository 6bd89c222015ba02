/*
 * Static helpers for TLS byte handling: big-endian reads, random filling from a shared pool,
 * counting bytes after leading zeros, and comparing arrays. The random pool is created once by the
 * nested class's static constructor and is shared by every caller.
 */
using System;

internal abstract class BinaryHelpers
{
	/// <summary>
	/// Holds 1024 random bytes; bufferPosition counts how many of them are still unused, so 0 means
	/// the pool must be refilled.
	/// </summary>
	private static class RandomPool
	{
		public static System.Security.Cryptography.RandomNumberGenerator Rng;

		public static byte[] randomBuffer;

		public static int bufferPosition;

		static RandomPool()
		{
			Rng = ConfigWarnings.CreateRandomNumberGenerator();
			randomBuffer = new byte[1024];
			bufferPosition = 0;
		}
	}

	private BinaryHelpers()
	{
	}

	public static uint ReadUInt32BigEndian(byte[] data, int offset)
	{
		// The byte at offset is the most significant, so {1,0,0,2} gives 16777218.
		return ((uint)data[offset] << 24) + ((uint)data[offset + 1] << 16) + ((uint)data[offset + 2] << 8) + data[offset + 3];
	}

	public static void FillRandomBytes(byte[] data, int offset, int length)
	{
		// Locking on the shared generator serializes use of the single pool, so callers never take
		// the same bytes or race on bufferPosition.
		lock (RandomPool.Rng)
		{
			while (length > 0)
			{
				if (RandomPool.bufferPosition == 0)
				{
					RandomPool.Rng.GetBytes(RandomPool.randomBuffer);
					RandomPool.bufferPosition = 1024;
				}
				int num = length;
				if (num > RandomPool.bufferPosition)
				{
					num = RandomPool.bufferPosition;
				}
				// Unused bytes sit at the end of the pool: after 100 bytes are taken,
				// bufferPosition is 924 and the next copy starts at index 100.
				Array.Copy(RandomPool.randomBuffer, 1024 - RandomPool.bufferPosition, data, offset, num);
				length = length - num;
				offset = offset + num;
				RandomPool.bufferPosition = RandomPool.bufferPosition - num;
			}
		}
	}

	/// <summary>
	/// Returns the length left after skipping leading zero bytes, e.g. {0,0,5,7} gives 2; null or
	/// all zeros gives 0.
	/// </summary>
	public static int GetPaddingLength(byte[] data)
	{
		if (data == null)
		{
			return 0;
		}
		int result = data.Length;
		int index = 0;
		while (index < data.Length && data[index] == 0)
		{
			result--;
			index++;
		}
		return result;
	}

	public static bool ArrayEquals(byte[] first, byte[] second)
	{
		// Two null arrays also count as unequal.
		if (first == null || second == null)
		{
			return false;
		}
		if (first.Length != second.Length)
		{
			return false;
		}
		for (int i = 0; i < first.Length; i++)
		{
			if (first[i] != second[i])
			{
				return false;
			}
		}
		return true;
	}
}
