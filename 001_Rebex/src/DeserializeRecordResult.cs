/// <summary>
/// One record read from the received bytes: the record as received (Data), its content, decrypted
/// when it was protected (Remaining), and the bytes after it (FragmentStart); when the record is
/// not complete yet, FragmentStart holds the partial record, Fragments its header and
/// Consumed the number of bytes still to come.
/// </summary>
internal sealed class DeserializeRecordResult
{
	public static readonly DeserializeRecordResult Empty = FromPayload(Segment<byte>.Empty);

	public DeserializeRecordResult(ProtectionKind recordType, Segment<byte> data, Segment<byte> remaining, Segment<byte> fragmentStart, ContentType contentType, bool? decryptable, Optional<FragmentInfo> fragments, int missingOctets)
	{
		RecordType = recordType;
		Data = data;
		Remaining = remaining;
		FragmentStart = fragmentStart;
		ContentType = contentType;
		Decryptable = decryptable;
		Fragments = fragments;
		Consumed = missingOctets;
	}

	/// <summary>
	/// No record, only the bytes still to be read.
	/// </summary>
	public static DeserializeRecordResult FromPayload(Segment<byte> data)
		=> new DeserializeRecordResult(ProtectionKind.PayloadOnly, Segment<byte>.Empty, Segment<byte>.Empty, data, default(ContentType), null, Optional<FragmentInfo>.None, 0);

	public ProtectionKind RecordType { get; }

	/// <summary>
	/// The record as received, from its header.
	/// </summary>
	public Segment<byte> Data { get; }

	/// <summary>
	/// The content of the record.
	/// </summary>
	public Segment<byte> Remaining { get; }

	/// <summary>
	/// The bytes after the record, or the partial record.
	/// </summary>
	public Segment<byte> FragmentStart { get; }

	public ContentType ContentType { get; }

	/// <summary>
	/// Whether the content was decrypted; null when no record was read.
	/// </summary>
	public bool? Decryptable { get; }

	/// <summary>
	/// The header of the record, once read.
	/// </summary>
	public Optional<FragmentInfo> Fragments { get; }

	public int Consumed { get; }

	/// <summary>
	/// Set when a handshake message goes on past this record, so the next record must carry
	/// handshake data too (RFC 8446 section 5.1).
	/// </summary>
	public bool IsKnownFragmentedHandshake { get; private set; }

	public void MarkKnownFragmentedHandshake()
	{
		IsKnownFragmentedHandshake = true;
	}
}
