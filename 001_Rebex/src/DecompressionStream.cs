using System;
using System.IO;
using Rebex.IO.Compression;

/// <summary>
/// Wraps a .NET stream and decodes data in the Deflate, zlib or GZip format while reading or writing.
/// </summary>
internal class DecompressionStream : Stream
{
	private readonly NonClosingStream m_substream;
	private readonly ArchiveEncoding m_mode;
	private readonly byte[] m_buffer;
	private readonly ICompressor m_algorithm;

	/// <summary>
	/// Gets the decompression engine instance.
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
	/// Gets internal buffer used for transferring data between underlying stream and the algorithm.
	/// </summary>
	internal byte[] Buffer
	{
		// This is the same array Read fills from the inner stream. ArchiveReader passes it to the
		// header reader.
		get { return m_buffer; }
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="DecompressionStream"/> class.
	/// </summary>
	/// <param name="inner">The stream to be decorated.</param>
	/// <param name="mode">The mode in which the stream is to be opened.</param>
	/// <param name="format">The format of the compression.</param>
	/// <param name="method">The compression method used.</param>
	public DecompressionStream(Stream inner, ArchiveEncoding mode, ArchiveCompressionSettings format, CompressionMethod method) : this(inner, mode, format, method, false, null)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="DecompressionStream"/> class.
	/// </summary>
	/// <param name="inner">The stream to be decorated.</param>
	/// <param name="mode">The mode in which the stream is to be opened.</param>
	/// <param name="format">The format of the compression.</param>
	/// <param name="method">The compression method used.</param>
	/// <param name="leaveOpen">Whether the underlying <paramref name="inner">stream</paramref> should remain open when the stream is disposed.</param>
	/// <param name="log">The log sink passed to the Deflate decoder, or null.</param>
	internal DecompressionStream(Stream inner, ArchiveEncoding mode, ArchiveCompressionSettings format, CompressionMethod method, bool leaveOpen, ILogSink log)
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
		// The engine is created before the buffer, so an unsupported format or method throws
		// before anything is allocated or wrapped.
		m_algorithm = CreateAlgorithm(format, method, log);
		m_buffer = new byte[49153];
		m_substream = new NonClosingStream(inner, leaveOpen);
		m_mode = mode;
	}

	/// <summary>
	/// Same format and method rules as CompressionStream: Stored is never accepted and GZip takes
	/// only Deflate. The log sink reaches only the Raw engine.
	/// </summary>
	private static ICompressor CreateAlgorithm(ArchiveCompressionSettings format, CompressionMethod method, ILogSink log)
	{
		bool enhanced = method == CompressionMethod.EnhancedDeflate;
		switch (format)
		{
			case ArchiveCompressionSettings.Raw:
				switch (method)
				{
					case CompressionMethod.Stored:
						throw new NotSupportedException("Specified compression method is not supported.");
					case CompressionMethod.Deflate:
					case CompressionMethod.EnhancedDeflate:
						break;
					default:
						throw ArgumentChecks.ArgumentOutOfRange("method", method, "Specified compression method is invalid.");
				}
				return new DeflaterWithHeader(enhanced, log);

			case ArchiveCompressionSettings.Zlib:
				switch (method)
				{
					case CompressionMethod.Stored:
						throw new NotSupportedException("Specified compression method is not supported.");
					case CompressionMethod.Deflate:
					case CompressionMethod.EnhancedDeflate:
						break;
					default:
						throw ArgumentChecks.ArgumentOutOfRange("method", method, "Specified compression method is invalid.");
				}
				return new RawInflater(enhanced, true, true);

			case ArchiveCompressionSettings.Gzip:
				switch (method)
				{
					case CompressionMethod.Deflate:
						break;
					case CompressionMethod.Stored:
					case CompressionMethod.EnhancedDeflate:
						throw new NotSupportedException("Specified compression method is not supported.");
					default:
						throw ArgumentChecks.ArgumentOutOfRange("method", method, "Specified compression method is invalid.");
				}
				return new GzipInflater();

			default:
				throw ArgumentChecks.ArgumentOutOfRange("format", format, "Specified format is invalid.");
		}
	}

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
		// A zero-length request returns 0 without reading, the same value that marks end of data.
		if (count == 0)
			return 0;

		int n;
		int YW = 0;

		while (true)
		{
			switch (m_algorithm.State)
			{
				case CompressorState.NewInput:
					{
						n = m_substream.Read(m_buffer, 0, m_buffer.Length);
						// Unlike CompressionStream.Read, an inner stream that ends while the
						// engine still wants input is an error, not an end of data.
						if (n <= 0)
							throw new InvalidOperationException("Data does not end properly.");
						m_algorithm.SetInput(m_buffer, 0, n, FlushMode.None);
						continue;
					}

				case CompressorState.Error2:
					break;

				case CompressorState.FinishPending:
					// FinishPending ends the call with whatever has been copied so far, which is 0
					// if nothing was.
					return YW;

				default:
					// Any other state ends the call with whatever has been copied so far.
					return YW;
			}
			// count shrinks only by what Output returns. The loop leaves through the break below
			// once the caller's range is full.
			n = m_algorithm.Process(buffer, offset, count);
			offset += n;
			count -= n;
			YW += n;
			if (count == 0)
				break;
		}
		return YW;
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
		// Writes are accepted only while the engine is waiting for input.
		if (m_algorithm.State != CompressorState.NewInput)
			throw new InvalidOperationException("Unable to accept more data because the compressed data has already ended.");
		if (count == 0)
			return;

		m_algorithm.SetInput(buffer, offset, count, FlushMode.None);
		WriteOutput();
	}

	private void WriteOutput()
	{
		// Copies engine output to the inner stream for as long as the engine stays in Error2.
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
	/// Flushes the underlying stream when the stream is opened for writing.
	/// </summary>
	public override void Flush()
	{
		m_substream.CheckDisposed();
		// Only the inner stream is flushed. Unlike CompressionStream.Flush, nothing is fed to the
		// engine.
		if (m_mode == ArchiveEncoding.Compress)
			m_substream.Flush();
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
		// The inner stream is released only when called from Dispose, not from a finalizer.
		if (disposing)
			m_substream.Dispose();
	}

	#endregion
}
