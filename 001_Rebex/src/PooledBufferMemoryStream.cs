using System;
using System.IO;

/// <summary>
/// Memory stream based in pooled buffers, which reduces the load on the GC.
/// </summary>
internal class PooledBufferMemoryStream : Stream, IBufferStream
{
	/// <summary>
	/// One pool shared by every stream created without an explicit pool, so buffers returned by one
	/// stream can be rented by another.
	/// </summary>
	private static readonly ArrayPool<byte> arrayPool = new ArrayPool<byte>();

	private readonly ArrayPool<byte> bufferPool;
	private readonly int minimalBufferSize;

	/// <summary>
	/// Null until the first write or SetLength; rented from bufferPool and may be longer than
	/// requested, so its length is capacity, not data.
	/// </summary>
	private byte[] buffer;
	/// <summary>
	/// Kept separately from buffer.Length because rented arrays are usually larger than the data
	/// they hold.
	/// </summary>
	private long length;
	/// <summary>
	/// Stored as int because the buffer is a single array; the setters reject anything above
	/// int.MaxValue before narrowing.
	/// </summary>
	private int position;
	private bool isDisposed;

	/// <summary>
	/// Initializes an instance of the <see cref="PooledBufferMemoryStream"/> class based on the shared buffer pool, with a default internal buffer size of 256 elements.
	/// </summary>
	public PooledBufferMemoryStream() : this(arrayPool, 256)
	{
	}

	/// <summary>
	/// Initializes an instance of the <see cref="PooledBufferMemoryStream"/> class based on the specified buffer pool, with a default internal buffer size of 256 elements.
	/// </summary>
	public PooledBufferMemoryStream(ArrayPool<byte> arrayPool) : this(arrayPool, 256)
	{
	}

	/// <summary>
	/// Initializes an instance of the <see cref="PooledBufferMemoryStream"/> class based on the specified buffer pool, with the specified size of the internal buffer.
	/// </summary>
	public PooledBufferMemoryStream(ArrayPool<byte> bufferPool, int minimalBufferSize)
	{
		// A null pool falls back to the shared pool, so bufferPool is never null after
		// construction.
		this.bufferPool = bufferPool ?? arrayPool;
		length = 0;
		// Zero or negative sizes become 256, so GetNormalizedBufferCapacity always has a positive
		// floor.
		this.minimalBufferSize = minimalBufferSize > 0 ? minimalBufferSize : 256;
		isDisposed = false;
	}

	/// <summary>
	/// Returns the actual allocated capacity.
	/// </summary>
	public virtual long Capacity
	{
		get
		{
			EnsureNotDisposed();
			// Reports 0 before anything has been written, since no buffer has been rented yet.
			return buffer?.Length ?? 0;
		}
	}

	/// <summary>
	/// When overridden in a derived class, gets a value indicating whether the current stream supports reading.
	/// </summary>
	public override bool CanRead => !isDisposed;

	/// <summary>
	/// When overridden in a derived class, gets a value indicating whether the current stream supports seeking.
	/// </summary>
	public override bool CanSeek => !isDisposed;

	/// <summary>
	/// When overridden in a derived class, gets a value indicating whether the current stream supports writing.
	/// </summary>
	public override bool CanWrite => !isDisposed;

	/// <summary>
	/// When overridden in a derived class, gets the length in bytes of the stream.
	/// </summary>
	/// <returns>
	/// A long value representing the length of the stream in bytes.
	/// </returns>
	public override long Length
	{
		get
		{
			EnsureNotDisposed();
			return length;
		}
	}

	/// <summary>
	/// When overridden in a derived class, gets or sets the position within the current stream.
	/// </summary>
	/// <returns>
	/// The current position within the stream.
	/// </returns>
	/// <exception cref="System.IO.IOException">An I/O error occurs.</exception>
	/// <exception cref="System.NotSupportedException">The stream does not support seeking.</exception>
	/// <exception cref="System.ObjectDisposedException">Methods were called after the stream was closed.</exception>
	public override long Position
	{
		get
		{
			EnsureNotDisposed();
			return position;
		}
		set
		{
			EnsureNotDisposed();

			// Position may be set past Length; Read then returns 0 and Write grows the buffer to
			// reach it.
			if (value < 0)
				throw new ArgumentOutOfRangeException(nameof(value), value, "Argument is out of range of valid values.");
			if (value > int.MaxValue)
				throw new ArgumentOutOfRangeException(nameof(value), value, "Argument is out of range of valid values.");

			// The cast is safe only because both range checks above have already passed.
			position = (int)value;
		}
	}

	/// <summary>
	/// When overridden in a derived class, clears all buffers for this stream and causes any buffered data to be written to the underlying device.
	/// </summary>
	/// <exception cref="System.IO.IOException">An I/O error occurs.</exception>
	/// <exception cref="System.ObjectDisposedException">Methods were called after the stream was closed.</exception>
	public override void Flush() => EnsureNotDisposed();

	/// <summary>
	/// When overridden in a derived class, sets the position within the current stream.
	/// </summary>
	/// <param name="offset">A byte offset relative to the <paramref name="origin" /> parameter.</param>
	/// <param name="origin">A value of type <see cref="T:System.IO.SeekOrigin" /> indicating the reference point used to obtain the new position.</param>
	/// <returns>
	/// The new position within the current stream.
	/// </returns>
	/// <exception cref="System.IO.IOException">An I/O error occurs.</exception>
	/// <exception cref="System.NotSupportedException">The stream does not support seeking, such as if the stream is constructed from a pipe or console output. </exception>
	/// <exception cref="System.ObjectDisposedException">Methods were called after the stream was closed.</exception>
	public override long Seek(long offset, SeekOrigin origin)
	{
		EnsureNotDisposed();

		long newPosition;
		switch (origin)
		{
			case SeekOrigin.Begin:
				newPosition = offset;
				break;
			case SeekOrigin.Current:
				newPosition = position + offset;
				break;
			case SeekOrigin.End:
				newPosition = length + offset;
				break;
			default:
				// An undefined origin leaves the position unchanged instead of throwing.
				newPosition = position;
				break;
		}

		// The check uses the computed position, but the exception reports the caller's offset,
		// which may itself be in range.
		if (newPosition < 0)
			throw new ArgumentOutOfRangeException(nameof(offset), offset, "Argument is out of range of valid values.");
		if (newPosition > int.MaxValue)
			throw new ArgumentOutOfRangeException(nameof(offset), offset, "Argument is out of range of valid values.");

		position = (int)newPosition;
		return newPosition;
	}

	/// <summary>
	/// When overridden in a derived class, sets the length of the current stream.
	/// </summary>
	/// <param name="value">The desired length of the current stream in bytes.</param>
	/// <exception cref="System.IO.IOException">An I/O error occurs.</exception>
	/// <exception cref="System.NotSupportedException">The stream does not support both writing and seeking, such as if the stream is constructed from a pipe or console output.</exception>
	/// <exception cref="System.ObjectDisposedException">Methods were called after the stream was closed.</exception>
	public override void SetLength(long value)
	{
		EnsureNotDisposed();

		if (value < 0)
			throw new ArgumentOutOfRangeException(nameof(value), value, "Argument is out of range of valid values.");
		if (value > int.MaxValue)
			throw new ArgumentOutOfRangeException(nameof(value), value, "Argument is out of range of valid values.");

		// Shrinking only lowers length; the buffer keeps its capacity and the bytes past the new
		// length stay in it.
		length = value;
		EnsureCapacity(value);
	}

	/// <summary>
	/// Exposes the internal buffer of the <see cref="PooledBufferMemoryStream"/> object.
	/// </summary>
	/// <returns></returns>
	public virtual byte[] GetBuffer() => buffer;

	/// <summary>
	/// When overridden in a derived class, reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.
	/// </summary>
	/// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte array with the values between <paramref name="offset"/> and (<paramref name="offset"/> + <paramref name="count"/> - 1) replaced by the bytes read from the current source.</param>
	/// <param name="offset">The zero-based byte offset in <paramref name="buffer"/> at which to begin storing the data read from the current stream.</param>
	/// <param name="count">The maximum number of bytes to be read from the current stream.</param>
	/// <returns>
	/// The total number of bytes read into the buffer. This can be less than the number of bytes requested if that many bytes are not currently available, or zero (0) if the end of the stream has been reached.
	/// </returns>
	/// <exception cref="System.ArgumentException">The sum of offset and count is larger than the buffer length.</exception>
	/// <exception cref="System.ArgumentNullException">buffer is null.</exception>
	/// <exception cref="System.ArgumentOutOfRangeException">offset or count is negative.</exception>
	/// <exception cref="System.IO.IOException">An I/O error occurs.</exception>
	/// <exception cref="System.NotSupportedException">The stream does not support reading.</exception>
	/// <exception cref="System.ObjectDisposedException">Methods were called after the stream was closed.</exception>
	public override int Read(byte[] buffer, int offset, int count)
	{
		EnsureNotDisposed();
		ArgumentValidator.ValidateBuffer(buffer, offset, count);

		// Also covers a position moved past the end by Seek or Position, which would otherwise
		// give a negative count.
		if (position >= length) return 0;
		// Example: length 100, position 90, count 50 reads 10 bytes.
		var numberOfBytes = (int)Math.Min(length - position, count);

		Array.Copy(this.buffer, position, buffer, offset, numberOfBytes);
		position += numberOfBytes;

		return numberOfBytes;
	}

	/// <summary>
	/// When overridden in a derived class, writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
	/// </summary>
	/// <param name="buffer">An array of bytes. This method copies <paramref name="count"/> bytes from <paramref name="buffer"/> to the current stream.</param>
	/// <param name="offset">The zero-based byte offset in <paramref name="buffer"/> at which to begin copying bytes to the current stream.</param>
	/// <param name="count">The number of bytes to be written to the current stream.</param>
	/// <exception cref="System.ArgumentException">The sum of offset and count is greater than the buffer length.</exception>
	/// <exception cref="System.ArgumentNullException">buffer is null.</exception>
	/// <exception cref="System.ArgumentOutOfRangeException">offset or count is negative.</exception>
	/// <exception cref="System.ObjectDisposedException">Methods were called after the stream was closed.</exception>
	public override void Write(byte[] buffer, int offset, int count)
	{
		EnsureNotDisposed();
		ArgumentValidator.ValidateBuffer(buffer, offset, count);

		// Written as int; position + count past int.MaxValue would overflow here.
		var newPosition = this.position + count;
		// Growing before the copy means Array.Copy never writes past the rented array, even when
		// position is beyond length.
		EnsureCapacity(newPosition);

		Array.Copy(buffer, offset, this.buffer, position, count);
		this.position = newPosition;

		// A write inside existing data leaves length unchanged; only writes past the end extend
		// it.
		if (newPosition > length) length = newPosition;
	}

	/// <summary>
	/// Returns byte array from internal pooled buffer TRIMMED to the actual length.
	/// </summary>
	public virtual byte[] ToArray()
	{
		// Unlike the other members, this does not check for disposal; after Dispose it returns an
		// empty array because Free has set buffer to null.
		if (buffer == null) return new byte[0];
		return ArrayExtensions2.AsSegment(buffer, 0, (int)length).ToArray();
	}

	/// <summary>
	/// Writes the internal buffer to the specified stream using its <see cref="Write(byte[],int,int)"/> method.
	/// </summary>
	public void WriteTo(Stream stream)
	{
		EnsureNotDisposed();
		if (buffer == null) return;
		// Writes only the first length bytes, never the unused tail of the rented array.
		stream.Write(buffer, 0, (int)length);
	}

	/// <summary>
	/// Returns an indexed byte from the internal buffer.
	/// </summary>
	public virtual byte GetByte(long index)
	{
		EnsureNotDisposed();

		if (index < 0) throw new ArgumentOutOfRangeException(nameof(index), index, "Argument is out of range of valid values.");
		// Checked against length, not capacity, so bytes past the data cannot be read even though
		// the array holds them.
		if (index > length - 1) throw new ArgumentOutOfRangeException(nameof(index), index, "Argument is out of range of valid values.");

		return buffer[index];
	}

	/// <summary>
	/// Returns the internal buffer to the pool and sets position to the zero.
	/// </summary>
	public void Reset()
	{
		// The stream stays usable after Reset; the next write rents a fresh buffer.
		Free();
		position = 0;
		length = 0;
	}

	/// <summary>
	/// Releases the unmanaged resources used by the <see cref="T:System.IO.Stream"/> and optionally releases the managed resources.
	/// </summary>
	/// <param name="disposing">Pass true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			Free();
			// Set after Free so that Free runs while the object still counts as live.
			isDisposed = true;
		}

		base.Dispose(disposing);
	}

	/// <summary>
	/// Throws an <see cref="ObjectDisposedException"/> if the stream is disposed.
	/// </summary>
	/// <exception cref="ObjectDisposedException">When stream is disposed.</exception>
	protected virtual void EnsureNotDisposed()
	{
		if (isDisposed) throw new ObjectDisposedException(nameof(PooledBufferMemoryStream));
	}

	private void EnsureCapacity(long desiredCapacity)
	{
		// A buffer that is already large enough is kept as it is, so shrinking never gives memory
		// back to the pool.
		if (buffer != null && buffer.Length >= desiredCapacity) return;

		var normalizedCapacity = GetNormalizedBufferCapacity(desiredCapacity);
		SetCapacity(normalizedCapacity);
	}

	private void SetCapacity(long value)
	{
		// Rent may return a larger array than asked for, which the length check above then counts
		// as spare capacity.
		var newBuffer = bufferPool.Rent((int)value);
		// Copies the whole old array, not just length bytes, so data written past length by
		// earlier writes carries over.
		if (buffer != null) Buffer.BlockCopy(buffer, 0, newBuffer, 0, buffer.Length);
		// Free clears and returns the old buffer, so the copy must happen first.
		Free();
		buffer = newBuffer;
	}

	private int GetNormalizedBufferCapacity(long desiredCapacity)
	{
		if (desiredCapacity <= minimalBufferSize) return minimalBufferSize;
		// Rounds up to a power of two, e.g. 300 becomes 512 and 1025 becomes 2048, so repeated
		// small writes need only logarithmically many regrowths.
		return (int)Math.Pow(2, Math.Ceiling(Math.Log(desiredCapacity, 2)));
	}

	private void Free()
	{
		if (buffer == null) return;
		// Zeroing the array before returning it keeps this stream's data out of whatever rents the
		// array next.
		Array.Clear(buffer, 0, buffer.Length);
		bufferPool.Return(buffer);
		buffer = null;
	}
}
