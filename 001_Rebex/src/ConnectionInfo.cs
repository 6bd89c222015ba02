/// <summary>
/// The states of the TLS 1.3 handshake state machine (RFC 8446 appendix A), for the client and the
/// server, with the connection's lifecycle states around them. Some steps are named by their short
/// names only (xhv to xii).
/// </summary>
internal enum ConnectionInfo
{
	Initial = 0,

	ClientStart,
	ClientWaitServerHello,
	ClientWaitEncryptedExtensions,
	ClientWaitCertificateOrRequest,
	ClientWaitCertificate,
	ClientWaitCertificateVerify,
	ClientWaitFinished,
	ClientConnected,
	ClientError,

	ServerStart,
	ServerReceivedClientHello,
	ServerNegotiated,
	ServerWaitEndOfEarlyData,
	ServerWaitFlight2,
	ServerWaitCertificate,
	ServerWaitCertificateVerify,
	ServerWaitFinished,
	ServerConnected,
	ServerError,
	ServerPsk,

	Client,
	WaitForServerHello,
	WaitForEncryptedExtensions,
	WaitCertificateVerify,
	WaitFinished,

	xhv,
	xhw,
	xhz,
	xia,
	xib,
	xid,
	xig,
	xii,

	HandshakeCompleted,
	KeyUpdateCompleted,
	Connected,
	ConnectedResumed,
	Disconnected,
	Closing,
	Closed,
	Aborted,
	Failed,
}
