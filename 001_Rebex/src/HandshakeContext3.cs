/// <summary>
/// The epochs of the TLS 1.3 key schedule (RFC 8446 section 7.1) that a set of record keys belongs
/// to, with the steps between them at which the keys are not yet usable.
/// </summary>
internal enum HandshakeContext3
{
	None = 0,
	Early,
	EarlyDataSent,
	ClientHelloSent,
	PostClientHelloTranscriptHashing,
	HandshakePending,
	Handshake,
	Application,
	Combined,
}
