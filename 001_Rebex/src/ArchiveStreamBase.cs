using System;
using System.IO;
using System.Linq;

/// <summary>
/// Represents a stream that can be read as well as seeked and where both operations can be performed independently.
/// </summary>
internal abstract class ArchiveStreamBase : NonClosingStream
{
    /// <summary>
    /// Shared by ReadBuffer and CopyData; CopyData grows it to at least 1 MiB before use.
    /// </summary>
    protected byte[] buffer;
    
    /// <summary>
    /// Initializes an instance of the <see cref="ArchiveStreamBase"/> class.
    /// </summary>
    /// <param name="stream">Underlaying stream.</param>
    /// <param name="leaveOpen">True if the underlaying stream should be left open upon closing the <see cref="ArchiveStreamBase"/>; false otherwise.</param>
    protected ArchiveStreamBase(Stream stream, bool leaveOpen) : base(stream, leaveOpen)
    {
    }

    /// <summary>
    /// Gets the number of bytes between the current position and the end of the stream.
    /// </summary>
    /// <value>The number of bytes remaining in the stream.</value>
    public virtual long RemainingBytes
    {
        get { return Length - Position; }
    }

    public int ReadInto(byte[] buffer, int offset, int count)
    {
        return StreamReader2.ReadFully(this, buffer, offset, count);
    }
    
    /// <summary>
    /// Reads buffer with specified length to the shared buffer.
    /// </summary>
    /// <exception cref="System.IO.EndOfStreamException">End of stream has been reached.</exception>
    protected void ReadBuffer(int count) => ReadExactly(buffer, 0, count);

    /// <summary>
    /// Reads data from a stream and ensures that requested length has been read.
    /// </summary>
    /// <param name="buffer">An array of bytes used for reading. When this method returns, the buffer contains the specified byte array with the values between offset and (offset + count - 1) replaced by the bytes read from the current source.</param>
    /// <param name="offset">The byte offset in buffer at which to begin reading data from the stream.</param>
    /// <param name="count">The number of bytes to be read from the stream.</param>
    public void ReadExactly(byte[] buffer, int offset, int count)
    {
        // Any shortfall is treated as end of stream, even a partial read.
        if (ReadInto(buffer, offset, count) != count)
            throw new EndOfStreamException("Unable to read beyond the end of the stream.");
    }
    
    /// <summary>
    /// Copies data within the stream in chunks.
    /// </summary>
    /// <param name="processor">Callback notified about each processed chunk.</param>
    /// <param name="processorArg">Argument passed to the callback.</param>
    /// <param name="source">Source stream position.</param>
    /// <param name="destination">Destination stream position.</param>
    /// <param name="length">The number of bytes to be processed.</param>
    public void CopyData<T>(ItemCallback<T> processor, T processorArg, long source, long destination, long length)
    {
        // Returns before the buffer is allocated, and no progress is reported.
        if (length == 0)
            return;

        // 1048576 bytes is 1 MiB. A larger existing buffer is kept.
        if (buffer == null || buffer.Length < 1048576)
            buffer = new byte[1048576];

        // When the ranges overlap and the destination follows the source, a forward copy would
        // overwrite source bytes before reading them. In that case the copy runs from the end.
        if (source < destination)
        {
            if (source + length <= destination)
                CopyForward(processor, processorArg, source, destination, length);
            else
                CopyBackward(processor, processorArg, source, destination, length);
        }
        else if (source > destination)
        {
            CopyForward(processor, processorArg, source, destination, length);
        }
    }
    
    /// <summary>
    /// Copies chunks starting at the end of the data, for overlapping ranges where the destination follows the source.
    /// </summary>
    /// <param name="processor">Callback notified about each processed chunk.</param>
    /// <param name="processorArg">Argument passed to the callback.</param>
    /// <param name="source">Source stream position.</param>
    /// <param name="destination">Destination stream position.</param>
    /// <param name="length">The number of bytes to be processed.</param>
    private void CopyBackward<T>(ItemCallback<T> processor, T processorArg, long source, long destination, long length)
    {
        do
        {
            // Takes chunks from the end. With length 2.5 MiB this copies [1.5, 2.5), then [0.5,
            // 1.5), then [0, 0.5).
            int count = (int)Math.Min(length, buffer.Length);
            length -= count;
            Seek(source + length, SeekOrigin.Begin);
            ReadBuffer(count);
            Seek(destination + length, SeekOrigin.Begin);
            Write(buffer, 0, count);
            // Progress is reported per chunk, after its write, with that chunk's byte count.
            if (processor != null)
                processor.ReportProgress(processorArg, count);
        }
        while (length > 0);
    }

    /// <summary>
    /// Copies chunks starting at the beginning of the data.
    /// </summary>
    /// <param name="processor">Callback notified about each processed chunk.</param>
    /// <param name="processorArg">Argument passed to the callback.</param>
    /// <param name="source">Source stream position.</param>
    /// <param name="destination">Destination stream position.</param>
    /// <param name="length">The number of bytes to be processed.</param>
    private void CopyForward<T>(ItemCallback<T> processor, T processorArg, long source, long destination, long length)
    {
        long offset = 0;
        // Runs at least once; CopyData has already returned for a length of 0.
        do
        {
            int count = (int)Math.Min(length - offset, buffer.Length);
            Seek(source + offset, SeekOrigin.Begin);
            ReadBuffer(count);
            Seek(destination + offset, SeekOrigin.Begin);
            Write(buffer, 0, count);
            offset += count;
            if (processor != null)
                processor.ReportProgress(processorArg, count);
        }
        while (offset < length);
    }
}
