/// <summary>
/// Holds a record's content type, protocol version and declared length. IsValidPayloadLength
/// accepts lengths up to and including 16640.
/// </summary>
internal class RecordHeader
{
    private const ushort MaxPayloadLength = 16640;

    public RecordHeader(RecordType2 contentType, ProtocolVersion protocolVersion, ushort length)
    {
        ContentType = contentType;
        ProtocolVersion = protocolVersion;
        Length = length;
    }

    public RecordType2 ContentType { get; private set; }

    public ProtocolVersion ProtocolVersion { get; private set; }

    public ushort Length { get; private set; }

    public static bool IsValidPayloadLength(ushort length) => length <= MaxPayloadLength;
}
