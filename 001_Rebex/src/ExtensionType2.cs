/// <summary>
/// TLS 1.2 extension codes that TLS 1.3 does not use (RFC 8422, RFC 5246, RFC 5746).
/// </summary>
internal enum ExtensionType2 : ushort
{
	EcPointFormats = 11,
	SignatureAlgorithms = 13,
	RenegotiationInfo = 0xFF01,
}
