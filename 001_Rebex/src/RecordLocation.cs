/// <summary>
/// The layout of a record's TLSInnerPlaintext (RFC 8446 section 5.2): the content, then its
/// content type byte at EndOffset, then Offset zero bytes of padding.
/// </summary>
internal class RecordLocation
{
	public RecordLocation(RecordHeader header, int paddingLength)
	{
		Header = header;
		Offset = paddingLength;
	}

	public RecordHeader Header { get; }

	public Segment<byte> Payload => Header.Payload;

	public ContentType ContentType => Header.ContentType;

	/// <summary>The number of zero bytes of padding after the content type.</summary>
	public int Offset { get; }

	/// <summary>Where the content type byte stands: after the content, before the padding.</summary>
	public int EndOffset => Header.Payload.Count + Offset;
}
