using System;

/// <summary>
/// Circular buffer for synchronized i/o across threads.
/// </summary>
internal class RingBuffer
{
	private readonly byte[] buffer;
	private readonly int length;

	private int position;
	private int count;
	private readonly object sync = new object();

	/// <summary>
	/// Initializes a new instance of the RingBuffer class with a specified capacity.
	/// </summary>
	/// <param name="size">The capacity, in bytes, that the buffer must have.</param>
	public RingBuffer(int size)
	{
		buffer = new byte[size];
		length = size;
	}

	/// <summary>
	/// Clears the buffer.
	/// </summary>
	public void Clear()
	{
		// Data is not zeroed; resetting the indices discards it.
		lock (sync)
		{
			position = count = 0;
		}
	}

	/// <summary>Gets the buffer capacity.</summary>
	public int Capacity { get { return length; } }


	/// <summary>Gets the number of bytes free in the buffer.</summary>
	public int FreeSpace { get { return length - count; } }

	/// <summary>Gets the number of bytes used in the buffer.</summary>
	public int Count { get { return count; } }


	/// <summary>Reads data from the buffer into provided byte array.</summary>
	public int Read(byte[] data, int offset, int count)
	{
		CheckArgs(data, offset, count);
		if (count == 0) return 0;
		lock (sync)
		{
			// The request is trimmed to the stored byte count, so an empty buffer returns 0
			// instead of blocking.
			int result = count = Math.Min(count, this.count);
			while (count > 0)
			{
				// Each pass copies up to the physical end of the array; a wrapped read takes two
				// passes, e.g. size 8, position 6, 4 bytes: 2 then 2.
				var reading = Math.Min(count, length - position);
				Array.Copy(buffer, position, data, offset, reading);
				count -= reading;
				offset += reading;
				position = (position + reading) % length;
				this.count -= reading;
			}
			return result;
		}
	}

	private static void CheckArgs(byte[] data, int offset, int count)
	{
		ArgumentValidator.CheckBuffer(data, offset, count);
	}

	/// <summary>Writes byte array into the buffer.</summary>
	public void Write(byte[] data, int offset, int count)
	{
		CheckArgs(data, offset, count);
		if (count == 0) return;
		lock (sync)
		{
			// Writes are all-or-nothing; a write larger than FreeSpace throws and stores nothing.
			if (count > FreeSpace)
				throw new InvalidOperationException("Not enough space in the buffer.");
			// The write starts just past the last stored byte, e.g. size 8, position 6, count 3
			// gives 1.
			int pos = (position + this.count) % buffer.Length;
			while (count > 0)
			{
				int writing = Math.Min(count, length - pos);
				Array.Copy(data, offset, buffer, pos, writing);
				count -= writing;
				offset += writing;
				pos = (pos + writing) % length;
				this.count += writing;
			}
		}
	}

	/// <summary>Reads and removes the next byte from the buffer, or returns -1 if the buffer is empty.</summary>
	public int ReadByte()
	{
		lock (sync)
		{
			if (count == 0)
				return -1;
			// Read and Write lock on the same object, so a single byte never interleaves with a
			// block copy.
			byte nextByte = buffer[position];
			position = (position + 1) % length;
			count--;
			return nextByte;
		}
	}
}
