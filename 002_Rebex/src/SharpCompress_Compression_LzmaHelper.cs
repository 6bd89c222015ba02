/*
 * Adds exact-length reads and in-place range moves to a seekable base stream, using a shared
 * scratch buffer that the methods resize as they need. ProcessRange moves length bytes from offset
 * start to offset end within the same stream. It picks the copy direction so that overlapping
 * bytes are not overwritten before they are read, and it reports each chunk to an optional
 * progress reporter. LittleEndianReader uses the same buffer to read and write little-endian
 * integers, read encoded strings and scan backward for a four-byte signature.
 */
using System;
using System.IO;
using System.Text;

internal abstract class BufferedBinaryStream : LeaveOpenStream
{
    /// <summary>
    /// Several methods replace this with a larger array, and later calls reuse whichever array is
    /// present.
    /// </summary>
    protected byte[] buffer;

    protected BufferedBinaryStream(Stream baseStream, bool leaveOpen)
        : base(baseStream, leaveOpen)
    {
    }

    public virtual long BytesRemaining
    {
        get { return Length - Position; }
    }

    public int ReadChunk(byte[] buffer, int offset, int count)
    {
        return BinaryCodec.Read(this, buffer, offset, count);
    }

    protected void FillBuffer(int count)
    {
        this.ReadExactly(buffer, 0, count);
    }

    public void ReadExactly(byte[] buffer, int offset, int count)
    {
        // Any shortfall, even one byte, counts as end of stream, so callers get all count bytes or
        // an exception.
        if (this.ReadChunk(buffer, offset, count) != count)
        {
            throw new EndOfStreamException("Unable to read beyond the end of the stream.");
        }
    }

    public void ProcessRange<T>(ProgressReporterBase<T> reporter, T state, long start, long end, long length)
    {
        if (length == 0L)
        {
            return;
        }

        if (buffer == null || buffer.Length < 1048576)
        {
            buffer = new byte[1048576];
        }

        // A forward copy is safe unless the destination lies after the source and overlaps it:
        // start 0, end 10, length 30 would overwrite bytes 10 to 29 before reading them, so that
        // case copies from the tail. Equal start and end copy nothing.
        if (start < end)
        {
            if (start + length > end)
            {
                this.CopyBackward<T>(reporter, state, start, end, length);
                return;
            }
            this.CopyForward<T>(reporter, state, start, end, length);
        }
        else if (start > end)
        {
            this.CopyForward<T>(reporter, state, start, end, length);
        }
    }

    private void CopyBackward<T>(ProgressReporterBase<T> reporter, T state, long start, long end, long length)
    {
        do
        {
            int num = buffer.Length;
            if (length < buffer.Length)
            {
                num = (int)length;
            }
            // Chunks come from the end: with length 3 MiB and a 1 MiB buffer, the first pass reads
            // at start + 2 MiB and writes at end + 2 MiB, leaving 2 MiB.
            length -= (long)num;
            this.Seek(start + length, SeekOrigin.Begin);
            this.FillBuffer(num);
            this.Seek(end + length, SeekOrigin.Begin);
            this.Write(buffer, 0, num);
            if (reporter != null)
            {
                reporter.Write(state, num);
            }
        }
        while (length > 0L);
    }

    private void CopyForward<T>(ProgressReporterBase<T> reporter, T state, long start, long end, long length)
    {
        long num = 0L;
        while (num < length)
        {
            int num2 = buffer.Length;
            // The last chunk is cut to what remains, so FillBuffer never reads past the range.
            if (num2 > length - num)
            {
                num2 = (int)(length - num);
            }
            this.Seek(start + num, SeekOrigin.Begin);
            this.FillBuffer(num2);
            this.Seek(end + num, SeekOrigin.Begin);
            this.Write(buffer, 0, num2);
            num += (long)num2;
            if (reporter != null)
            {
                reporter.Write(state, num2);
            }
        }
    }
}

internal class LittleEndianReader : BufferedBinaryStream
{
    public LittleEndianReader(Stream stream, bool leaveOpen) : base(stream, leaveOpen)
    {
        // Eight bytes hold the widest integer this class reads or writes.
        this.buffer = new byte[8];
    }

    public ushort ReadUInt16()
    {
        this.FillBuffer(2);
        return (ushort)((int)this.buffer[0] | (int)this.buffer[1] << 8);
    }

    public uint ReadUInt32()
    {
        this.FillBuffer(4);
        return (uint)this.buffer[0] | (uint)this.buffer[1] << 8 | (uint)this.buffer[2] << 16 | (uint)this.buffer[3] << 24;
    }

    public long ReadUInt64()
    {
        // The first call supplies the low 32 bits and the second the high, since C# evaluates
        // operands left to right; bytes 01 00 00 00 02 00 00 00 give 0x0000000200000001.
        return ReadUInt32() | (long)ReadUInt32() << 32;
    }

    public void WriteUInt16(ushort element)
    {
        this.buffer[0] = (byte)element;
        this.buffer[1] = (byte)(element >> 8);
        this.Write(this.buffer, 0, 2);
    }

    public void WriteUInt32(uint element)
    {
        this.buffer[0] = (byte)element;
        this.buffer[1] = (byte)(element >> 8);
        this.buffer[2] = (byte)(element >> 16);
        this.buffer[3] = (byte)(element >> 24);
        this.Write(this.buffer, 0, 4);
    }

    public void WriteUInt64(long element)
    {
        this.buffer[0] = (byte)element;
        this.buffer[1] = (byte)(element >> 8);
        this.buffer[2] = (byte)(element >> 16);
        this.buffer[3] = (byte)(element >> 24);
        this.buffer[4] = (byte)(element >> 32);
        this.buffer[5] = (byte)(element >> 40);
        this.buffer[6] = (byte)(element >> 48);
        this.buffer[7] = (byte)(element >> 56);
        this.Write(this.buffer, 0, 8);
    }

    public string ReadStringAndBytes(out byte[] rawData, int length, Encoding encoding)
    {
        if (length != 0)
        {
            // A fresh array is handed back so the caller keeps the raw bytes; the shared buffer
            // would be overwritten by the next read.
            rawData = new byte[length];
            this.ReadExactly(rawData, 0, length);
            return encoding.GetString(rawData, 0, length);
        }
        // Zero length gives a null array, not an empty one.
        rawData = null;
        return string.Empty;
    }

    public string ReadString(int length, Encoding encoding)
    {
        if (length == 0)
        {
            return string.Empty;
        }
        // Unlike ReadStringAndBytes, this decodes from the shared buffer and grows it when the
        // string is longer.
        if (buffer.Length < length)
        {
            buffer = new byte[length];
        }
        this.ReadExactly(buffer, 0, length);
        return encoding.GetString(buffer, 0, length);
    }

    /// <summary>
    /// Returns the offset of the match nearest to endPosition, at or before it and at most
    /// searchLimit bytes back, and leaves the stream just past the signature; returns -1 if there
    /// is none.
    /// </summary>
    public long FindSignature(uint signature, long endPosition, long searchLimit)
    {
        this.Seek(endPosition, SeekOrigin.Begin);
        // The four bytes at endPosition are tested first, and their value seeds the rolling window
        // used below.
        uint value = this.ReadUInt32();
        if (value == signature)
        {
            return endPosition;
        }
        if (this.buffer.Length < 65280)
        {
            this.buffer = new byte[65280];
        }
        while (searchLimit > 0L)
        {
            // Walks back one chunk at a time; endPosition 100000 with searchLimit 70000 reads
            // 65280 bytes from 34720, then 4720 bytes from 30000, then stops.
            long num = Math.Min((long)this.buffer.Length, searchLimit);
            if (endPosition > num)
            {
                endPosition = endPosition - num;
                searchLimit = searchLimit - num;
            }
            else
            {
                // At the start of the stream the chunk shrinks to the bytes before endPosition,
                // and the search ends after it.
                num = endPosition;
                endPosition = 0L;
                searchLimit = 0L;
            }
            this.Seek(endPosition, SeekOrigin.Begin);
            this.FillBuffer((int)num);
            int num2 = (int)(num - 1L);
            while (num2 >= 0)
            {
                // Shifting left and putting the earlier byte in the low position keeps value equal
                // to the little-endian uint at the current byte, so a match that spans two chunks
                // is still found.
                value = (value << 8) | this.buffer[num2];
                if (value == signature)
                {
                    endPosition += num2;
                    this.Seek(endPosition + 4L, SeekOrigin.Begin);
                    return endPosition;
                }
                num2--;
            }
        }
        return -1L;
    }
}
