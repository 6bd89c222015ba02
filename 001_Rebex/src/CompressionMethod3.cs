/// <summary>
/// Compression methods of the hello messages (RFC 5246 section 7.4.1.2, RFC 3749), one byte on the wire.
/// </summary>
internal enum CompressionMethod3 : byte
{
	Null = 0,
	Deflate = 1,
}
