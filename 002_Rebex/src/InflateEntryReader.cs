/*
 * Reads Deflate entries in turn from the inner stream, exposing each entry's file name, time and
 * comment as held by the codec.
 */
using System;
using System.IO;
using Rebex.IO.Compression;

internal class InflateEntryReader : DecompressionStream
{
    /// <summary>
    /// The base creates a ZipInflateCodec for BufferSettings.Mode2, which this constructor always
    /// requests, so the cast matches.
    /// </summary>
    private ZipInflateCodec Codec => (ZipInflateCodec)this.ActiveCodec;

    public InflateEntryReader(Stream innerStream, CompressionSettings mode)
        : base(innerStream, mode, BufferSettings.Mode2, CompressionMethod.Deflate)
    {
    }

    public String FileName
    {
        get { return this.Codec.FileName; }
    }

    public DateTime? LastWriteTime
    {
        get { return this.Codec.LastWriteTime; }
    }

    public String Comment
    {
        get { return this.Codec.Comment; }
    }

    public Boolean ReadEntryHeader()
    {
        this.InnerStream.ThrowIfDisposed();
        if (this.Mode != CompressionSettings.Mode0)
            throw new NotSupportedException("The stream is not opened for reading.");

        // Allowed only when the codec reports its data ended; returns the codec's result, passing
        // it the shared read buffer.
        if (!this.Codec.DataEnded)
            throw new InvalidOperationException("The method can be called only when the stream was just opened or when the Read method returns no data.");

        return this.Codec.GoToNextBlock(this.InnerStream, this.Buffer);
    }
}
