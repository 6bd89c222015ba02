/// <summary>
/// The 5-byte header of a received TLS record (RFC 8446 section 5.1): content type, legacy record
/// version and the length of the fragment that follows.
/// </summary>
internal class FragmentInfo
{
	/// <summary>2^14 + 256, the most a protected record's fragment may hold (RFC 8446 section 5.2).</summary>
	private const int MaxLength = 16640;

	public FragmentInfo(ContentType contentType, ProtocolVersion version, ushort length)
	{
		ContentType = contentType;
		Version = version;
		Length = length;
	}

	public ContentType ContentType { get; }

	public ProtocolVersion Version { get; }

	public ushort Length { get; }

	public static bool IsValidLength(int length) => length >= 0 && length <= MaxLength;
}
