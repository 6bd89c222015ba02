/// <summary>
/// One TLS record to be sent (RFC 8446 section 5.1): its content type, legacy version and the
/// fragment of at most 2^14 bytes it carries.
/// </summary>
internal sealed class RecordHeader
{
	public RecordHeader(ContentType contentType, Segment<byte> payload, ProtocolVersion version)
	{
		ContentType = contentType;
		Payload = payload;
		Version = version;
	}

	public ContentType ContentType { get; }

	public Segment<byte> Payload { get; }

	public ProtocolVersion Version { get; }

	public ushort Length => (ushort)Payload.Count;
}
