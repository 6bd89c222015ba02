/// <summary>
/// One step of the record reader: the record it read (or that it needs more bytes), its content
/// and the bytes after it.
/// </summary>
internal class DeserializeRecordResult
{
	private static readonly DeserializeRecordResult empty = new DeserializeRecordResult(ProtectionKind.NeedMoreData, Segment<byte>.Empty, Segment<byte>.Empty, Segment<byte>.Empty, default(ContentType), null, Optional<FragmentInfo>.None, 0);

	private readonly int missingOctets;

	public DeserializeRecordResult(ProtectionKind recordType, Segment<byte> data, Segment<byte> content, Segment<byte> rest, ContentType contentType, bool? decryptable, Optional<FragmentInfo> fragments, int missingOctets)
	{
		RecordType = recordType;
		Data = data;
		Remaining = content;
		FragmentStart = rest;
		ContentType = contentType;
		Decryptable = decryptable;
		Fragments = fragments ?? Optional<FragmentInfo>.None;
		this.missingOctets = missingOctets;
	}

	/// <summary>No input, no record.</summary>
	public static DeserializeRecordResult Empty => empty;

	public ProtectionKind RecordType { get; }

	/// <summary>The record as received: header and fragment.</summary>
	public Segment<byte> Data { get; }

	/// <summary>The record's content (decrypted, without its inner type and padding).</summary>
	public Segment<byte> Remaining { get; }

	/// <summary>The input not yet read: after the record, or all of it when more bytes are needed.</summary>
	public Segment<byte> FragmentStart { get; }

	public ContentType ContentType { get; }

	/// <summary>Whether the record was protected; null when no record was read.</summary>
	public bool? Decryptable { get; }

	/// <summary>The header of a record still missing bytes, read once.</summary>
	public Optional<FragmentInfo> Fragments { get; }
}
