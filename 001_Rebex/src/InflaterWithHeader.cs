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

	protected override Stream CreateStream(Stream sink, CompressionLevel level)
	{
		return new ZLibStream(sink, level, true);
	}
}
