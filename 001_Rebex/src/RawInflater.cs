using System.IO;
using System.IO.Compression;

/// <summary>
/// zlib decompressor (RFC 1950): Deflate data inside the zlib header and Adler-32 trailer.
/// </summary>
internal class RawInflater : DeflaterWithHeader
{
	public RawInflater(bool enhanced, bool readHeader, bool readTrailer) : base(enhanced, null)
	{
	}

	protected override Stream CreateStream(Stream source)
	{
		return new ZLibStream(source, CompressionMode.Decompress, true);
	}
}
