/*
 * Writes Deflate-compressed entries carrying a file name, last-write time and comment, using the
 * base compression stream in its Mode2 format. The metadata is held on the base engine and reached
 * through Info, so the properties only read it back, and OpenEntry starts another entry on the
 * same inner stream.
 */
using System;
using System.IO;
using Rebex.IO.Compression;

internal class DeflateEntryWriter : CompressionStream
{
    /// <summary>
    /// Every member below reaches the entry metadata through this cast of the base engine.
    /// </summary>
    private EntryInfo Info => (EntryInfo)this.Engine;

    /// <summary>
    /// The shorter overloads default the level to 6 and the name, time and comment to null.
    /// </summary>
    public DeflateEntryWriter(Stream innerStream, CompressionSettings mode)
        : this(innerStream, mode, 6, null, null, null)
    {
    }

    public DeflateEntryWriter(Stream innerStream, CompressionSettings mode, Int32 level)
        : this(innerStream, mode, level, null, null, null)
    {
    }

    public DeflateEntryWriter(Stream innerStream, CompressionSettings mode, String fileName)
        : this(innerStream, mode, 6, fileName, null, null)
    {
    }

    public DeflateEntryWriter(Stream innerStream, CompressionSettings mode, Int32 level, String fileName, DateTime? lastWriteTime, String comment)
        : base(innerStream, mode, BufferSettings.Mode2, CompressionMethod.Deflate, level)
    {
        this.Info.FileName = fileName;
        this.Info.LastWriteTime = lastWriteTime;
        this.Info.Comment = comment;
    }

    public String FileName
    {
        get { return this.Info.FileName; }
    }

    public DateTime? LastWriteTime
    {
        get { return this.Info.LastWriteTime; }
    }

    public String Comment
    {
        get { return this.Info.Comment; }
    }

    public void OpenEntry()
        => this.OpenEntry(null, null, null);

    public void OpenEntry(String fileName, DateTime? lastWriteTime, String comment)
    {
        this.InnerStream.ThrowIfDisposed();
        if (this.Mode != CompressionSettings.Mode1)
            throw new NotSupportedException("The stream is not opened for writing.");

        // Finishes the current engine, resets and reassigns the metadata, then begins the new
        // entry on the inner stream; IsFinalized is false during these steps and true after them.
        this.IsFinalized = false;
        this.FinishEngine();
        this.Info.Reset();
        this.Info.FileName = fileName;
        this.Info.LastWriteTime = lastWriteTime;
        this.Info.Comment = comment;
        this.Info.BeginEntry(this.InnerStream);
        this.IsFinalized = true;
    }
}
