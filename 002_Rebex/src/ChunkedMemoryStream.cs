using System;
using System.Collections.Generic;
using System.IO;
using Rebex;

/// <summary>
/// Reads bytes from buffer as data are being written to it.
/// Buffer represents a set of fixed size memory blocks that
/// allows an efficient storage for large number of big chunks.
/// </summary>
internal class ChunkedMemoryStream : SeekableStreamBase, IIndexedSource<byte>, ISegmentConsumer<byte>, IBinaryContent
{
	readonly List<byte[]> chunks;
	readonly int chunkSize;
	long length;
	long position;

	/// <summary>
	/// Initializes a new instance of the <see cref="ChunkedMemoryStream"/> class.
	/// </summary>
	public ChunkedMemoryStream() : this(65536) { }

	/// <summary>
	/// Initializes a new instance of the <see cref="ChunkedMemoryStream"/> class with a custom chunk size.
	/// </summary>
	/// <param name="chunkSize">Size of the chunk.</param>
	public ChunkedMemoryStream(int chunkSize)
	{
		// The chunk size must be a positive multiple of 1024 and a power of two. For example,
		// 65536 passes, while 3072 fails the power-of-two test. The zero check comes first because
		// IsPowerOfTwo(0) is true.
		if (chunkSize <= 0 || chunkSize % 1024 != 0 || !IsPowerOfTwo(chunkSize)) throw new ArgumentException("chunkSize");

		this.chunkSize = chunkSize;
		this.chunks = new List<byte[]>();
		this.length = 0;
		this.position = 0;
	}

	/// <summary>
	/// Gets a value indicating whether the current stream supports reading.
	/// </summary>
	public override bool CanRead => true;

	/// <summary>
	/// Gets a value indicating whether the current stream supports seeking. 
	/// </summary>
	public override bool CanSeek => true;

	/// <summary>
	/// Gets a value indicating whether the current stream supports writing.
	/// </summary>
	public override bool CanWrite => true;

	/// <summary>
	/// Gets current chunk capacity.
	/// </summary>
	public long Capacity => chunks.Count * chunkSize;

	/// <summary>
	/// Gets the current position within the stream.
	/// </summary>
	public override long Position
	{
		get { return position; }
		set
		{
			if (value < 0) throw ArgumentHelper.vvq(nameof(value), value, "Argument is out of range of valid values.");
			position = value;
		}
	}

	/// <summary>
	/// Gets the current length of the stream.
	/// </summary>
	public override long Length => length;

	/// <summary>
	/// Clears all buffers for this stream and causes any buffered data
	/// to be written to the underlying device.
	/// </summary>
	public override void Flush()
	{
	}

	/// <summary>
	/// Sets the position within the current stream.
	/// </summary>
	/// <param name="offset">A byte offset relative to the <paramref name="origin"/> parameter.</param>
	/// <param name="origin">A value of type <see cref="SeekOrigin"/> indicating the reference point used to obtain the new position.</param>
	/// <returns>The new position within the current stream.</returns>
	public override long Seek(long offset, SeekOrigin origin)
	{
		switch (origin)
		{
			case SeekOrigin.Begin:
				Position = offset;
				break;
			case SeekOrigin.Current:
				Position += offset;
				break;
			case SeekOrigin.End:
				Position = Length + offset;
				break;
		}
		if (Position < 0) throw ArgumentHelper.vvq(nameof(offset), offset, "Argument is out of range of valid values.");

		return Position;
	}

	/// <summary>
	/// Sets the length of the current stream.
	/// </summary>
	/// <param name="value">The desired length of the current stream in bytes.</param>
	public override void SetLength(long value)
	{
		if (value < 0) throw ArgumentHelper.vvq(nameof(value), value, "Argument is out of range of valid values.");

		if (value == 0) _RemoveAllChunks();

		// Growth adds one chunk more than the exact shortfall. With a chunkSize of 1024 and a
		// Capacity of 0, SetLength(2048) appends 3 chunks. Shrinking removes only whole surplus
		// chunks, so a partly used last chunk stays.
		if (value > Capacity) _AppendChunks((value - Capacity) / chunkSize + 1);
		if (value < Capacity) _RemoveChunks((Capacity - value) / chunkSize);

		length = value;
		// Clamps the position to the end of the stream after
		// truncation.
		if (Position > Length) Position = Length;
	}

	/// <summary>
	/// Gets value of the byte at the given position within the stream.
	/// </summary>
	/// <param name="index">position of value within the stream</param>
	/// <returns>value of the byte at the given position within the stream</returns>
	public virtual byte ReadByteAt(long index)
	{
		if (index < 0 || index > Length - 1) throw ArgumentHelper.vvq(nameof(index), index, "Argument is out of range of valid values.");

		return _GetChunk(index)[_GetOffsetInChunk(index)];
	}

	/// <summary>
	/// Reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.
	/// </summary>
	/// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte array with the <paramref name="offset"/> and (<paramref name="offset"/> + <paramref name="count"/> - 1) replaced by the bytes read from the current stream.</param>
	/// <param name="offset">The byte offset in buffer at which to begin storing the data read from the current stream.</param>
	/// <param name="count">The maximum number of bytes to be read from the current stream.</param>
	/// <returns>The total number of bytes read into the buffer. This can be less than the number of bytes requested if that many bytes are not currently available, or zero (0) if the end of the stream has been reached.</returns>
	public override int Read(byte[] buffer, int offset, int count)
	{
		if (buffer == null) throw new ArgumentNullException("buffer");
		if (offset < 0) throw new ArgumentException("offset");
		if (count < 0) throw new ArgumentException("count");
		if (!_CanRead(buffer, offset, count)) throw new ArgumentException("buffer");

		var countleft = count;
		var currentOffsetInBuffer = offset;
		var readSize = 0;

		// Returns 0 at or past the end, as the Stream contract requires.
		if (chunks.Count == 0 || position >= length) return readSize;

		var chunk = _GetCurrentChunk();

		while (chunk != null)
		{
			var offsetInChunk = _GetCurrentOffsetInChunk();
			var positionLeft = length - position;

			var maxcount = chunk.Length - offsetInChunk;

			// check whether maximum number of bytes to read
			// is beyond MaxInt (which is in count)
			maxcount = positionLeft > int.MaxValue
				? maxcount
				: Math.Min(maxcount, Convert.ToInt32(positionLeft));

			var copied = Math.Min(countleft, maxcount);

			Array.Copy(chunk, offsetInChunk, buffer, currentOffsetInBuffer, copied);

			currentOffsetInBuffer += copied;
			readSize += copied;
			position += copied;
			countleft -= copied;

			// Stops at the logical length even when the chunk holds more allocated bytes beyond
			// it.
			if (countleft <= 0 || position >= length) break;

			chunk = _GetCurrentChunk();
		}
		return readSize;
	}

	/// <summary>
	/// Writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
	/// </summary>
	/// <param name="buffer">An array of bytes. This method copies <paramref name="count"/> bytes from <paramref name="buffer"/> to the current stream.</param>
	/// <param name="offset">The byte offset in <paramref name="buffer"/> at which to begin copying bytes to the current stream.</param>
	/// <param name="count">The number of bytes to be written to the current stream.</param>
	public override void Write(byte[] buffer, int offset, int count)
	{
		if (buffer == null) throw new ArgumentNullException("buffer");
		if (offset < 0) throw new ArgumentException("offset");
		if (count < 0) throw new ArgumentException("count");

		// be sure to append chunks before writing
		if (Position > Length) SetLength(Position + 1);

		int currentOffsetInBuffer = offset;
		var countleft = count;

		while (countleft > 0)
		{
			var chunk = _GetCurrentFreeChunk();
			var offsetInChunk = _GetCurrentOffsetInChunk();

			var maxcount = chunk.Length - offsetInChunk;
			var copied = Math.Min(countleft, maxcount);

			Array.Copy(buffer, currentOffsetInBuffer, chunk, offsetInChunk, copied);

			currentOffsetInBuffer += copied;
			countleft -= copied;

			// Length only grows here. Overwriting inside existing data leaves the length
			// unchanged.
			var tofollow = position + copied;
			if (length < tofollow) length = tofollow;
			position = tofollow;
		}
	}

	/// <summary>
	/// Writes the contents of the buffer to <paramref name="stream"/>.
	/// </summary>
	/// <param name="stream">The stream.</param>
	public void WriteTo(Stream stream)
	{
		if (stream == null) throw new ArgumentNullException(nameof(stream));

		ForEachChunk((data, count) => stream.Write(data, 0, count));
	}

	/// <summary>
	/// Performs the action on each chunk of the buffer.
	/// </summary>
	/// <param name="action">The action to perform on each chunk.</param>
	public virtual void ForEachChunk(Action<byte[], int> action)
	{
		if (action == null) throw new ArgumentNullException(nameof(action));

		// Resets the position to 0 as a side effect, so callers must not rely on the position
		// after WriteTo, Consume or ToArray.
		_Rewind();
		var stLen = Length;
		var cs = chunkSize;
		foreach (var chunk in chunks)
		{
			// Passes a full chunkSize for every chunk except the one holding the end, which gets
			// the remainder. Chunks wholly past the length receive a count of 0.
			var cnt = Convert.ToInt32(Math.Min(stLen, cs));
			action(chunk, cnt);
			stLen -= cnt;
		}
	}

	/// <summary>
	/// Writes buffer contents to <paramref name="action"/>.
	/// </summary>
	/// <param name="action">The action.</param>
	public void Consume(Action<ArraySegment<byte>> action)
	{
		if (action == null) throw new ArgumentNullException(nameof(action));

		ForEachChunk((data, length) => action(new ArraySegment<byte>(data, 0, length)));
	}

	/// <summary>
	/// Gets contents of the entire stream as a byte array.
	/// </summary>
	/// <returns>A <see cref="System.Byte"/> array containing the contents of the stream.</returns>
	public virtual byte[] ToArray()
	{
		// Returns an empty array when no chunks exist. A stream with chunks still allocates a
		// buffer of exactly Length bytes.
		if (!_HasAny()) return new byte[0];

		_Rewind();
		var toRead = Length;
		byte[] buffer = new byte[toRead];
		var offset = 0;
		while (toRead > 0)
		{
			var read = Read(buffer, offset, toRead > Int32.MaxValue ? Int32.MaxValue : Convert.ToInt32(toRead));
			offset += read;
			toRead -= read;
		}
		return buffer;
	}

	/// <summary>
	/// Opens a <see cref="RangeStream"/> over a range of the stream for reading.
	/// </summary>
	/// <param name="offset">Starting point of the range within the stream.</param>
	/// <param name="length">The length of the range.</param>
	/// <returns>A <see cref="RangeStream"/> over the given range.</returns>
	public RangeStream OpenReadRange(long offset, long length) => new RangeStream(this, offset, length, RangeStream.RangeMode.Whole);

	/// <summary>
	/// Opens a <see cref="RangeStream"/> over a range of the stream for writing.
	/// </summary>
	/// <param name="offset">Starting point of the range within the stream.</param>
	/// <param name="maximumLength">The length limit of the range.</param>
	/// <returns>A <see cref="RangeStream"/> over the given range.</returns>
	public RangeStream OpenWriteRange(long offset, long maximumLength) => new RangeStream(this, offset, maximumLength, RangeStream.RangeMode.Remaining);

	private void _Rewind() => position = 0;

	private void _RemoveChunks(long noOfChunks)
	{
		// Removes chunks from the tail, so the bytes at the front keep their chunk indexes.
		for (var i = 0; i < noOfChunks; i++) chunks.RemoveAt(chunks.Count - 1);
	}

	private void _RemoveAllChunks() => chunks.Clear();

	private void _AppendChunks(long noOfChunks)
	{
		for (var i = 0; i < noOfChunks; i++) chunks.Add(new byte[chunkSize]);
	}

	/// <summary>
	/// Returns the chunk that holds the position, appending one when the position lies just past
	/// the last chunk. Write relies on this to grow the stream by one chunk at a time.
	/// </summary>
	private byte[] _GetCurrentFreeChunk()
	{
		var chunk = _GetCurrentChunk();
		if (chunk != null) return chunk;

		_AppendChunks(1);
		return chunks[chunks.Count - 1];
	}

	private static bool IsPowerOfTwo(int x) => (x & (x - 1)) == 0;

	private int _GetCurrentOffsetInChunk() => _GetOffsetInChunk(position);
	/// <summary>
	/// The position modulo chunkSize gives the byte's place within its chunk. With a chunkSize of
	/// 65536, position 70000 falls at offset 4464 of chunk 1.
	/// </summary>
	private int _GetOffsetInChunk(long position) => Convert.ToInt32(position % chunkSize);

	private byte[] _GetCurrentChunk() => _GetChunk(position);

	private byte[] _GetChunk(long position)
	{
		// Returns null when there are no chunks or when the index lies beyond them. Read treats
		// null as having no more data.
		if (!_HasAny()) return null;

		var index = position / chunkSize;
		return index >= chunks.Count ? null : chunks[Convert.ToInt32(index)];
	}

	private bool _HasAny() => chunks.Count > 0;

	private bool _CanRead(byte[] buffer, int offset, int count) => buffer.Length >= offset + count;

	/// <summary>
	/// Casts the length to int, so this view covers only streams below 2 GiB.
	/// </summary>
	int IIndexedSource<byte>.Length2 => (int)Length;
	byte IIndexedSource<byte>.this[int index] => ReadByteAt(index);

	/// <summary>
	/// Stores the contents of the <see cref="ChunkedMemoryStream"/> object by using the specified <see cref="SafeSerializer"/>.
	/// </summary>
	/// <param name="info">The <see cref="SafeSerializer"/> object to be populated with serialization information.</param>
	/// <param name="name">The name prefix under which the values are stored.</param>
	public void SerializeTo(SafeSerializer info, string name)
	{
		// Only the chunks, chunkSize and length are stored. A deserialized instance starts at
		// position 0.
		info.nay(name + ".chunks", chunks);
		info.nay(name + ".chunkSize", chunkSize);
		info.nay(name + ".length", length);
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ChunkedMemoryStream"/> class with the serialized data.
	/// <param name="info">The <see cref="SafeSerializer"/> object from which to populate the object.</param>
	/// <param name="name">The name prefix under which the values are stored.</param>
	/// </summary>
	public static ChunkedMemoryStream Deserialize(SafeSerializer info, string name) => new ChunkedMemoryStream(info, name);

	private ChunkedMemoryStream(SafeSerializer info, string name)
	{
		// The deserialized values do not pass the constructor's chunkSize check.
		chunks = (List<byte[]>)info.nax(name + ".chunks", typeof(List<byte[]>));
		chunkSize = (int)info.nax(name + ".chunkSize", typeof(int));
		length = (long)info.nax(name + ".length", typeof(long));
	}
}
