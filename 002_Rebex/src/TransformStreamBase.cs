/*
 * Wraps an inner stream so data passing through is transformed by a subclass, with a
 * subclass-supplied header before it and trailer after it. In read mode Read returns header,
 * transformed inner data, then trailer; in write mode EncryptInput pushes the same sequence to the
 * inner stream, and Finish emits the trailer. Both paths share one state that only moves forward
 * through Ready, Buffering, Draining and Closed, plus one 512-byte scratch buffer. Writing the
 * header takes one EncryptInput call while in Ready, which the encrypting subclasses make from
 * their constructors.
 */
using System;
using System.IO;

internal abstract class TransformStreamBase : LeaveOpenStream
{
    private readonly CompressionSettings mode;
    /// <summary>
    /// Scratch space that caps each transformed chunk at 512 bytes in both directions.
    /// </summary>
    private readonly Byte[] buffer;
    /// <summary>
    /// Header and trailer are fetched lazily on first use; the positions track how much of each has
    /// been emitted, so a small caller buffer can take them over several calls.
    /// </summary>
    private Byte[] header;
    private Byte[] trailer;
    private Int32 headerPosition;
    private Int32 trailerPosition;
    private BufferState state;
    /// <summary>
    /// Starts true and is false only while Write runs, so if EncryptBlock or the inner write
    /// throws, Finish skips the trailer.
    /// </summary>
    private Boolean writeCompleted;
    /// <summary>
    /// Makes Finish emit the trailer at most once.
    /// </summary>
    private Boolean finished;

    protected abstract void EncryptBlock(Byte[] src, Int32 srcOffset, Int32 count, Byte[] dest, Int32 destOffset);

    protected abstract Byte[] GetHeaderBytes();

    protected abstract Byte[] GetTrailerBytes();

    public TransformStreamBase(Stream innerStream, CompressionSettings mode, Boolean leaveOpen)
        : base(innerStream, leaveOpen)
    {
        if (innerStream == null)
            throw new ArgumentNullException("inner", "Stream cannot be null.");

        if (mode < CompressionSettings.Mode0 || mode > CompressionSettings.Mode1)
            throw ArgumentHelper.CreateArgumentOutOfRange("mode", mode, "Specified mode is invalid.");

        this.mode = mode;
        this.buffer = new Byte[512];
        this.writeCompleted = true;
    }

    private Int32 ReadHeader(Byte[] dest, Int32 offset, Int32 count)
    {
        if (this.header == null)
            this.header = this.GetHeaderBytes();

        // Copies what is left of the header, up to count: with an 18-byte header and count 10, the
        // first call returns 10 and the next returns 8.
        Int32 n = Math.Min(this.header.Length - this.headerPosition, count);
        Array.Copy(this.header, this.headerPosition, dest, offset, n);
        this.headerPosition += n;
        return n;
    }

    private Int32 ReadTrailer(Byte[] dest, Int32 offset, Int32 count)
    {
        if (this.trailer == null)
            this.trailer = this.GetTrailerBytes();

        Int32 n = Math.Min(this.trailer.Length - this.trailerPosition, count);
        Array.Copy(this.trailer, this.trailerPosition, dest, offset, n);
        this.trailerPosition += n;
        return n;
    }

    public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
    {
        this.ThrowIfDisposed();
        if (this.mode != CompressionSettings.Mode0)
            throw new NotSupportedException("The stream is not opened for reading.");

        if (buffer == null)
            throw new ArgumentNullException("buffer", "Output buffer cannot be null.");

        if (offset < 0 || offset > buffer.Length)
            throw ArgumentHelper.CreateArgumentOutOfRange("offset", offset, "Offset is outside the bounds of an array.");

        if (count < 0 || offset + count > buffer.Length)
            throw new ArgumentException("Count is outside the bounds of an array.", "count");

        if (count == 0)
            return 0;

        Int32 total = 0;

        while (count > 0)
        {
            Int32 n;

            switch (this.state)
            {
                case BufferState.Ready:
                    n = this.ReadHeader(buffer, offset, count);
                    offset += n;
                    count -= n;
                    total += n;
                    // Moves on only once the whole header is out; otherwise the next Read resumes
                    // from headerPosition.
                    if (this.headerPosition == this.header.Length)
                        this.state = BufferState.Buffering;
                    break;

                case BufferState.Buffering:
                    // Reads at most 512 inner bytes and transforms them straight into the caller's
                    // buffer, one output byte per inner byte.
                    n = Math.Min(this.buffer.Length, count);
                    n = base.Read(this.buffer, 0, n);
                    if (n > 0)
                    {
                        this.EncryptBlock(this.buffer, 0, n, buffer, offset);
                        offset += n;
                        count -= n;
                        total += n;
                    }
                    else
                    {
                        // A zero-byte inner read marks the end of input; the trailer follows on
                        // the next pass.
                        this.state = BufferState.Draining;
                    }
                    break;

                case BufferState.Draining:
                    n = this.ReadTrailer(buffer, offset, count);
                    offset += n;
                    count -= n;
                    total += n;
                    if (this.trailerPosition == this.trailer.Length)
                        this.state = BufferState.Closed;
                    break;

                // After the trailer, reads return only bytes gathered in this call, or 0.
                case BufferState.Closed:
                    return total;
            }
        }

        return total;
    }

    public override void Write(Byte[] buffer, Int32 offset, Int32 count)
    {
        this.ThrowIfDisposed();
        if (this.mode != CompressionSettings.Mode1)
            throw new NotSupportedException("The stream is not opened for writing.");

        if (buffer == null)
            throw new ArgumentNullException("buffer", "Input buffer cannot be null.");

        if (offset < 0 || offset > buffer.Length)
            throw ArgumentHelper.CreateArgumentOutOfRange("offset", offset, "Offset is outside the bounds of an array.");

        if (count < 0 || offset + count > buffer.Length)
            throw new ArgumentException("Count is outside the bounds of an array.", "count");

        this.writeCompleted = false;

        // In Buffering, EncryptInput consumes at most 512 bytes per pass, so a 1300-byte write
        // goes out in chunks of 512, 512 and 276.
        while (count > 0)
        {
            Int32 n = this.EncryptInput(buffer, offset, count);
            offset += n;
            count -= n;
        }

        this.writeCompleted = true;
    }

    protected Int32 EncryptInput(Byte[] src, Int32 srcOffset, Int32 count)
    {
        Int32 n = 0;

        switch (this.state)
        {
            case BufferState.Ready:
                // Writes the header and moves to Buffering whatever count is; the constructor call
                // with count 0 reaches this case.
                n = this.ReadHeader(this.buffer, 0, this.buffer.Length);
                base.Write(this.buffer, 0, n);
                this.state = BufferState.Buffering;
                break;

            case BufferState.Buffering:
                // Transformed bytes land in the scratch buffer, so the caller's array is not
                // modified.
                n = Math.Min(count, this.buffer.Length);
                this.EncryptBlock(src, srcOffset, n, this.buffer, 0);
                base.Write(this.buffer, 0, n);
                break;

            // On the write side only Finish sets Draining; this writes the trailer and closes the
            // stream to further input.
            case BufferState.Draining:
                n = this.ReadTrailer(this.buffer, 0, this.buffer.Length);
                base.Write(this.buffer, 0, n);
                this.state = BufferState.Closed;
                break;

            case BufferState.Closed:
                throw new InvalidOperationException("Unable to accept more data because the stream has already been closed.");
        }

        return n;
    }

    public override void Flush()
    {
        this.ThrowIfDisposed();
        if (this.mode != CompressionSettings.Mode1)
            return;

        base.Flush();
    }

    public override Boolean CanRead
    {
        get
        {
            if (!base.CanRead)
                return false;

            return this.mode == CompressionSettings.Mode0;
        }
    }

    public override Boolean CanSeek
    {
        get
        {
            this.ThrowIfDisposed();
            return false;
        }
    }

    public override Boolean CanWrite
    {
        get
        {
            if (!base.CanWrite)
                return false;

            return this.mode == CompressionSettings.Mode1;
        }
    }

    public override Int64 Length => throw new NotSupportedException();

    public override Int64 Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override Int64 Seek(Int64 offset, SeekOrigin origin)
        => throw new NotSupportedException();

    public override void SetLength(Int64 value)
        => throw new NotSupportedException();

    protected override void Finish()
    {
        if (!this.finished)
        {
            this.finished = true;

            // Only writable streams whose last Write completed emit the trailer; the inner Finish
            // runs on every call regardless.
            if (this.CanWrite && this.writeCompleted)
            {
                this.state = BufferState.Draining;
                this.EncryptInput(this.buffer, 0, 0);
            }
        }

        base.Finish();
    }

    private enum BufferState
    {
        Ready = 0,
        Buffering = 1,
        Draining = 2,
        Closed = 3,
    }
}
