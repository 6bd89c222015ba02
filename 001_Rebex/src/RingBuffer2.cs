/*
 * Fixed-size circular byte queue. Only the read position and the stored byte count are kept, and
 * the write position is computed from them. Write and Read each lock syncRoot so that these two
 * fields change together, and either copy can wrap past the end of the array.
 */
using System;

internal class RingBuffer2
{
	private readonly byte[] buffer;

	private int readPosition;

	private int count;

	private readonly object syncRoot = new object();

	public int Capacity => this.buffer.Length;

	public int FreeSpace => this.buffer.Length - this.count;

	public int Count => this.count;

	public RingBuffer2(int capacity)
	{
		this.buffer = new byte[capacity];
	}

	public void Write(byte[] data, int offset, int length)
	{
		lock (syncRoot)
		{
			// A write is all or nothing; it never overwrites unread data.
			if (length > FreeSpace)
			{
				throw new InvalidOperationException("Not enough space in the buffer.");
			}
			// With capacity 8, readPosition 5 and count 2, writing starts at index 7; a 3-byte
			// write puts 1 byte at 7 and 2 bytes at 0..1.
			int num = (readPosition + count) % buffer.Length;
			count += length;
			int num2;
			int num3;
			if (length > buffer.Length - num)
			{
				num2 = buffer.Length - num;
				num3 = length - num2;
			}
			else
			{
				num2 = length;
				num3 = 0;
			}
			Array.Copy(data, offset, buffer, num, num2);
			if (num3 > 0)
			{
				Array.Copy(data, offset + num2, buffer, 0, num3);
			}
		}
	}

	public int Read(byte[] data, int offset, int length)
	{
		lock (syncRoot)
		{
			// Returns at most the stored count, and 0 when the buffer is empty.
			length = Math.Min(length, count);
			if (length == 0)
			{
				return 0;
			}
			int num = buffer.Length - readPosition;
			if (length <= num)
			{
				Array.Copy(buffer, readPosition, data, offset, length);
				readPosition = (readPosition + length) % buffer.Length;
			}
			else
			{
				Array.Copy(buffer, readPosition, data, offset, num);
				// Wrapped read: capacity 8, readPosition 6, length 5 copies indices 6..7, then
				// 0..2, leaving readPosition at 3.
				readPosition = length - num;
				Array.Copy(buffer, 0, data, offset + num, readPosition);
			}
			count -= length;
		}
		return length;
	}
}
