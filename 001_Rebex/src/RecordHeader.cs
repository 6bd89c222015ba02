/// <summary>
/// One TLS record to be written (RFC 8446 section 5.1): its content type, the record version on
/// the wire and the payload, whose length is at most 2^14 bytes.
/// </summary>
internal class RecordHeader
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

	/// <summary>The length of the payload.</summary>
	public ushort Length => (ushort)Payload.Count;
}
