/*
 * Frames a transformed payload as header, data and authentication code, using one forward-only
 * state machine for both reading and writing. For writing, a derived constructor calls
 * ProcessWrite once with no data to emit the header. Each Write then transforms caller bytes
 * through a 512-byte work buffer into the inner stream, and Dispose switches to Finalizing so the
 * auth code is written last. For reading, Read returns the header bytes first, then transformed
 * bytes from the inner stream, then the auth code once the inner stream reports end. Header and
 * auth code are fetched from the subclass on first use and cached.
 */
using System;
using System.IO;


#nullable disable

#region EncryptedStreamBase

/// <summary>
/// Handles basic encryption stream functionality: writes a header, transforms the data
/// and appends an authentication code when finished.
/// </summary>
internal abstract class EncryptedStreamBase : NonClosingStream
{
	#region Types

	/// <summary>
	/// States only advance forward, Initial to Processing to Finalizing to Completed, in both
	/// modes.
	/// </summary>
	private enum StreamState
	{
		Initial = 0,
		Processing = 1,
		Finalizing = 2,
		Completed = 3,
	}

	#endregion

	#region Fields

	private readonly ArchiveEncoding mode;
	private readonly byte[] workBuffer;

	private byte[] header;
	private byte[] authCode;
	/// <summary>
	/// Count of header bytes already handed out, so a small caller buffer can receive the header
	/// over several Read calls.
	/// </summary>
	private int headerPosition;
	private int authCodePosition;
	private StreamState state;
	/// <summary>
	/// Starts true so that a stream disposed without any Write still gets its auth code. It stays
	/// false if a Write throws partway.
	/// </summary>
	private bool writeCompleted;
	private bool disposed;

	#endregion

	#region Construction

	/// <summary>
	/// Initializes a new instance of the <see cref="EncryptedStreamBase"/> class with the specified
	/// underlying <paramref name="inner"/> stream and <paramref name="mode"/>.
	/// </summary>
	public EncryptedStreamBase(Stream inner, ArchiveEncoding mode, bool leaveOpen)
		: base(inner, leaveOpen)
	{
		if (inner == null)
			throw new ArgumentNullException(nameof(inner), "Stream cannot be null.");
		switch (mode)
		{
			case ArchiveEncoding.Read:
			case ArchiveEncoding.Write:
			{
				break;
			}
			default:
			{
				throw ArgumentChecks.CreateArgumentOutOfRangeException(nameof(mode), mode, "Specified mode is invalid.");
			}
		}

		this.mode = mode;
		// Caps each transform chunk at 512 bytes; for example, a 1200-byte Write in Processing
		// takes three ProcessWrite calls of 512, 512 and 176.
		workBuffer = new byte[512];
		writeCompleted = true;
	}

	#endregion

	#region Abstract members

	protected abstract void TransformBlock(byte[] inputBytes, int inputOffset, int inputCount, byte[] outputBytes, int outputOffset);

	protected abstract byte[] GetHeader();

	protected abstract byte[] GetAuthCode();

	#endregion

	#region Helpers

	private int CopyHeader(byte[] buffer, int offset, int count)
	{
		if (header == null)
			header = GetHeader();

		// With a 12-byte header at position 0 and count 5, successive calls copy 5, 5 and then 2
		// bytes.
		int localCount = Math.Min(header.Length - headerPosition, count);
		Array.Copy(header, headerPosition, buffer, offset, localCount);
		headerPosition += localCount;
		return localCount;
	}

	private int CopyAuthCode(byte[] buffer, int offset, int count)
	{
		if (authCode == null)
			authCode = GetAuthCode();

		int localCount = Math.Min(authCode.Length - authCodePosition, count);
		Array.Copy(authCode, authCodePosition, buffer, offset, localCount);
		authCodePosition += localCount;
		return localCount;
	}

	/// <summary>
	/// Writes the next portion of the output (header, transformed data or authentication code)
	/// into the underlying stream and returns the number of bytes processed.
	/// </summary>
	protected int ProcessWrite(byte[] buffer, int offset, int count)
	{
		int localCount = 0;
		switch (state)
		{
			case StreamState.Initial:
				// This consumes no caller bytes and returns the header length, so Write relies on
				// the derived constructor having already left Initial.
				localCount = CopyHeader(workBuffer, 0, workBuffer.Length);
				base.Write(workBuffer, 0, localCount);
				state = StreamState.Processing;
				break;
			case StreamState.Processing:
				localCount = Math.Min(count, workBuffer.Length);
				// The transform produces exactly localCount bytes at workBuffer[0], and the same
				// count is written on.
				TransformBlock(buffer, offset, localCount, workBuffer, 0);
				base.Write(workBuffer, 0, localCount);
				break;
			case StreamState.Finalizing:
				// Called from Dispose with count 0; after this any further ProcessWrite throws.
				localCount = CopyAuthCode(workBuffer, 0, workBuffer.Length);
				base.Write(workBuffer, 0, localCount);
				state = StreamState.Completed;
				break;
			case StreamState.Completed:
				throw new InvalidOperationException("Unable to accept more data because the stream has already been closed.");
		}

		return localCount;
	}

	#endregion

	#region Overrides

	public override int Read(byte[] buffer, int offset, int count)
	{
		CheckDisposed();
		if (mode != ArchiveEncoding.Read)
			throw new NotSupportedException("The stream is not opened for reading.");
		if (buffer == null)
			throw new ArgumentNullException(nameof(buffer), "Output buffer cannot be null.");
		if ((offset < 0) || (offset > buffer.Length))
			throw ArgumentChecks.CreateArgumentOutOfRangeException(nameof(offset), offset, "Offset is outside the bounds of an array.");
		if ((count < 0) || (offset + count > buffer.Length))
			throw new ArgumentException("Count is outside the bounds of an array.", nameof(count));
		if (count == 0)
			return 0;

		int totalCount = 0;
		int localCount;
		while (count > 0)
		{
			switch (state)
			{
				case StreamState.Initial:
					localCount = CopyHeader(buffer, offset, count);
					offset += localCount;
					count -= localCount;
					totalCount += localCount;

					// Data is only read from the inner stream once the whole header has been
					// delivered.
					if (headerPosition == header.Length)
						state = StreamState.Processing;
					break;
				case StreamState.Processing:
					localCount = Math.Min(workBuffer.Length, count);
					// A short read is passed through as is; only a zero result, meaning end of the
					// inner stream, moves on to the auth code.
					localCount = base.Read(workBuffer, 0, localCount);
					if (localCount > 0)
					{
						TransformBlock(workBuffer, 0, localCount, buffer, offset);
						offset += localCount;
						count -= localCount;
						totalCount += localCount;
						break;
					}

					state = StreamState.Finalizing;
					break;
				case StreamState.Finalizing:
					localCount = CopyAuthCode(buffer, offset, count);
					offset += localCount;
					count -= localCount;
					totalCount += localCount;

					if (authCodePosition == authCode.Length)
						state = StreamState.Completed;
					break;
				case StreamState.Completed:
					// Returns what was gathered in this call; every later Read returns 0.
					return totalCount;
			}
		}

		return totalCount;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		CheckDisposed();
		if (mode != ArchiveEncoding.Write)
			throw new NotSupportedException("The stream is not opened for writing.");
		if (buffer == null)
			throw new ArgumentNullException(nameof(buffer), "Input buffer cannot be null.");
		if ((offset < 0) || (offset > buffer.Length))
			throw ArgumentChecks.CreateArgumentOutOfRangeException(nameof(offset), offset, "Offset is outside the bounds of an array.");
		if ((count < 0) || (offset + count > buffer.Length))
			throw new ArgumentException("Count is outside the bounds of an array.", nameof(count));

		// Cleared for the duration of the loop so Dispose can tell whether the last Write
		// finished.
		writeCompleted = false;
		while (count > 0)
		{
			int localCount = ProcessWrite(buffer, offset, count);
			offset += localCount;
			count -= localCount;
		}
		writeCompleted = true;
	}

	public override void Flush()
	{
		CheckDisposed();
		// In read mode Flush does nothing beyond the disposed check.
		if (mode == ArchiveEncoding.Write)
			base.Flush();
	}

	public override bool CanRead => base.CanRead && mode == ArchiveEncoding.Read;

	public override bool CanSeek
	{
		get
		{
			CheckDisposed();
			return false;
		}
	}

	public override bool CanWrite => base.CanWrite && mode == ArchiveEncoding.Write;
	public override long Length => throw new NotSupportedException();
	public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long value) => throw new NotSupportedException();

	protected override void Dispose()
	{
		if (!disposed)
		{
			disposed = true;

			// The flag ensures the auth code is written at most once. CanWrite is checked before
			// base.Dispose, so the inner stream can still accept the final bytes.
			if (CanWrite && writeCompleted)
			{
				state = StreamState.Finalizing;
				ProcessWrite(workBuffer, 0, 0);
			}
		}

		base.Dispose();
	}

	#endregion
}

#endregion
