/// <summary>
/// Where a record's content lies in its TLSInnerPlaintext (RFC 8446 section 5.2): the content,
/// then the content type byte at EndOffset, then Offset zero bytes of padding.
/// </summary>
internal sealed class RecordLocation
{
	public RecordLocation(RecordHeader header, int paddingLength)
	{
		Header = header;
		Offset = paddingLength;
	}

	public RecordHeader Header { get; }

	public Segment<byte> Payload => Header.Payload;

	public ContentType ContentType => Header.ContentType;

	/// <summary>
	/// The number of zero padding bytes.
	/// </summary>
	public int Offset { get; }

	/// <summary>
	/// The length of the content and its padding; the inner plaintext is one byte longer.
	/// </summary>
	public int EndOffset => Header.Payload.Count + Offset;
}
