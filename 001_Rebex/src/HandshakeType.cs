/// <summary>
/// Handshake message types (RFC 8446 section 4). The values from 0xF0 up are pseudo-messages that
/// the handshake state machine passes to itself and that never go on the wire.
/// </summary>
internal enum HandshakeType : byte
{
	HelloRequest = 0,
	ClientHello = 1,
	ServerHello = 2,
	NewSessionTicket = 4,
	EndOfEarlyData = 5,
	EncryptedExtensions = 8,
	Certificate = 11,
	CertificateRequest = 13,
	CertificateVerify = 15,
	Finished = 20,
	KeyUpdate = 24,
	MessageHash = 254,

	EntryNewState = 0xF0,
	InitKeyUpdate = 0xF1,
	ServerNegotiatedParams = 0xF2,
	ServerHandshakeStart = 0xF3,
	PseudoClientStartHandshake = 0xF4,
	PseudoClientDisconnect = 0xF5,
	PseudoEmpty = 0xF6,
	None = 0xFF,

	ClientHandshakeStart = PseudoClientStartHandshake,
	Certificate2 = EndOfEarlyData,
}
