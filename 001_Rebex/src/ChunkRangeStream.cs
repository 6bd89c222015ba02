using System;
using System.IO;

/// <summary>
/// A stream over the range [offset, offset + length) of a <see cref="ChunkedMemoryStream"/>. The
/// reading view only reads; the writing view also writes, but never past the end of its range.
/// Each call places the underlying stream itself, so views of one stream do not disturb each other.
/// </summary>
internal class ChunkRangeStream : Stream
{
	public enum RangeMode
	{
		Writing,
		Reading,
	}

	private readonly ChunkedMemoryStream _stream;
	private readonly long _offset;
	private readonly long _length;
	private readonly RangeMode _mode;
	private long _position;

	public ChunkRangeStream(ChunkedMemoryStream stream, long offset, long length, RangeMode mode)
	{
		if (stream == null)
			throw new ArgumentNullException("stream");
		if (offset < 0)
			throw new ArgumentOutOfRangeException("offset");
		if (length < 0)
			throw new ArgumentOutOfRangeException("length");

		_stream = stream;
		_offset = offset;
		_length = length;
		_mode = mode;
	}

	public override bool CanRead => true;

	public override bool CanSeek => true;

	public override bool CanWrite => _mode == RangeMode.Writing;

	public override long Length => _length;

	public override long Position
	{
		get => _position;
		set
		{
			if (value < 0)
				throw new ArgumentOutOfRangeException("value");
			_position = value;
		}
	}

	public override void Flush()
	{
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		long left = Math.Min(_length, _stream.Length - _offset) - _position;
		if (left <= 0)
			return 0;

		_stream.Position = _offset + _position;
		int read = _stream.Read(buffer, offset, (int)Math.Min(count, left));
		_position += read;
		return read;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (!CanWrite)
			throw new NotSupportedException();
		if (_position + count > _length)
			throw new IOException("Cannot write past the end of the range.");

		_stream.Position = _offset + _position;
		_stream.Write(buffer, offset, count);
		_position += count;
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		switch (origin)
		{
			case SeekOrigin.Begin:
				Position = offset;
				break;
			case SeekOrigin.Current:
				Position = _position + offset;
				break;
			case SeekOrigin.End:
				Position = _length + offset;
				break;
			default:
				throw new ArgumentOutOfRangeException("origin");
		}
		return _position;
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}
}
