/*
 * Streams bytes into 64-byte blocks for a 128-bit, four-word hash and adds the padding and length
 * trailer at the end. Subclasses supply only ProcessBlock, which compresses one block and adds its
 * result into stateA to stateD. Callers Reset, feed data through any number of Update calls, then
 * call ComputeHash. The partial block, its fill level and the running bit count carry state
 * between those calls.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Rebex;

internal abstract class BlockHashBase : IHashAlgorithm, IDisposable
{
	protected uint stateA;

	protected uint stateB;

	protected uint stateC;

	protected uint stateD;

	/// <summary>
	/// Scratch space for the 16 words of the block being compressed, overwritten by ProcessBlock on
	/// every call.
	/// </summary>
	protected uint[] wordBuffer;

	protected byte[] blockBuffer;

	/// <summary>
	/// Count of bytes waiting in blockBuffer. It stays within 0 to 63 after Update, because a block
	/// is compressed as soon as it fills.
	/// </summary>
	protected int bufferLength;

	protected long totalBitLength;

	protected abstract void ProcessBlock(byte[] data, int offset);

	public BlockHashBase()
	{
		wordBuffer = new uint[16];
		blockBuffer = new byte[64];
		this.Reset();
	}

	public void Reset()
	{
		stateA = 1732584193u;
		stateB = 4023233417u;
		stateC = 2562383102u;
		stateD = 271733878u;
		bufferLength = 0;
		totalBitLength = 0L;
	}

	public void Update(byte[] buffer, int offset, int count)
	{
		if (count == 0)
		{
			return;
		}

		// Message length in bits, which the length trailer in ComputeHash needs.
		totalBitLength += count << 3;

		// Tops up the pending partial block first. For example, 50 bytes buffered plus 30 new
		// ones: 14 bytes fill the block, it is compressed, and the last 16 go to the tail copy.
		if (bufferLength > 0)
		{
			int free = blockBuffer.Length - bufferLength;
			if (count < free)
			{
				Array.Copy(buffer, offset, blockBuffer, bufferLength, count);
				bufferLength += count;
				return;
			}

			Array.Copy(buffer, offset, blockBuffer, bufferLength, free);
			offset += free;
			count -= free;
			ProcessBlock(blockBuffer, 0);
			bufferLength = 0;
		}

		// Whole blocks are compressed straight from the caller's array, with no copy.
		while (count >= blockBuffer.Length)
		{
			ProcessBlock(buffer, offset);
			offset += blockBuffer.Length;
			count -= blockBuffer.Length;
		}

		if (count > 0)
		{
			Array.Copy(buffer, offset, blockBuffer, 0, count);
			bufferLength += count;
		}
	}

	public byte[] ComputeHash()
	{
		// Appends the 0x80 marker byte. The index is in range because bufferLength is at most 63
		// here.
		blockBuffer[bufferLength++] = 128;

		// Eight bytes must stay free for the bit length. If more than 56 are used, say 61, the
		// rest is zeroed and compressed, and a block of zeros then carries the length.
		if (bufferLength <= 56)
		{
			if (bufferLength < 56)
			{
				Array.Clear(blockBuffer, bufferLength, 56 - bufferLength);
			}
		}
		else
		{
			Array.Clear(blockBuffer, bufferLength, blockBuffer.Length - bufferLength);
			ProcessBlock(blockBuffer, 0);
			Array.Clear(blockBuffer, 0, 56);
		}

		WriteUInt32LittleEndian(blockBuffer, 56, (uint)totalBitLength);
		WriteUInt32LittleEndian(blockBuffer, 60, (uint)(totalBitLength >> 32));
		ProcessBlock(blockBuffer, 0);

		byte[] hash = new byte[16];
		WriteUInt32LittleEndian(hash, 0, stateA);
		WriteUInt32LittleEndian(hash, 4, stateB);
		WriteUInt32LittleEndian(hash, 8, stateC);
		WriteUInt32LittleEndian(hash, 12, stateD);
		return hash;
	}

	protected static void WriteUInt32LittleEndian(byte[] buffer, int offset, uint value)
	{
		buffer[offset] = (byte)value;
		buffer[offset + 1] = (byte)(value >> 8);
		buffer[offset + 2] = (byte)(value >> 16);
		buffer[offset + 3] = (byte)(value >> 24);
	}

	protected static uint ReadUInt32LittleEndian(byte[] buffer, int offset)
	{
		// Both branches give the little-endian value, whatever the machine's byte order.
		if (BitConverter.IsLittleEndian)
		{
			return BitConverter.ToUInt32(buffer, offset);
		}

		return (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));
	}

	public static uint RotateLeft(uint value, int bits)
	{
		return (value << bits) | (value >> (32 - bits));
	}

	public int HashSize => 128;

	public void Dispose()
	{
		this.Reset();
	}
}
