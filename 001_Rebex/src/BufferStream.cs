using System;
using System.IO;

/// <summary>
/// <para>A <see cref="Stream"/> implementation which uses <see cref="PooledBufferMemoryStream"/> as underlying store and switches to a <see cref="ChunkedMemoryStream"/> when the data grows large.</para>
/// <para>Switches back to the pooled memory store when the data shrinks again.</para>
/// </summary>
internal class BufferStream : Stream, IBufferStream
{
	/// <summary>
	/// Switching up at 64 KiB and back down at 32 KiB leaves a gap, so a size hovering near one
	/// boundary does not copy data back and forth on every write.
	/// </summary>
	private const long ChunkedStreamThreshold = 65536;
	private const long MemoryStreamThreshold = 32768;

	private Stream _currentStream;
	/// <summary>
	/// Always refers to the same object as _currentStream, viewed through the buffer interface; the
	/// switch methods update both together.
	/// </summary>
	private IBufferStream _currentBufferStream;
	private ChunkedMemoryStream _chunkedStream;
	private readonly PooledBufferMemoryStream _memoryStream;
	private StorageMode _mode;
	private bool _isDisposed;

	/// <summary>
	/// Instantiates <see cref="BufferStream"/> with <see cref="PooledBufferMemoryStream"/> as underlying memory store.
	/// </summary>
	public BufferStream()
	{
		_currentBufferStream = _memoryStream = new PooledBufferMemoryStream();
		_currentStream = _memoryStream;
		_chunkedStream = null;
		_mode = StorageMode.Memory;
		_isDisposed = false;
	}

	/// <summary>
	/// When overridden in a derived class, gets a value indicating whether the current stream supports reading.
	/// </summary>
	public override bool CanRead => _currentStream.CanRead;

	/// <summary>
	/// When overridden in a derived class, gets a value indicating whether the current stream supports seeking.
	/// </summary>
	public override bool CanSeek => _currentStream.CanSeek;

	/// <summary>
	/// When overridden in a derived class, gets a value indicating whether the current stream supports writing.
	/// </summary>
	public override bool CanWrite => _currentStream.CanWrite;

	/// <summary>
	/// When overridden in a derived class, gets the length in bytes of the stream.
	/// </summary>
	public override long Length => _currentStream.Length;

	/// <summary>
	/// When overridden in a derived class, gets or sets the position within the current stream.
	/// </summary>
	public override long Position
	{
		get => _currentStream.Position;
		// Setting Position does not trigger a storage switch; only Write and SetLength do that.
		set => _currentStream.Position = value;
	}

	/// <summary>
	/// Returns the allocated capacity of the underlying store.
	/// </summary>
	public virtual long Capacity => _currentBufferStream.Capacity;

	/// <summary>
	/// Returns the kind of the underlying store currently in use.
	/// </summary>
	public StorageMode Mode => _mode;

	/// <summary>
	/// Returns the underlying store currently in use.
	/// </summary>
	public Stream BaseStream => _currentStream;

	/// <summary>
	/// When overridden in a derived class, clears all buffers for this stream and causes any buffered data to be written to the underlying device.
	/// </summary>
	public override void Flush() => _currentStream.Flush();

	/// <summary>
	/// When overridden in a derived class, sets the position within the current stream.
	/// </summary>
	public override long Seek(long offset, SeekOrigin origin)
	{
		var result = _currentStream.Seek(offset, origin);
		return result;
	}

	/// <summary>
	/// When overridden in a derived class, sets the length of the current stream.
	/// </summary>
	public override void SetLength(long value)
	{
		// Resize runs first so that the store is chosen by the new length before it is applied.
		Resize(value);
		_currentStream.SetLength(value);
	}

	/// <summary>
	/// When overridden in a derived class, reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count)
	{
		var result = _currentStream.Read(buffer, offset, count);
		return result;
	}

	/// <summary>
	/// When overridden in a derived class, writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
	/// </summary>
	public override void Write(byte[] buffer, int offset, int count)
	{
		// Resize uses the larger of the current length and the end of this write, so the store
		// switches before the bytes land, e.g. a 10-byte write at position 65530 moves the data to
		// chunked storage first.
		Resize(Math.Max(Length, Position + count));
		_currentStream.Write(buffer, offset, count);
	}

	/// <summary>
	/// Returns byte array from the underlying store TRIMMED to the actual length.
	/// </summary>
	public virtual byte[] ToArray() => _currentBufferStream.ToArray();

	/// <summary>
	/// Writes the contents of the underlying store to the another stream.
	/// </summary>
	public void WriteTo(Stream stream) => _currentBufferStream.WriteTo(stream);

	/// <summary>
	/// Returns an indexed byte from the underlying store.
	/// </summary>
	public virtual byte GetByte(long index) => _currentBufferStream.GetByte(index);

	/// <summary>
	/// Releases the unmanaged resources used by the <see cref="T:System.IO.Stream"/> and optionally releases the managed resources.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			_memoryStream.Dispose();
			// Points back at the disposed memory store so that later calls throw
			// ObjectDisposedException instead of reaching a disposed chunked store.
			_currentStream = _memoryStream;
			_mode = StorageMode.Memory;
			if (_chunkedStream != null)
			{
				_chunkedStream.Dispose();
			}

			_isDisposed = true;
		}
		base.Dispose(disposing);
	}

	private void Resize(long length)
	{
		// After disposal no switching happens, and the SetLength below then throws from the
		// disposed store.
		if (!_isDisposed)
		{
			// Both checks run in turn, but a stream just switched to chunked stays there because
			// the length is at or above 64 KiB, above the lower threshold.
			if (IsInMemory() && length >= ChunkedStreamThreshold) SwitchToChunkedStream();
			if (IsChunked() && length <= MemoryStreamThreshold) SwitchToMemoryStream(length);
		}

		// Only grows the store; shrinking is left to the SetLength call that follows in SetLength.
		if (_currentStream.Length < length) _currentStream.SetLength(length);
	}

	private bool IsChunked() => _mode == StorageMode.Temporary;

	private bool IsInMemory() => _mode == StorageMode.Memory;

	private void SwitchToMemoryStream(long length)
	{
		// Truncating first means only the surviving bytes are copied back into memory.
		_chunkedStream.SetLength(length);
		CopyCurrentTo(_memoryStream);
		_currentStream = _memoryStream;
		_currentBufferStream = _memoryStream;
		_chunkedStream.Dispose();
		_chunkedStream = null;
		_mode = StorageMode.Memory;
	}

	private void SwitchToChunkedStream()
	{
		_chunkedStream = new ChunkedMemoryStream();
		CopyCurrentTo(_chunkedStream);
		_currentStream = _chunkedStream;
		_currentBufferStream = _chunkedStream;
		_mode = StorageMode.Temporary;
		// Returns the pooled buffer once its data has been copied into the chunked store; the
		// memory store is reused if the data shrinks again.
		_memoryStream.Reset();
	}

	private void CopyCurrentTo(Stream target)
	{
		// The copy starts from zero and moves the source position, so the caller's position is
		// saved and restored on the target.
		var position = _currentStream.Position;
		_currentStream.Position = 0;
		_currentStream.CopyTo(target);
		target.Position = position;
	}

	public enum StorageMode
	{
		/// <summary>
		/// Never assigned by this class; a stream always starts in Memory.
		/// </summary>
		Unset = 0,
		Memory = 1,
		Temporary = 2,
	}
}
