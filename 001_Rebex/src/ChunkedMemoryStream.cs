using System;
using System.Collections.Generic;
using System.IO;

using Rebex;

/// <summary>
/// Implements a memory stream that stores its data in fixed-size chunks.
/// </summary>
internal class ChunkedMemoryStream : OutputStreamBase, IIndexedCollection<byte>, ISegmentSource<byte>, IBufferStream
{
	private readonly List<byte[]> _chunks;
	private readonly int           _chunkSize;

	private long        _length;
	private long        _position;


	public ChunkedMemoryStream()
		: this(65536)
	{
	}

	public ChunkedMemoryStream(int chunkSize)
	{
		// Chunk sizes must be positive powers of two that are also multiples of 1024, for example
		// 1024, 4096 or 65536. Zero gets past IsPowerOfTwo but is caught by the first test.
		if ((chunkSize <= 0) || (chunkSize % 1024 != 0) || (!IsPowerOfTwo(chunkSize)))
			throw new ArgumentException("chunkSize");

		_chunkSize = chunkSize;
		_chunks    = new List<byte[]>();
		_position = 0;
		_length    = 0;
	}


	/// <summary>
	/// Gets a value indicating whether the current stream supports reading.
	/// </summary>
	/// <returns>
	/// true if the stream supports reading; otherwise, false.
	/// </returns>
	public override bool CanRead => true;

	/// <summary>
	/// Gets a value indicating whether the current stream supports seeking.
	/// </summary>
	/// <returns>
	/// true if the stream supports seeking; otherwise, false.
	/// </returns>
	public override bool CanSeek => true;

	/// <summary>
	/// Gets a value indicating whether the current stream supports writing.
	/// </summary>
	/// <returns>
	/// true if the stream supports writing; otherwise, false.
	/// </returns>
	public override bool CanWrite => true;

	/// <summary>
	/// Gets the total capacity of the allocated chunks.
	/// </summary>
	/// <returns>
	/// The number of bytes the allocated chunks can hold.
	/// </returns>
	public long ChunkCapacity => _chunks.Count * _chunkSize;

	long IBufferStream.Capacity => ChunkCapacity;

	/// <summary>
	/// Gets or sets the position within the current stream.
	/// </summary>
	/// <returns>
	/// The current position within the stream.
	/// </returns>
	public override long Position
	{
		get => _position;
		set
		{
			// A position past Length is allowed here. Write fills the gap by growing the stream,
			// and Read returns 0 there.
			if (value < 0)
				throw ArgumentChecks.CreateArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");

			_position = value;
		}
	}

	/// <summary>
	/// Gets the length in bytes of the stream.
	/// </summary>
	public override long Length => _length;


	/// <summary>
	/// Flushes the data.
	/// </summary>
	public override void Flush()
	{
	}

	/// <summary>
	/// Seeks the specified index.
	/// </summary>
	/// <param name="offset">Offset in index.</param>
	/// <param name="origin">Origin.</param>
	public override long Seek(long offset, SeekOrigin origin)
	{
		switch (origin)
		{
			case SeekOrigin.Begin:
				Position = offset;
				break;
			case SeekOrigin.Current:
				Position = Position + offset;
				break;
			case SeekOrigin.End:
				Position = Length + offset;
				break;
		}

		// SeekOrigin.Begin and End assign through Position, which throws on its own. This check
		// covers an origin outside the three cases, where Position does not change.
		if (Position < 0)
			throw ArgumentChecks.CreateArgumentOutOfRangeException("offset", offset, "Argument is out of range of valid values.");

		return Position;
	}

	/// <summary>
	/// Sets the length of the stream.
	/// </summary>
	/// <param name="value">Length to set.</param>
	public override void SetLength(long value)
	{
		if (value < 0)
			throw ArgumentChecks.CreateArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");

		if (value == 0)
			ClearChunks();

		// Always adds at least one chunk. For example, with chunkSize 1024, no chunks and value
		// 1024, it allocates (1024/1024)+1 = 2 chunks.
		if (value > ChunkCapacity)
		{
			var newChunksCount = (value - ChunkCapacity) / _chunkSize + 1;

			AddChunks(newChunksCount);
		}
		else if (value < ChunkCapacity)
		{
			// Only whole unused chunks are dropped, so the capacity stays at or above value.
			var unnecessaryChunks = (ChunkCapacity - value) / _chunkSize;
			RemoveChunks(unnecessaryChunks);
		}

		_length = value;

		// The position is pulled back to the new end of the stream when it lies beyond it.
		if (Position > Length)
			Position = Length;
	}

		private void ClearChunks()
		{
			_chunks.Clear();
		}

		private void AddChunks(long chunksCount)
		{
			for (var idx = 0; idx < chunksCount; ++idx)
			{
				_chunks.Add(new byte[_chunkSize]);
			}
		}

		private void RemoveChunks(long chunksCount)
		{
			for (var idx = 0; idx < chunksCount; ++idx)
			{
				_chunks.RemoveAt(_chunks.Count - 1);
			}
		}


	/// <summary>
	/// Gets the byte on specified position in the data.
	/// </summary>
	/// <param name="index">Index of the byte to get.</param>
	/// <returns>The retrieved byte.</returns>
	public virtual byte GetByte(long index)
	{
		if ((index < 0) || (index > Length - 1))
			throw ArgumentChecks.CreateArgumentOutOfRangeException("index", index, "Argument is out of range of valid values.");

		var chunk = GetCurrentChunkArray(index);
		var chunkPos = GetCurrentPositionInChunk(index);

		return chunk[chunkPos];
	}

	/// <summary>
	/// Reads data into the buffer.
	/// </summary>
	/// <param name="buffer">The buffer.</param>
	/// <param name="offset">Offset where to write in buffer.</param>
	/// <param name="count">Number of bytes to write in buffer.</param>
	public override int Read(byte[] buffer, int offset, int count)
	{
		if (buffer == null)
			throw new ArgumentNullException("buffer");

		if (offset < 0)
			throw new ArgumentException("offset");

		if (count < 0)
			throw new ArgumentException("count");

		if (!IsValidSourceRange(buffer, offset, count))
			throw new ArgumentException("buffer");

		int retValue = 0;

		int destOffs = offset;

		if (_chunks.Count == 0 || Position >= _length)
			return 0;

		var currentChunk = GetCurrentChunkArray();
		var chunkPos = GetCurrentPositionInChunk();

		var remainingLength = Length - Position;

		while (currentChunk != null && count > 0 && remainingLength > 0)
		{
			var forCopy = currentChunk.Length - chunkPos;

			// forCopy is already at most one chunk, so it only has to be reduced when the
			// remaining length fits in an int.
			forCopy = remainingLength > Int32.MaxValue ? forCopy : Math.Min(forCopy, Convert.ToInt32(remainingLength));

			var realCopyCount = Math.Min(count, forCopy);

			Array.Copy(
				currentChunk,
				chunkPos,
				buffer,
				destOffs,
				realCopyCount);

			retValue += realCopyCount;
			count -= realCopyCount;
			destOffs += realCopyCount;
			// Advancing Position moves the next GetCurrentChunkArray call to the following chunk.
			// chunkPos resets to 0 because every chunk after the first starts at its beginning.
			Position += realCopyCount;
			remainingLength -= realCopyCount;
			chunkPos = 0;

			currentChunk = GetCurrentChunkArray();
		}

		return retValue;
	}

	/// <summary>
	/// Writes the specified data into the stream.
	/// </summary>
	/// <param name="buffer">The buffer to read the data from.</param>
	/// <param name="offset">The offset to read the data from.</param>
	/// <param name="count">The number of bytes to be written.</param>
	public override void Write(byte[] buffer, int offset, int count)
	{
		if (buffer == null)
			throw new ArgumentNullException("buffer");

		if (offset < 0)
			throw new ArgumentException("offset");

		if (count < 0)
			throw new ArgumentException("count");

		// Writing after a seek beyond the end first grows the stream to cover the gap. The new
		// chunks are freshly allocated, so the gap reads back as zeros.
		if (Position > Length)
			SetLength(Position + 1);

		int sourceOffs = offset;

		while (count > 0)
		{
			// Chunks are allocated lazily as the write moves past the last allocated chunk.
			var currentChunk   = GetOrAddCurrentChunk();
			var chunkPos       = GetCurrentPositionInChunk();
			var copyMax        = currentChunk.Length - chunkPos;
			var forCopy        = Math.Min(count, copyMax);

			Array.Copy(
				buffer,
				sourceOffs,
				currentChunk,
				chunkPos,
				forCopy);

			count -= forCopy;
			sourceOffs += forCopy;

			var nextPosition = Position + forCopy;
			// Overwriting bytes in the middle of the stream leaves Length unchanged. Only writes
			// that reach past the current end extend it.
			if (Length < nextPosition)
			{
				_length = nextPosition;
			}

			Position = nextPosition;
		}
	}

	/// <summary>
	/// Copies the whole content of this stream to another stream.
	/// </summary>
	/// <param name="stream">The destination stream.</param>
	public void WriteTo(Stream stream)
	{
		if (stream == null)
			throw new ArgumentNullException("stream");

		ForEachChunk((bytes, count) => stream.Write(bytes, 0, count));
	}

	/// <summary>
	/// Iterates over the chunks stored in this instance.
	/// </summary>
	public virtual void ForEachChunk(Action<byte[], int> action)
	{
		if (action == null) throw new ArgumentNullException("action");

		// Rewinds Position to 0 as a side effect, so any earlier read or write position is lost.
		InitForReading();

		var count = Length;
		var chunkSize = _chunkSize;
		var currentChunkSize = 0;

		foreach (var chunk in _chunks)
		{
			// Every chunk is passed full except the last, which is trimmed to the bytes in use.
			// Chunks beyond Length are passed with a count of 0.
			currentChunkSize = (int)Math.Min((long)chunkSize, count);
			action(chunk, currentChunkSize);
			count -= currentChunkSize;
		}
	}


	/// <summary>
	/// Iterates over the chunks stored in this instance.
	/// </summary>
	public void ForEachSegment(Action<ArraySegment<byte>> action)
	{
		if (action == null) throw new ArgumentNullException("action");

		ForEachChunk((b, c) => action(new ArraySegment<byte>(b, 0, c)));
	}

	/// <summary>
	/// Copies the content of this instance into a new array.
	/// </summary>
	public virtual byte[] ToArray()
	{
		if (!IsSomethingThere())
			return new byte[0];

		InitForReading();

		long bytesToCopy = Length;

		byte[] retVal = new byte[bytesToCopy];

		int currentCopyCount = 0;

		int totalCopyCount = 0;

		// Read is called repeatedly because it may return fewer bytes than asked for.
		// totalCopyCount is advanced before each call by the previous call's count.
		while (bytesToCopy > 0)
		{
			int myCopyCount = (bytesToCopy) > Int32.MaxValue ? Int32.MaxValue : (int)bytesToCopy;

			totalCopyCount += currentCopyCount;

			currentCopyCount = Read(retVal, totalCopyCount, myCopyCount);

			bytesToCopy -= currentCopyCount;
		}

		return retVal;
	}

	/// <summary>
	/// Gets a stream for a portion of this stream.
	/// </summary>
	/// <param name="offset">In-stream offset of the range.</param>
	/// <param name="length">Length of the range.</param>
	/// <returns>
	/// Stream providing access to a range of this instance.
	/// </returns>
	public ChunkRangeStream CreateRangeView(long offset, long length)
	{
		// The two views differ only in the RangeMode they pass: Writing for the range view,
		// Reading for the window view.
		return new ChunkRangeStream(
			this,
			offset,
			length,
			ChunkRangeStream.RangeMode.Writing);
	}

	/// <summary>
	/// Gets a stream for a portion of this stream.
	/// </summary>
	/// <param name="offset">In-stream offset of the range.</param>
	/// <param name="length">Length of the range.</param>
	/// <returns>
	/// Stream providing access to a range of this instance.
	/// </returns>
	public ChunkRangeStream CreateWindowView(long offset, long length)
	{
		return new ChunkRangeStream(
			this,
			offset,
			length,
			ChunkRangeStream.RangeMode.Reading);
	}

	private void InitForReading()
	{
		_position = 0;
	}

	private byte[] GetOrAddCurrentChunk()
	{
		var arr = GetCurrentChunkArray();
		if (arr != null)
			return arr;

		AddChunks(1);
		return _chunks[_chunks.Count - 1];
	}

	private static bool IsPowerOfTwo(int x)
	{
		// Assumes x is positive. The constructor checks that before calling this.
		return (x & (x - 1)) == 0;
	}

	private int GetCurrentPositionInChunk() => GetCurrentPositionInChunk(Position);

	private int GetCurrentPositionInChunk(long chunkIndex)
	{
		// Despite the parameter name, this takes a byte position in the stream and returns the
		// offset inside its chunk. For example, position 70000 with 65536-byte chunks gives 4464.
		return Convert.ToInt32(chunkIndex % _chunkSize);
	}

	private byte[] GetCurrentChunkArray()
	{
		return GetCurrentChunkArray(Position);
	}

	private byte[] GetCurrentChunkArray(long idx)
	{
		if (!IsSomethingThere())
			return null;

		var chunkIdx = idx / _chunkSize;

		// Returns null for a position beyond the allocated chunks. Read treats that as end of
		// data, and Write treats it as a signal to allocate.
		if (chunkIdx >= _chunks.Count)
			return null;

		return _chunks[Convert.ToInt32(chunkIdx)];
	}

	private bool IsSomethingThere()
	{
		return _chunks.Count > 0;
	}

	private bool IsValidSourceRange(byte[] buffer, int offset, int count)
	{
		return buffer.Length >= (offset + count);
	}


	/// <summary>
	/// Narrowing to int truncates for streams of 2 GiB or more.
	/// </summary>
	int IIndexedCollection<byte>.Count => (int)Length;

	byte IIndexedCollection<byte>.this[int index] => GetByte(index);


	public void Serialize(SafeSerializer context, string path)
	{
		context.AddValue(path + ".chunks", _chunks);
		context.AddValue(path + ".chunkSize", _chunkSize);
		context.AddValue(path + ".length", _length);
	}

	public static ChunkedMemoryStream Deserialize(SafeSerializer context, string path)
	{
		return new ChunkedMemoryStream(context, path);
	}

	/// <summary>
	/// Restores only the chunks, chunk size and length. The position starts at 0.
	/// </summary>
	private ChunkedMemoryStream(SafeSerializer context, string path)
	{
		_chunks = (List<byte[]>)context.GetValue(path + ".chunks", typeof(List<byte[]>));
		_chunkSize = (int)context.GetValue(path + ".chunkSize", typeof(int));
		_length = (long)context.GetValue(path + ".length", typeof(long));
	}
}
