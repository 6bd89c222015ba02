/// <summary>
/// The TLS alert descriptions (RFC 5246 section 7.2, RFC 8446 section 6) that a TLS exception
/// reports, by their code on the wire.
/// </summary>
internal enum AlertDescription : byte
{
	BadRecordMac = 20,
	DecryptionFailed = 21,
	HandshakeFailure = 40,
	DecodeError = 50,
	ProtocolVersion = 70,
	InternalError = 80,
}
