using System;
using System.IO;
using Rebex.IO.Compression;

/// <summary>Implements a stream with raw Deflate, ZLIB or GZIP compression and decompression.</summary>
internal class DecompressionStream : Stream
{
    private readonly LeaveOpenStream innerStream;
    private readonly CompressionSettings mode;
    private readonly byte[] buffer;
    private readonly IStreamReader codec;

    internal IStreamReader ActiveCodec { get { return this.codec; } }

    internal LeaveOpenStream InnerStream { get { return this.innerStream; } }

    internal CompressionSettings Mode { get { return this.mode; } }

    internal byte[] Buffer { get { return this.buffer; } }

    /// <summary>Initializes a new instance of the <see cref="DecompressionStream"/> class with the specified stream and mode, compression format and method. </summary>
    /// <param name="innerStream">The stream on which to perform the compression or decompression operation.</param>
    /// <param name="mode">The mode (compression or decompression).</param>
    /// <param name="format">The format to use.</param>
    /// <param name="method">The compression algorithm to use.</param>
    public DecompressionStream(Stream innerStream, CompressionSettings mode, BufferSettings format, CompressionMethod method)
        : this(innerStream, mode, format, method, false, null)
    {
    }

    /// <summary>
    /// Format picks the codec and mode only records the direction, so any format can be paired with
    /// either mode. The inner stream is wrapped only after every argument check passes, so a throw
    /// here leaves the caller's stream untouched.
    /// </summary>
    internal DecompressionStream(Stream innerStream, CompressionSettings mode, BufferSettings format, CompressionMethod method, bool leaveOpen, ILogWriter2 logWriter)
    {
        if (innerStream == null)
            throw new ArgumentNullException("inner", "Stream cannot be null.");

        // Only Mode0 (read) and Mode1 (write) are accepted; Read and Write each reject the other
        // one.
        if (mode < CompressionSettings.Mode0 || mode > CompressionSettings.Mode1)
            throw ArgumentHelper.CreateArgumentOutOfRange("mode", mode, "Specified mode is invalid.");

        switch (format)
        {
            case BufferSettings.Mode0:
            {
                // Stored is reported as unsupported rather than out of range, so callers can tell
                // a known but unhandled method from a bad value.
                if (method == CompressionMethod.Stored)
                    throw new NotSupportedException("Specified compression method is not supported.");

                if (method != CompressionMethod.Deflate && method != CompressionMethod.EnhancedDeflate)
                    throw ArgumentHelper.CreateArgumentOutOfRange("method", method, "Specified compression method is invalid.");

                // The buffer is 48 * 1024 + 1 = 49153 bytes. It is used for input chunks when
                // reading and for output chunks when writing.
                this.buffer = new byte[48 * 1024 + 1];
                DeflateCodec uot = new DeflateCodec(method == CompressionMethod.EnhancedDeflate, logWriter);
                this.codec = uot;
                break;
            }

            case BufferSettings.Mode1:
            {
                if (method == CompressionMethod.Stored)
                    throw new NotSupportedException("Specified compression method is not supported.");

                if (method != CompressionMethod.Deflate && method != CompressionMethod.EnhancedDeflate)
                    throw ArgumentHelper.CreateArgumentOutOfRange("method", method, "Specified compression method is invalid.");

                this.buffer = new byte[48 * 1024 + 1];
                InflateCodec uou = new InflateCodec(method == CompressionMethod.EnhancedDeflate, true, true);
                this.codec = uou;
                break;
            }

            case BufferSettings.Mode2:
                // This format takes plain Deflate only; EnhancedDeflate is rejected here even
                // though the other two formats accept it.
                if (method == CompressionMethod.Stored || method == CompressionMethod.EnhancedDeflate)
                    throw new NotSupportedException("Specified compression method is not supported.");

                if (method != CompressionMethod.Deflate)
                    throw ArgumentHelper.CreateArgumentOutOfRange("method", method, "Specified compression method is invalid.");

                this.buffer = new byte[48 * 1024 + 1];
                ZipInflateCodec uov = new ZipInflateCodec();
                this.codec = uov;
                break;
            default:
                throw ArgumentHelper.CreateArgumentOutOfRange("format", format, "Specified format is invalid.");
        }

        this.innerStream = new LeaveOpenStream(innerStream, leaveOpen);
        this.mode = mode;
    }

    /// <summary>Reads a number of decompressed bytes into the specified byte array.</summary>
    /// <param name="buffer">The array used to store decompressed bytes.</param>
    /// <param name="offset">The byte offset at which to begin storing the data read from the current stream.</param>
    /// <param name="count">The maximum number of bytes to be read from the current stream.</param>
    /// <returns>The number of bytes that were read into the byte array. If the end of the stream has been reached, zero or the number of bytes read is returned.</returns>
    public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
    {
        this.InnerStream.ThrowIfDisposed();
        if (this.Mode != CompressionSettings.Mode0)
            throw new NotSupportedException("The stream is not opened for reading.");

        if (buffer == null)
            throw new ArgumentNullException("buffer", "Output buffer cannot be null.");

        if (offset < 0 || offset > buffer.Length)
            throw ArgumentHelper.CreateArgumentOutOfRange("offset", offset, "Offset is outside the bounds of an array.");

        if (count < 0 || offset + count > buffer.Length)
            throw new ArgumentException("Count is outside the bounds of an array.", "count");

        if (count == 0)
            return 0;

        Int32 retval = 0;

        // Loops until the request is filled or the codec finishes, so a short count is returned
        // only at the end of the data. Running means the codec needs more input.
        for (;;)
        {
            Int32 n;

            switch (this.ActiveCodec.State)
            {
                case CompressionLevel.Running:
                {
                    n = this.InnerStream.Read(this.Buffer, 0, this.Buffer.Length);
                    // If the inner stream ends while the codec still expects input, the compressed
                    // data was cut short, so this throws instead of returning a partial result.
                    if (n <= 0)
                        throw new InvalidOperationException("Data does not end properly.");

                    this.ActiveCodec.InputData(this.Buffer, 0, n, ReadFlags.Default);
                    continue;
                }

                case CompressionLevel.DataAvailable:
                    break;

                case CompressionLevel.Finished:
                {
                    // Can return 0 on the first pass once the data has ended. Later calls keep
                    // returning 0.
                    return retval;
                }

                // Any other state goes round the loop again without reading input or taking
                // output.
                default:
                    continue;
            }

            // The codec may return less than count, so the offsets advance by what it actually
            // gave.
            n = this.ActiveCodec.OutputData(buffer, offset, count);

            offset += n;
            count -= n;
            retval += n;

            if (count == 0)
                return retval;
        }
    }

    /// <summary>Writes compressed bytes to the underlying stream from the specified byte array.</summary>
    /// <param name="buffer">The input byte array.</param>
    /// <param name="offset">The byte offset in buffer at which to begin copying bytes to the current stream.</param>
    /// <param name="count">The number of bytes to copy from buffer to the current stream.</param>
    public override void Write(Byte[] buffer, Int32 offset, Int32 count)
    {
        this.InnerStream.ThrowIfDisposed();
        if (this.Mode != CompressionSettings.Mode1)
            throw new NotSupportedException("The stream is not opened for writing.");

        if (buffer == null)
            throw new ArgumentNullException("buffer", "Input buffer cannot be null.");

        if (offset < 0 || offset > buffer.Length)
            throw ArgumentHelper.CreateArgumentOutOfRange("offset", offset, "Offset is outside the bounds of an array.");

        if (count < 0 || offset + count > buffer.Length)
            throw new ArgumentException("Count is outside the bounds of an array.", "count");

        // This check comes before the count == 0 shortcut, so even an empty write throws once the
        // compressed data has ended.
        if (this.ActiveCodec.State != CompressionLevel.Running)
            throw new InvalidOperationException("Unable to accept more data because the compressed data has already ended.");

        if (count == 0)
            return;

        this.ActiveCodec.InputData(buffer, offset, count, ReadFlags.Default);
        // Drains all output produced by this input before returning, so the codec never holds a
        // backlog between calls.
        this.WriteBuffer();
    }

    private void WriteBuffer()
    {
        // A zero-length output just rechecks the state. The loop ends only when the codec leaves
        // DataAvailable.
        while (this.ActiveCodec.State == CompressionLevel.DataAvailable)
        {
            Int32 n = this.ActiveCodec.OutputData(this.Buffer, 0, this.Buffer.Length);
            if (n <= 0)
                continue;

            this.InnerStream.Write(this.Buffer, 0, n);
        }
    }

    /// <summary>The <see cref="Flush"/> method works only when the stream is opened for writing.</summary>
    public override void Flush()
    {
        this.InnerStream.ThrowIfDisposed();
        // In read mode Flush is a no-op. In write mode only the inner stream is flushed; the codec
        // is not asked for more output.
        if (this.mode != CompressionSettings.Mode1)
            return;

        // Flush the destination stream.
        this.InnerStream.Flush();
    }

    /// <summary>Gets a value indicating whether the current stream supports reading.</summary>
    public override Boolean CanRead
    {
        get
        {
            // Returns false whenever the inner stream cannot read, whatever the mode.
            if (!this.InnerStream.CanRead)
                return false;

            return this.mode == CompressionSettings.Mode0;
        }
    }

    /// <summary>Gets a value indicating whether the current stream supports seeking.</summary>
    public override Boolean CanSeek
    {
        get
        {
            // After disposal this throws instead of returning false.
            this.InnerStream.ThrowIfDisposed();
            return false;
        }
    }

    /// <summary>Gets a value indicating whether the stream supports writing.</summary>
    public override Boolean CanWrite
    {
        get
        {
            if (!this.InnerStream.CanWrite)
                return false;

            return this.mode == CompressionSettings.Mode1;
        }
    }

    /// <summary>This property is not supported and always throws a <see cref="NotSupportedException"/> (the length of a compressed stream is unknown).</summary>
    public override Int64 Length => throw new System.NotSupportedException();

    /// <summary>This property is not supported and always throws a <see cref="NotSupportedException"/> (no seeking on stream).</summary>
    public override Int64 Position
    {
        get => throw new System.NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>This method seeks to a position within the current stream and  is not supported, it always throws a <see cref="NotSupportedException"/> (no seeking on stream).</summary>
    public override Int64 Seek(Int64 offset, SeekOrigin origin)
        => throw new NotSupportedException();

    /// <summary>This method sets the length of the current stream  and is not supported, it always throws a <see cref="NotSupportedException"/> (no setting length on stream).</summary>
    public override void SetLength(Int64 value)
        => throw new NotSupportedException();

    /// <summary>Releases the unmanaged resources used by the <see cref="InnerStream"/> and optionally releases the managed resources.</summary>
    /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose(Boolean disposing)
    {
        // Cleanup goes through the wrapper that was built with the leaveOpen flag.
        if (disposing)
            this.InnerStream.DoCleanup();
    }
}
