using System.IO;
using System.IO.Compression;

/// <summary>
/// zlib compressor (RFC 1950): Deflate data with the zlib header and Adler-32 trailer.
/// </summary>
internal class InflaterWithHeader : IDeflateWorker
{
	public InflaterWithHeader(bool enhanced, int level, int bufferSize, bool writeHeader, bool writeTrailer) : base(enhanced, level, bufferSize, 9, null)
	{
	}

	protected override byte[] EmptyData
	{
		// zlib header, an empty final block and the Adler-32 of no data.
		get { return new byte[] { 0x78, 0x9C, 3, 0, 0, 0, 0, 1 }; }
	}

	protected override Stream CreateStream(Stream sink, CompressionLevel level)
	{
		return new ZLibStream(sink, level, true);
	}
}
