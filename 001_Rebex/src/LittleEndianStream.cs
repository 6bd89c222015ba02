/*
 * Reads and writes little-endian integers and fixed-length strings through a scratch buffer
 * inherited from ArchiveStreamBase, and searches backwards for a four-byte signature. Every method
 * overwrites that buffer, so bytes left in it last only until the next call.
 */
using System;
using System.IO;
using System.Text;

internal class LittleEndianStream : ArchiveStreamBase
{
	public LittleEndianStream(Stream stream, bool leaveOpen)
		: base(stream, leaveOpen)
	{
		buffer = new byte[8];
	}

	public ushort ReadUInt16()
	{
		ReadBuffer(2);
		return (ushort)(buffer[0] | buffer[1] << 8);
	}

	public uint ReadUInt32()
	{
		ReadBuffer(4);
		// The lowest byte comes first: bytes 78 56 34 12 yield 0x12345678.
		return buffer[0] | (uint)buffer[1] << 8 | (uint)buffer[2] << 16 | (uint)buffer[3] << 24;
	}

	public long ReadInt64()
	{
		// C# evaluates operands left to right, so the first four bytes form the low half, and the
		// uint widens without sign extension.
		return ReadUInt32() | (long)ReadUInt32() << 32;
	}

	public void WriteUInt16(ushort value)
	{
		buffer[0] = (byte)value;
		buffer[1] = (byte)(value >> 8);
		Write(buffer, 0, 2);
	}

	public void WriteUInt32(uint value)
	{
		buffer[0] = (byte)value;
		buffer[1] = (byte)(value >> 8);
		buffer[2] = (byte)(value >> 16);
		buffer[3] = (byte)(value >> 24);
		Write(buffer, 0, 4);
	}

	public void WriteInt64(long value)
	{
		buffer[0] = (byte)value;
		buffer[1] = (byte)(value >> 8);
		buffer[2] = (byte)(value >> 16);
		buffer[3] = (byte)(value >> 24);
		buffer[4] = (byte)(value >> 32);
		buffer[5] = (byte)(value >> 40);
		buffer[6] = (byte)(value >> 48);
		buffer[7] = (byte)(value >> 56);
		Write(buffer, 0, 8);
	}

	public string ReadStringWithBytes(out byte[] bytes, int length, Encoding encoding)
	{
		if (length == 0)
		{
			bytes = null;
			return string.Empty;
		}
		bytes = new byte[length];
		ReadExactly(bytes, 0, length);
		return encoding.GetString(bytes, 0, length);
	}

	public string ReadString(int length, Encoding encoding)
	{
		if (length == 0)
		{
			return string.Empty;
		}
		if (buffer.Length < length)
		{
			buffer = new byte[length];
		}
		ReadExactly(buffer, 0, length);
		return encoding.GetString(buffer, 0, length);
	}

	/// <summary>
	/// Checks the word at position first, then reads chunks of up to the buffer size moving
	/// backward, covering at most maxLength bytes and stopping at offset zero. Each byte walked
	/// from a chunk's end becomes value's low byte, so value holds the little-endian word starting
	/// there. Example: position 200 with the signature at 100 gives one chunk 0..199, a match at
	/// index 100, a return of 100 and a stream left at 104; no match returns -1.
	/// </summary>
	public long FindSignature(uint signature, long position, long maxLength)
	{
		Seek(position, SeekOrigin.Begin);
		uint value = ReadUInt32();
		if (signature == value)
		{
			return position;
		}
		if (buffer.Length < 65280)
		{
			buffer = new byte[65280];
		}
		while (maxLength > 0)
		{
			long count = Math.Min((long)buffer.Length, maxLength);
			if (position <= count)
			{
				count = position;
				position = 0L;
				maxLength = 0L;
			}
			else
			{
				position -= count;
				maxLength -= count;
			}
			Seek(position, SeekOrigin.Begin);
			ReadBuffer((int)count);
			for (int index = (int)(count - 1); index >= 0; index--)
			{
				value <<= 8;
				value |= buffer[index];
				if (signature == value)
				{
					position += index;
					Seek(position + 4, SeekOrigin.Begin);
					return position;
				}
			}
		}
		return -1L;
	}
}
