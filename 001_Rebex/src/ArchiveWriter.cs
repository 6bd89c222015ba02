using System;
using System.IO;
using Rebex.IO.Compression;

/// <summary>
/// Wraps a .NET stream and produces data in the GZip format.
/// </summary>
internal class ArchiveWriter : CompressionStream
{
	private DeflateEncoder Encoder
	{
		// The cast holds because the base constructor is always given Gzip with Deflate, and that
		// combination builds a DeflateEncoder.
		get { return (DeflateEncoder)Engine; }
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ArchiveWriter"/> class.
	/// </summary>
	/// <param name="inner">The stream to be decorated.</param>
	/// <param name="mode">The mode in which the stream is to be opened.</param>
	public ArchiveWriter(Stream inner, ArchiveEncoding mode) : this(inner, mode, 6, null, null, null)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ArchiveWriter"/> class with the specified compression level.
	/// </summary>
	public ArchiveWriter(Stream inner, ArchiveEncoding mode, int level) : this(inner, mode, level, null, null, null)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ArchiveWriter"/> class with the specified file name.
	/// </summary>
	public ArchiveWriter(Stream inner, ArchiveEncoding mode, string fileName) : this(inner, mode, 6, fileName, null, null)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ArchiveWriter"/> class with the specified
	/// compression level, file name, modification time and comment.
	/// </summary>
	public ArchiveWriter(Stream inner, ArchiveEncoding mode, int level, string fileName, DateTime? modifiedTime, string comment) : base(inner, mode, ArchiveCompressionSettings.Gzip, CompressionMethod.Deflate, level)
	{
		// Name, time and comment are set only after the base constructor has created the encoder.
		Encoder.FileName = fileName;
		Encoder.ModifiedTime = modifiedTime;
		Encoder.Comment = comment;
	}

	public string FileName
	{
		get { return Encoder.FileName; }
	}

	public DateTime? ModifiedTime
	{
		get { return Encoder.ModifiedTime; }
	}

	public string Comment
	{
		get { return Encoder.Comment; }
	}

	/// <summary>
	/// Finishes the current GZip member and starts a new one without a name, time or comment.
	/// </summary>
	public void OpenEntry()
	{
		OpenEntry(null, null, null);
	}

	/// <summary>
	/// Finishes the current GZip member and starts a new one with the specified name, time and comment.
	/// </summary>
	public void OpenEntry(string fileName, DateTime? modifiedTime, string comment)
	{
		InnerStream.CheckDisposed();
		if (Mode != ArchiveEncoding.Compress)
			throw new NotSupportedException("The stream is not opened for writing.");

		// NeedsFinish stays false until the new header is written, so a failure in between keeps
		// Dispose from finishing again.
		NeedsFinish = false;
		// The current member is finished before the encoder is reset, so its end is written ahead
		// of the next header.
		FinishCompression();
		Encoder.Reset();
		// These are set after Reset so the new member's values are the ones the header carries.
		Encoder.FileName = fileName;
		Encoder.ModifiedTime = modifiedTime;
		Encoder.Comment = comment;
		// The header goes straight to the inner stream, ahead of any data written afterwards.
		Encoder.WriteHeader(InnerStream);
		NeedsFinish = true;
	}
}
