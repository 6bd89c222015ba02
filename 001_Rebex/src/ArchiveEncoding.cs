/// <summary>
/// Direction of an archive stream: compression and encryption streams are written (Compress, Write),
/// decompression and decryption streams are read (Decompress, Read).
/// </summary>
internal enum ArchiveEncoding
{
	Decompress = 0,
	Compress = 1,
	Read = Decompress,
	Write = Compress,
	Default = Compress,
}
