/// <summary>
/// What an internal TLS failure reports: an internal error (sent to the peer as the
/// internal_error alert, RFC 8446 section 6.2), or the signal that the handshake must be replayed
/// under an older protocol version, which sends no alert.
/// </summary>
internal enum AlertDescription2 : byte
{
	InternalError = 80,
	ProtocolDowngrade = 255,
}
