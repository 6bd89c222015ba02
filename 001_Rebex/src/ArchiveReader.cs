using System;
using System.IO;
using Rebex.IO.Compression;

/// <summary>
/// Wraps a .NET stream and decodes data in the GZip format.
/// </summary>
internal class ArchiveReader : DecompressionStream
{
	private GzipInflater Inflater
	{
		// The cast holds because the base constructor is always given Gzip with Deflate, and that
		// combination builds a GzipInflater.
		get { return (GzipInflater)Engine; }
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ArchiveReader"/> class.
	/// </summary>
	/// <param name="inner">The stream to be decorated.</param>
	/// <param name="mode">The mode in which the stream is to be opened.</param>
	public ArchiveReader(Stream inner, ArchiveEncoding mode) : base(inner, mode, ArchiveCompressionSettings.Gzip, CompressionMethod.Deflate)
	{
	}

	public string FileName
	{
		get { return Inflater.FileName; }
	}

	public DateTime? ModifiedTime
	{
		get { return Inflater.ModifiedTime; }
	}

	public string Comment
	{
		get { return Inflater.Comment; }
	}

	/// <summary>
	/// Reads the header of the next GZip member.
	/// </summary>
	public bool ReadHeader()
	{
		InnerStream.CheckDisposed();
		if (Mode != ArchiveEncoding.Decompress)
			throw new NotSupportedException("The stream is not opened for reading.");
		// A header can be read only at the very start or after Read has returned no data.
		if (!Inflater.IsAtHeader)
			throw new InvalidOperationException("The method can be called only when the stream was just opened or when the Read method returns no data.");
		// The header is read straight from the inner stream, using the same buffer that Read
		// fills.
		return Inflater.ReadHeader(InnerStream, Buffer);
	}
}
