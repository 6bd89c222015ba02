/// <summary>
/// The header of a received TLS record (RFC 8446 section 5.1): content type, legacy version and
/// the length of the fragment that follows.
/// </summary>
internal readonly struct FragmentInfo
{
	/// <summary>
	/// 2^14 + 256, the longest fragment a record may carry (a protected one, section 5.2).
	/// </summary>
	private const int MaxLength = 16384 + 256;

	public FragmentInfo(ContentType contentType, ProtocolVersion protocolVersion, ushort length)
	{
		ContentType = contentType;
		ProtocolVersion = protocolVersion;
		Length = length;
	}

	public ContentType ContentType { get; }

	public ProtocolVersion ProtocolVersion { get; }

	public ushort Length { get; }

	public static bool IsValidLength(ushort length) => length <= MaxLength;
}
