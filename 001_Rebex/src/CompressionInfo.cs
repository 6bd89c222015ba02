/*
 * Groups the header settings, method, size and encoding of one piece of compressed data;
 * DataOffset and DataSize are not set here and stay zero until assigned.
 */
using Rebex.IO.Compression;

/// <summary>
/// Holds information about compressed data.
/// </summary>
internal class CompressionInfo {
    public ArchiveCompressionSettings Header;
    public CompressionMethod Method;
    public int Size;
    public ILogSink Encoding;
    public int DataOffset;
    public int DataSize;

    public CompressionInfo(ArchiveCompressionSettings header, CompressionMethod method, int size, ILogSink encoding) {
        Header = header;
        Method = method;
        Size = size;
        Encoding = encoding ?? EncryptionSettings.Default;
    }
}
