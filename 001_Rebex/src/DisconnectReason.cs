/// <summary>
/// SSH_MSG_DISCONNECT reason codes (RFC 4253, 11.1).
/// </summary>
internal enum DisconnectReason
{
	HostNotAllowedToConnect = 1,
	ProtocolError = 2,
	KeyExchangeFailed = 3,
	Reserved = 4,
	MacError = 5,
	CompressionError = 6,
	ServiceNotAvailable = 7,
	ProtocolVersionNotSupported = 8,
	HostKeyNotVerifiable = 9,
	ConnectionLost = 10,
	ByApplication = 11,
	TooManyConnections = 12,
	AuthCancelledByUser = 13,
	NoMoreAuthMethodsAvailable = 14,
	IllegalUserName = 15,
	// Internal failures are reported to the peer as an application disconnect.
	InternalError = ByApplication,
}
