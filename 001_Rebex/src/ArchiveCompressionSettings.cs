/// <summary>
/// Format of compressed data: raw Deflate (RFC 1951, as in ZIP entries), zlib (RFC 1950) or GZip (RFC 1952).
/// </summary>
internal enum ArchiveCompressionSettings
{
	Raw = 0,
	Zlib = 1,
	Gzip = 2,
	Default = Raw,
}
