/// <summary>
/// One record read from the received bytes: the record as received, its content (decrypted when it
/// was protected), the bytes after it, or, when the record is not complete yet, how many bytes are
/// missing.
/// </summary>
internal sealed class DeserializeRecordResult
{
	public static readonly DeserializeRecordResult Empty = new DeserializeRecordResult(ProtectionKind.NeedMoreData, Segment<byte>.Empty, Segment<byte>.Empty, Segment<byte>.Empty, default(ContentType), null, Optional<FragmentInfo>.None, 0);

	public DeserializeRecordResult(ProtectionKind recordType, Segment<byte> record, Segment<byte> data, Segment<byte> remaining, ContentType contentType, bool? decrypted, Optional<FragmentInfo> fragment, int missingOctets)
	{
		RecordType = recordType;
		Record = record;
		Data = data;
		Remaining = remaining;
		ContentType = contentType;
		Decrypted = decrypted;
		Fragment = fragment;
		MissingOctets = missingOctets;
	}

	public ProtectionKind RecordType { get; }

	/// <summary>
	/// The record as received, header included.
	/// </summary>
	public Segment<byte> Record { get; }

	public Segment<byte> Data { get; }

	public Segment<byte> Remaining { get; }

	public ContentType ContentType { get; }

	/// <summary>
	/// Whether the content was decrypted; null when no record was read.
	/// </summary>
	public bool? Decrypted { get; }

	/// <summary>
	/// The header of the record, once read.
	/// </summary>
	public Optional<FragmentInfo> Fragment { get; }

	public int MissingOctets { get; }
}
