/*
 * Gives streams over part of an archive. SubStream exposes length bytes of a base stream, starting
 * where the base stood at construction or at 0 when it cannot seek, and cuts reads at the end of
 * that window. EntryWriteStream passes writes through while producing a CRC-32 for the entry in
 * one of three ways, chosen from the archive's reader. It also starts an archive operation when
 * built and ends it when closed.
 */
using System;
using System.IO;

internal class SubStream : LeaveOpenStream
{
    private long start;
    /// <summary>
    /// Position relative to start; Read does not seek, so the base stream must already be at start
    /// + offset.
    /// </summary>
    private long offset;
    private long length;

    public SubStream(Stream baseStream, long length, bool leaveOpen)
        : base(baseStream, leaveOpen)
    {
        if (baseStream.CanSeek)
            start = baseStream.Position;

        this.length = length;
    }

    public override long Position
    {
        get
        {
            return offset;
        }
        set
        {
            base.Position = start + value;
            offset = value;
        }
    }

    public override long Length
    {
        get
        {
            return length;
        }
    }

    private long CountRemainingBytes
    {
        get
        {
            if (offset >= 0L)
            {
                if (offset < length)
                    return length - offset;
            }
            return 0L;
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        long num = CountRemainingBytes;
        // With length 200 and offset 190, a request for 4096 bytes is cut to 10.
        if (count > num)
        {
            count = (int)num;
        }
        if (count == 0)
        {
            return 0;
        }
        int num4 = base.Read(buffer, offset, count);
        this.offset += num4;
        return num4;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        // Begin and End become absolute base positions, while Current passes through unchanged;
        // with start 500 and length 200, Seek(-10, End) moves the base to 690 and offset to 190.
        if (origin == SeekOrigin.Begin)
        {
            offset = start + offset;
        }
        else if (origin == SeekOrigin.End)
        {
            offset = start + length + offset;
            origin = SeekOrigin.Begin;
        }

        long num = base.Seek(offset, origin);
        this.offset = num - start;
        return num;
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }
}

internal class EntryWriteStream : LeaveOpenStream
{
    private ZipArchive archive;
    private bool trackOperation;
    private Crc32 checker;
    private long storedChecksum;
    private CompressingWriter compressor;

    public EntryWriteStream(ZipArchive archive, Stream baseStream, bool trackOperation, bool computeChecksum)
        : base(baseStream, false)
    {
        this.archive = archive;
        this.trackOperation = trackOperation;

        // With no reader the written bytes are hashed; an encrypted reader entry has its data fed
        // through CompressingWriter; otherwise the reader's stored CRC is reused.
        if (computeChecksum)
        {
            if (archive.HasReader)
            {
                if (archive.Reader.IsEncrypted)
                {
                    this.compressor = new CompressingWriter(archive.Reader);
                }
                else
                {
                    this.storedChecksum = archive.Reader.Crc32;
                }
            }
            else
            {
                this.checker = new Crc32();
            }
        }

        if (this.trackOperation)
        {
            // Started here and ended in OnClosing, so every instance built with trackOperation
            // must be closed.
            this.archive.WaitForIdleWithFlag(true);
        }
    }

    public long Checksum
    {
        get
        {
            if (checker != null)
            {
                return checker.Checksum;
            }
            if (compressor != null)
            {
                return compressor.Crc32;
            }
            return storedChecksum;
        }
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // The CRC is updated before the base write, so it includes data whose write then fails.
        if (checker != null)
        {
            checker.Update(buffer, offset, count);
        }

        if (compressor != null)
        {
            compressor.WriteEntryData(buffer, offset, count);
        }

        base.Write(buffer, offset, count);
    }

    protected override void OnClosing()
    {
        if (trackOperation)
        {
            archive.MarkOperationEnded();
        }
        base.OnClosing();
    }
}
