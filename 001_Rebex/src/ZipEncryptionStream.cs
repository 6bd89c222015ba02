/*
 * Streams encrypted entry data in one direction, set by mode, as a header, a payload and a footer
 * whose lengths the subclasses supply. A state field moves from Initial through Buffered and
 * Streaming to Ended. Reading pulls the header, then payload chunks of at most 512 bytes, then the
 * footer from the inner stream, and hands each to ReadHeader, DecryptBlock and ReadFooter in that
 * order. Writing gathers header and footer bytes across calls and passes payload chunks through
 * DecryptBlock. The stream cannot seek or report its length.
 */
using System;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Base class for streams that process encrypted data made of a header, a payload and a footer.
/// </summary>
internal abstract class ZipEncryptionStream : NonClosingStream {
    readonly ArchiveEncoding mode;
    readonly byte[] dataBuffer;
    /// <summary>
    /// Holds the whole encrypted length at first; once the header is processed it counts only the
    /// payload bytes still to pass, excluding header and footer.
    /// </summary>
    long remaining;
    byte[] headerBuffer;
    byte[] footerBuffer;
    /// <summary>
    /// Counts how many header bytes are filled; in write mode the header may arrive over several
    /// calls.
    /// </summary>
    int headerCount;
    int footerCount;
    State state;

    /// <summary>
    /// Transforms a block of the payload.
    /// </summary>
    protected abstract void DecryptBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);

    /// <summary>
    /// Gets the length of the header.
    /// </summary>
    protected abstract int HeaderLength { get; }

    /// <summary>
    /// Gets the length of the footer.
    /// </summary>
    protected abstract int FooterLength { get; }

    /// <summary>
    /// Processes the header data.
    /// </summary>
    protected abstract void ReadHeader(byte[] buffer, int offset, int count);

    /// <summary>
    /// Processes the footer data.
    /// </summary>
    protected abstract void ReadFooter(byte[] buffer, int offset, int count);

    protected ZipEncryptionStream(Stream inner, ArchiveEncoding mode, long length, bool leaveOpen) : base(inner, leaveOpen) {
        if (inner == null)
            throw new ArgumentNullException("inner", "Stream cannot be null.");
        // Only the values 0 and 1 pass; the cast to uint turns a negative value into a large one,
        // so it is rejected as well.
        if ((uint)mode > 1)
            throw ArgumentChecks.OutOfRange("mode", mode, "Specified mode is invalid.");

        this.mode = mode;
        this.remaining = length;
        this.dataBuffer = new byte[512];
    }

    /// <summary>
    /// Reads exactly the specified number of bytes from the inner stream.
    /// </summary>
    protected void ReadExactly(byte[] buffer, int offset, int count) {
        // A short read means the inner stream ended inside the encrypted data, which is reported
        // as a cryptographic error rather than as end of stream.
        if (StreamReader2.ReadFully(InnerStream, buffer, offset, count) < count)
            throw new CryptographicException("Not enough data within the encrypted stream.");
    }

    void ProcessHeader() {
        ReadHeader(headerBuffer, 0, headerBuffer.Length);
        // The state changes only after ReadHeader returns, so a failed header check leaves the
        // stream in Initial.
        state = State.Buffered;
    }

    void ProcessFooter() {
        ReadFooter(footerBuffer, 0, footerBuffer.Length);
        state = State.Ended;
    }

    void LoadHeader() {
        headerBuffer = new byte[HeaderLength];
        ReadExactly(headerBuffer, 0, headerBuffer.Length);
        headerCount = headerBuffer.Length;
    }

    void LoadFooter() {
        footerBuffer = new byte[FooterLength];
        ReadExactly(footerBuffer, 0, footerBuffer.Length);
        footerCount = footerBuffer.Length;
    }

    /// <summary>
    /// Copies as many bytes as still fit into the header, allocating it on first use, and returns
    /// how many it took so the caller can advance past them.
    /// </summary>
    int AppendHeader(byte[] buffer, int offset, int count) {
        if (headerBuffer == null)
            headerBuffer = new byte[HeaderLength];

        int length = Math.Min(headerBuffer.Length - headerCount, count);
        Array.Copy(buffer, offset, headerBuffer, headerCount, length);
        headerCount += length;
        return length;
    }

    int AppendFooter(byte[] buffer, int offset, int count) {
        if (footerBuffer == null)
            footerBuffer = new byte[FooterLength];

        int length = Math.Min(footerBuffer.Length - footerCount, count);
        Array.Copy(buffer, offset, footerBuffer, footerCount, length);
        footerCount += length;
        return length;
    }

    public override int Read(byte[] buffer, int offset, int count) {
        CheckDisposed();

        if (mode != ArchiveEncoding.Read)
            throw new NotSupportedException("The stream is not opened for reading.");
        if (buffer == null)
            throw new ArgumentNullException("buffer", "Output buffer cannot be null.");
        if (offset < 0 || offset > buffer.Length)
            throw ArgumentChecks.OutOfRange("offset", offset, "Offset is outside the bounds of an array.");
        if (count < 0 || offset + count > buffer.Length)
            throw new ArgumentException("Count is outside the bounds of an array.", "count");

        int total = 0;
        // Keeps calling until count is met or the footer is checked, so a call returns fewer bytes
        // than asked only at the end, and the zero bytes returned by the header step do not stop
        // the loop.
        while (count > 0 && state != State.Ended) {
            int read = ReadDecryptedData(buffer, offset, count);
            offset += read;
            count -= read;
            total += read;
        }

        return total;
    }

    /// <summary>
    /// Reads and decrypts the next part of the encrypted data.
    /// </summary>
    protected int ReadDecryptedData(byte[] buffer, int offset, int count) {
        int length = 0;

        switch (state) {
            // Reads and checks the header; with payload left the call returns 0 bytes, and with an
            // empty payload it falls through to read the footer at once.
            case State.Initial:
                LoadHeader();
                ProcessHeader();
                // Example: 100 bytes of AES-128 data with a 10-byte header and a 10-byte footer
                // leave 80 payload bytes.
                remaining -= HeaderLength + FooterLength;
                if (remaining != 0)
                    return length;
                state = State.Streaming;
                break;

            case State.Buffered:
                // The chunk is limited by the caller's count, the 512-byte buffer and the payload
                // still left, so it never reads into the footer.
                length = (int)Math.Min((long)Math.Min(count, dataBuffer.Length), remaining);
                length = base.Read(dataBuffer, 0, length);
                if (length <= 0)
                    throw new CryptographicException("Not enough data within the encrypted stream.");

                DecryptBlock(dataBuffer, 0, length, buffer, offset);
                remaining -= length;
                // After the last payload chunk the method falls through and reads and checks the
                // footer in the same call.
                if (remaining != 0)
                    return length;
                state = State.Streaming;
                break;

            case State.Streaming:
                break;

            default:
                return length;
        }

        LoadFooter();
        ProcessFooter();
        return length;
    }

    public override void Write(byte[] buffer, int offset, int count) {
        CheckDisposed();

        if (mode != ArchiveEncoding.Write)
            throw new NotSupportedException("The stream is not opened for writing.");
        if (buffer == null)
            throw new ArgumentNullException("buffer", "Input buffer cannot be null.");
        if (offset < 0 || offset > buffer.Length)
            throw ArgumentChecks.OutOfRange("offset", offset, "Offset is outside the bounds of an array.");
        if (count < 0 || offset + count > buffer.Length)
            throw new ArgumentException("Count is outside the bounds of an array.", "count");
        if (count == 0)
            return;

        // Each pass takes bytes for the current state only: header bytes until the header is full,
        // payload chunks transformed through dataBuffer and written on, then footer bytes until
        // ReadFooter can check them.
        while (count > 0) {
            int length;
            switch (state) {
                case State.Initial:
                    length = AppendHeader(buffer, offset, count);
                    offset += length;
                    count -= length;
                    // The header may arrive over several calls, so it is processed only once all
                    // HeaderLength bytes are collected.
                    if (headerCount == headerBuffer.Length) {
                        ProcessHeader();
                        remaining -= HeaderLength + FooterLength;
                    }
                    if (remaining == 0)
                        state = State.Streaming;
                    break;

                case State.Buffered:
                    length = (int)Math.Min((long)Math.Min(count, dataBuffer.Length), remaining);
                    DecryptBlock(buffer, offset, length, dataBuffer, 0);
                    offset += length;
                    count -= length;
                    remaining -= length;
                    base.Write(dataBuffer, 0, length);
                    if (remaining == 0)
                        state = State.Streaming;
                    break;

                case State.Streaming:
                    length = AppendFooter(buffer, offset, count);
                    count -= length;
                    if (footerCount == footerBuffer.Length)
                        ProcessFooter();
                    break;

                case State.Ended:
                    throw new InvalidOperationException("Unable to accept more data because the encrypted data has already ended.");
            }
        }
    }

    public override void Flush() {
        CheckDisposed();

        // Only write mode has data to push to the inner stream; in read mode Flush does nothing
        // beyond the disposal check.
        if (mode == ArchiveEncoding.Write)
            base.Flush();
    }

    public override bool CanRead {
        get {
            if (!base.CanRead)
                return false;
            // Each instance works one way, so reading needs both an open base stream and read
            // mode.
            return mode == ArchiveEncoding.Read;
        }
    }

    public override bool CanSeek {
        get {
            CheckDisposed();
            return false;
        }
    }

    public override bool CanWrite {
        get {
            if (!base.CanWrite)
                return false;
            return mode == ArchiveEncoding.Write;
        }
    }

    public override long Length {
        get { throw new NotSupportedException(); }
    }

    public override long Position {
        get { throw new NotSupportedException(); }
        set { throw new NotSupportedException(); }
    }

    public override long Seek(long offset, SeekOrigin origin) {
        throw new NotSupportedException();
    }

    public override void SetLength(long value) {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Initial: header pending; Buffered: payload passing; Streaming: payload done, footer pending;
    /// Ended: footer checked.
    /// </summary>
    enum State {
        Initial = 0,
        Buffered = 1,
        Streaming = 2,
        Ended = 3,
    }
}
