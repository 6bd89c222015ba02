using System;
using System.IO;
using Rebex.IO.Compression;

/// <summary>
/// Wraps a .NET stream and produces data in the Deflate, zlib or GZip format while reading or writing.
/// </summary>
/// <remarks>
/// <para>
/// This class produces data in the Deflate compression format, according to
/// <a href="https://tools.ietf.org/html/rfc1951">RFC 1951 (Deflate Compressed Data Format Specification)</a>.
/// <a href="https://tools.ietf.org/html/rfc1950">RFC 1950 (ZLIB Compressed Data Format Specification)</a> is also supported.
/// </para>
/// </remarks>
internal class CompressionStream : Stream
{
	private readonly NonClosingStream m_substream;
	private readonly ArchiveEncoding m_mode;
	private readonly byte[] m_buffer;
	private readonly ICompressor m_algorithm;
	/// <summary>
	/// True while disposing should finish the compressed data. Write, Flush and OpenEntry clear it
	/// around their engine calls, so if one of them throws it stays false and Dispose skips
	/// FinishCompression.
	/// </summary>
	private bool m_needsFinish;
	/// <summary>
	/// Set at the start of Dispose, so any later call returns at once, even if finishing threw.
	/// </summary>
	private bool m_disposed;

	/// <summary>
	/// Gets the compression engine instance.
	/// </summary>
	internal ICompressor Engine
	{
		get { return m_algorithm; }
	}

	/// <summary>
	/// Gets the decorated <see cref="Stream"/> object.
	/// </summary>
	internal NonClosingStream InnerStream
	{
		get { return m_substream; }
	}

	/// <summary>
	/// Gets the mode in which the stream was opened.
	/// </summary>
	internal ArchiveEncoding Mode
	{
		get { return m_mode; }
	}

	/// <summary>
	/// Gets or sets a value indicating whether the compressed data still has to be finished when the stream is disposed.
	/// </summary>
	internal bool NeedsFinish
	{
		get { return m_needsFinish; }
		set { m_needsFinish = value; }
	}

	#region Construction

	/// <summary>
	/// Initializes a new instance of the <see cref="CompressionStream"/> class.
	/// </summary>
	/// <param name="inner">The stream to be decorated.</param>
	/// <param name="mode">The mode in which the stream is to be opened.</param>
	/// <param name="format">The format of the compression.</param>
	/// <param name="method">The compression method used.</param>
	public CompressionStream(Stream inner, ArchiveEncoding mode, ArchiveCompressionSettings format, CompressionMethod method) : this(inner, mode, format, method, 6)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CompressionStream"/> class
	/// with the specified format, method and compression level.
	/// </summary>
	/// <param name="inner">The stream to be decorated.</param>
	/// <param name="mode">The mode in which the stream is to be opened.</param>
	/// <param name="format">The format of the compression.</param>
	/// <param name="method">The compression method used.</param>
	/// <param name="level">The compression level.</param>
	public CompressionStream(Stream inner, ArchiveEncoding mode, ArchiveCompressionSettings format, CompressionMethod method, int level) : this(inner, mode, false, new CompressionInfo(format, method, level, null))
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CompressionStream"/> class
	/// with the specified compression options.
	/// </summary>
	/// <param name="inner">The stream to be decorated.</param>
	/// <param name="mode">The mode in which the stream is to be opened.</param>
	/// <param name="leaveOpen">Whether the underlying <paramref name="inner">stream</paramref> should remain open when the stream is disposed.</param>
	/// <param name="options">The compression options to use.</param>
	internal CompressionStream(Stream inner, ArchiveEncoding mode, bool leaveOpen, CompressionInfo options)
	{
		if (inner == null)
			throw new ArgumentNullException("inner", "Stream cannot be null.");
		switch (mode)
		{
			case ArchiveEncoding.Compress:
			case ArchiveEncoding.Decompress:
				break;
			default:
				throw ArgumentChecks.ArgumentOutOfRange("mode", mode, "Specified mode is invalid.");
		}

		m_buffer = new byte[49153];
		m_algorithm = CreateAlgorithm(options);
		m_substream = new NonClosingStream(inner, leaveOpen);
		m_mode = mode;
		// A new stream has fed nothing yet but still owes a finish, so disposing an unused
		// Compress stream still calls FinishCompression.
		m_needsFinish = true;
	}

	/// <summary>
	/// Stored is rejected for every format, and GZip also rejects EnhancedDeflate.
	/// </summary>
	private static ICompressor CreateAlgorithm(CompressionInfo options)
	{
		bool enhanced = options.Method == CompressionMethod.EnhancedDeflate;
		switch (options.Header)
		{
			case ArchiveCompressionSettings.Raw:
				{
					switch (options.Method)
					{
						case CompressionMethod.Stored:
							throw new NotSupportedException("Specified compression method is not supported.");
						case CompressionMethod.Deflate:
						case CompressionMethod.EnhancedDeflate:
							break;
						default:
							throw ArgumentChecks.ArgumentOutOfRange("method", options.Method, "Specified compression method is invalid.");
					}
					// Several workers are built only when DataOffset exceeds 1 and Size is
					// positive. Otherwise a single worker is returned.
					if (options.DataOffset > 1 && options.Size > 0)
					{
						IDeflateWorker[] workers = new IDeflateWorker[options.DataOffset];
						for (int i = 0; i < workers.Length; i++)
						{
							workers[i] = new IDeflateWorker(enhanced, options.Size + 1, 49152, 10, options.Encoding);
						}
						return new CompressionScheduler(workers, options.DataSize);
					}
					return new IDeflateWorker(enhanced, options.Size, 49152, 9, options.Encoding);
				}
			case ArchiveCompressionSettings.Zlib:
				switch (options.Method)
				{
					case CompressionMethod.Stored:
						throw new NotSupportedException("Specified compression method is not supported.");
					case CompressionMethod.Deflate:
					case CompressionMethod.EnhancedDeflate:
						break;
					default:
						throw ArgumentChecks.ArgumentOutOfRange("method", options.Method, "Specified compression method is invalid.");
				}
				return new InflaterWithHeader(enhanced, options.Size, 49152, true, true);
			case ArchiveCompressionSettings.Gzip:
				switch (options.Method)
				{
					case CompressionMethod.Deflate:
						break;
					case CompressionMethod.Stored:
					case CompressionMethod.EnhancedDeflate:
						throw new NotSupportedException("Specified compression method is not supported.");
					default:
						throw ArgumentChecks.ArgumentOutOfRange("method", options.Method, "Specified compression method is invalid.");
				}
				return new DeflateEncoder(options.Size);
			default:
				throw ArgumentChecks.ArgumentOutOfRange("format", options.Header, "Specified format is invalid.");
		}
	}

	#endregion

	#region Reading

	/// <summary>
	/// Reads data from this stream into the provided buffer and advances the position within the stream.
	/// </summary>
	/// <param name="buffer">Array to receive the input data.</param>
	/// <param name="offset">Position in <paramref name="buffer">buffer</paramref> at which to store the input data.</param>
	/// <param name="count">Number of bytes requested.</param>
	/// <returns>
	/// Number of bytes actually read into <paramref name="buffer">buffer</paramref>, or 0 if the end
	/// of the stream is reached before any bytes are read.
	/// </returns>
	public override int Read(byte[] buffer, int offset, int count)
	{
		m_substream.CheckDisposed();
		if (m_mode != ArchiveEncoding.Decompress)
			throw new NotSupportedException("The stream is not opened for reading.");
		if (buffer == null)
			throw new ArgumentNullException("buffer", "Output buffer cannot be null.");
		if (offset < 0 || offset > buffer.Length)
			throw ArgumentChecks.ArgumentOutOfRange("offset", offset, "Offset is outside the bounds of an array.");
		if (count < 0 || offset + count > buffer.Length)
			throw new ArgumentException("Count is outside the bounds of an array.", "count");
		// A zero-length request returns 0 without touching the engine or the inner stream, the
		// same value that marks end of data.
		if (count == 0)
			return 0;

		int n;
		int total = 0;

		while (true)
		{
			switch (m_algorithm.State)
			{
				case CompressorState.NewInput:
					// End of the inner stream is fed as a Finish with no bytes, so input that ends
					// early finishes the engine instead of raising an error.
					n = m_substream.Read(m_buffer, 0, m_buffer.Length);
					if (n <= 0)
						m_algorithm.SetInput(m_buffer, 0, 0, FlushMode.Finish);
					else
						m_algorithm.SetInput(m_buffer, 0, n, FlushMode.None);
					continue;

				case CompressorState.Error2:
					break;

				case CompressorState.FinishPending:
					// The call can return fewer bytes than requested, and 0 once the engine has
					// nothing left.
					return total;

				// Any other state loops again without reading input or copying output.
				default:
					continue;
			}
			// Output is copied only in the Error2 state. The loop ends when count reaches 0 or the
			// engine reaches FinishPending.
			n = m_algorithm.Process(buffer, offset, count);
			offset += n;
			count -= n;
			total += n;
			if (count == 0)
				return total;
		}
	}

	#endregion

	#region Writing

	/// <summary>
	/// Writes data to this stream and advances the position within the stream.
	/// </summary>
	/// <param name="buffer">Array that provides the output data.</param>
	/// <param name="offset">Position in <paramref name="buffer">buffer</paramref> from which to read the output data.</param>
	/// <param name="count">Number of bytes to be written.</param>
	public override void Write(byte[] buffer, int offset, int count)
	{
		m_substream.CheckDisposed();
		if (m_mode != ArchiveEncoding.Compress)
			throw new NotSupportedException("The stream is not opened for writing.");
		if (buffer == null)
			throw new ArgumentNullException("buffer", "Input buffer cannot be null.");
		if (offset < 0 || offset > buffer.Length)
			throw ArgumentChecks.ArgumentOutOfRange("offset", offset, "Offset is outside the bounds of an array.");
		if (count < 0 || offset + count > buffer.Length)
			throw new ArgumentException("Count is outside the bounds of an array.", "count");
		// Writes are accepted only while the engine is in NewInput.
		if (m_algorithm.State != CompressorState.NewInput)
			throw new InvalidOperationException("Unable to accept more data because the stream has already been closed.");
		if (count == 0)
			return;

		// Cleared around the engine calls so that if Feed or WriteOutput throws, Dispose does not
		// finish an engine left partway through a write.
		m_needsFinish = false;
		m_algorithm.SetInput(buffer, offset, count, FlushMode.None);
		WriteOutput();
		m_needsFinish = true;
	}

	/// <summary>
	/// Copies engine output to the inner stream in chunks of the internal buffer for as long as the
	/// engine stays in Error2.
	/// </summary>
	private void WriteOutput()
	{
		while (m_algorithm.State == CompressorState.Error2)
		{
			int n = m_algorithm.Process(m_buffer, 0, m_buffer.Length);
			if (n <= 0)
			{
				continue;
			}
			m_substream.Write(m_buffer, 0, n);
		}
	}

	/// <summary>
	/// Writes out the data compressed so far and flushes the underlying stream.
	/// </summary>
	public override void Flush()
	{
		m_substream.CheckDisposed();
		// A Decompress stream ignores Flush.
		if (m_mode != ArchiveEncoding.Compress)
			return;

		m_needsFinish = false;
		// A Sync flush makes the engine emit what has been fed so far, and only then is the inner
		// stream flushed.
		m_algorithm.SetInput(m_buffer, 0, 0, FlushMode.Sync);
		WriteOutput();
		m_substream.Flush();
		m_needsFinish = true;
	}

	/// <summary>
	/// Feeds an empty Finish and writes out the rest. Dispose calls it only when CanWrite and
	/// NeedsFinish are both true.
	/// </summary>
	internal void FinishCompression()
	{
		m_algorithm.SetInput(m_buffer, 0, 0, FlushMode.Finish);
		WriteOutput();
	}

	#endregion

	#region Stream members

	public override bool CanRead
	{
		get { return m_substream.CanRead && m_mode == ArchiveEncoding.Decompress; }
	}

	public override bool CanSeek
	{
		get
		{
			// CheckDisposed runs before the constant answer, so a disposed stream is reported the
			// same way as in Read and Write.
			m_substream.CheckDisposed();
			return false;
		}
	}

	public override bool CanWrite
	{
		get { return m_substream.CanWrite && m_mode == ArchiveEncoding.Compress; }
	}

	public override long Length
	{
		get { throw new NotSupportedException(); }
	}

	public override long Position
	{
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}

	protected override void Dispose(bool disposing)
	{
		if (!disposing)
			return;
		if (m_disposed)
			return;

		m_disposed = true;
		// CanWrite is false for Decompress streams and for inner streams that cannot be written,
		// so no closing data is written in those cases.
		if (CanWrite && m_needsFinish)
			FinishCompression();
		m_substream.Dispose();
	}

	#endregion
}
