/*
 * Presents a window of a given length that starts where the inner stream stood at construction, or
 * at zero if it cannot seek, and tracks a position relative to that window. Reads are cut off at
 * the window end, and Begin or End seeks are shifted into inner-stream offsets.
 */
using System;
using System.IO;

internal class OffsetStream : NonClosingStream
{
	private long start;

	private long position;

	private long length;

	public override long Position
	{
		get
		{
			return position;
		}
		set
		{
			base.Position = start + value;
			position = value;
		}
	}

	public override long Length => length;

	private long Remaining
	{
		get
		{
			if (position < 0 || position >= length)
			{
				return 0L;
			}
			return length - position;
		}
	}

	public OffsetStream(Stream stream, long length, bool leaveOpen)
		: base(stream, leaveOpen)
	{
		if (stream.CanSeek)
		{
			start = stream.Position;
		}
		this.length = length;
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		long remaining = Remaining;
		if (count > remaining)
		{
			count = (int)remaining;
		}
		if (count == 0)
		{
			return 0;
		}
		int read = base.Read(buffer, offset, count);
		position += read;
		return read;
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		if (origin == SeekOrigin.Begin)
		{
			offset = start + offset;
		}
		else if (origin == SeekOrigin.End)
		{
			// Example: with start 500 and length 100, an offset of -10 seeks the inner stream to
			// 590, which sets position to 90.
			offset = start + length + offset;
			origin = SeekOrigin.Begin;
		}
		long result = base.Seek(offset, origin);
		position = result - start;
		return result;
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}
}
