/*
 * Bounds and verifies reads of one archive entry. ZipEntryStream counts bytes against the item's
 * stored length and can check the item's stored CRC-32. It rethrows decoder and cryptographic
 * errors as ZipExceptions that name the item and the archive. Closing it ends the archive
 * operation at most once, under a lock. CompressingWriter computes a CRC-32 by pushing data,
 * decoded or not, into a private sink that hashes it and keeps nothing.
 */
using System.IO;
using System.Security.Cryptography;
using Rebex.IO.Compression;

internal class ZipEntryStream : LeaveOpenStream
{
    private ZipArchive archive;
    /// <summary>
    /// True while this stream still holds an archive operation; cleared on close so
    /// MarkOperationEnded runs only once.
    /// </summary>
    private bool active;
    /// <summary>
    /// Null when no verification was asked for, which turns off all CRC work in Read.
    /// </summary>
    private Crc32 hasher;
    private ZipItem item;
    private string archivePath;
    private long bytesRead;
    private object syncRoot;

    public ZipEntryStream(ZipArchive archive, Stream baseStream, bool active, bool verifyChecksum, ZipItem item, string archivePath)
        : base(baseStream, false)
    {
        this.archive = archive;
        this.active = active;
        this.item = item;
        this.archivePath = archivePath;
        this.syncRoot = new object();
        if (verifyChecksum)
        {
            this.hasher = new Crc32();
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        try
        {
            int num = base.Read(buffer, offset, count);
            bytesRead += num;

            // Reading past the stored length means the data or its recorded size is wrong; with
            // Length 100, reads of 64 then 40 reach 104 and throw.
            if (bytesRead > this.item.Length)
            {
                throw ZipArchive.CreateZipException("Compressed data doesn't end properly or stored compressed length is invalid.", null, this.item, this.archivePath);
            }

            if (this.hasher != null)
            {
                if (num > 0)
                {
                    hasher.Update(buffer, offset, num);
                }

                // The CRC is compared when the stored length is reached or when the base stream
                // reports no more data, so an entry that ends early is still checked.
                if (num <= 0 || bytesRead == this.item.Length)
                {
                    if (hasher.Checksum != this.item.Crc32)
                    {
                        throw new ZipException("CRC32 check failed.", ArchiveProblemType.CrcCheckFailed, this.item.Path, this.archivePath);
                    }
                }
            }

            return num;
        }
        catch (InvalidCompressedDataException innerException)
        {
            throw ZipArchive.CreateZipException("Compressed data is corrupted.", innerException, this.item, this.archivePath);
        }
        catch (CryptographicException innerException2)
        {
            throw ZipArchive.CreateZipException("Specified password is incorrect or encrypted data is corrupted.", innerException2, this.item, this.archivePath);
        }
    }

    protected override void OnClosing()
    {
        // The lock keeps two concurrent closes from both ending the operation.
        lock (syncRoot)
        {
            if (active)
            {
                archive.MarkOperationEnded();
            }
            active = false;
        }
        base.OnClosing();
    }
}

/// <summary>
/// Feeds entry data, either directly or through a DecompressionStream for Deflate and Deflate64,
/// into a CRC sink. Crc32 returns that CRC-32.
/// </summary>
internal class CompressingWriter
{
    private Stream output;
    private CompressingWriter.CrcSink sink;

    public long Crc32
    {
        // For Deflate and Deflate64 this is the CRC of what the DecompressionStream emits into the
        // sink, not of the bytes written in.
        get { return sink.Calculator.Checksum; }
    }

    public CompressingWriter(ZipEntry entry)
    {
        sink = new CompressingWriter.CrcSink();
        CompressionMethod method = entry.EffectiveCompressionMethod;
        if (method == CompressionMethod.Stored)
        {
            output = sink;
            return;
        }

        if (method == CompressionMethod.Deflate || method == CompressionMethod.Deflate64)
        {
            output = new DecompressionStream(sink, CompressionSettings.Mode1, BufferSettings.Mode0, entry.EffectiveCompressionMethod);
            return;
        }

        // Any other method is rejected when the writer is built, before any data arrives.
        throw new ZipException("Cannot perform operation. Unsupported compression method.", ArchiveProblemType.InternalError);
    }

    public void WriteEntryData(byte[] buffer, int offset, int count)
    {
        output.Write(buffer, offset, count);
    }

    private class CrcSink : LeaveOpenStream
    {
        private Crc32 calculator;

        public Crc32 Calculator
        {
            get { return this.calculator; }
            private set { this.calculator = value; }
        }

        public CrcSink()
            : base(Stream.Null)
        {
            Calculator = new Crc32();
        }

        /// <summary>
        /// Only updates the CRC; nothing is passed to the Stream.Null base, so the bytes are
        /// dropped after hashing.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            Calculator.Update(buffer, offset, count);
        }
    }
}
