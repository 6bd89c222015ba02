/// <summary>
/// Error messages used by the secure socket layer.
/// </summary>
internal class ErrorMessages2
{
	/// <summary>
	/// Every member is a const string, so its text is fixed at compile time and substituted
	/// directly wherever it is referenced; editing a message changes what those places report once
	/// they are rebuilt.
	/// </summary>
	public const string ParametersInUseBySocket = "Cannot change parameters that are being used for a socket at the moment.";
	/// <summary>
	/// The composite-format placeholder sits directly after "End", so the caller supplies the
	/// operation name: formatting with "Receive" yields "EndReceive was already called for this
	/// operation."
	/// </summary>
	public const string EndAlreadyCalled = "End{0} was already called for this operation.";
	public const string OnlyStreamSocketsSupported = "Only stream sockets are supported.";
	public const string NonBlockingNotSupported = "Non-blocking sockets are not supported.";
	public const string OnlyTcpSocketsSupported = "Only TCP sockets are supported.";
	public const string ListenOnSecuredUnsupported = "Unable to listen on a secured socket.";
	public const string SocketAlreadySecured = "Socket is already secured.";
	public const string SocketNotSecuredYet = "Socket has not been secured yet.";
	/// <summary>
	/// Describes a configuration conflict rather than a network failure: a policy that asks for a
	/// client certificate while the set of accepted authorities is empty.
	/// </summary>
	public const string ClientCertAuthoritiesMissing = "Certificate policy set to request client certificate, but no accepted certificate authorities were specified.";
	public const string SessionAlreadyCached = "This session was already added into session cache.";
	public const string SecureCommunicationFailure = "An exception in secure communication has occurred.";
	public const string TlsVersionNotSpecified = "TLS/SSL protocol version not specified or not allowed.";
	public const string ServerTlsVersionNotEnabled = "Server is trying to use a version of TLS/SSL protocol that is not enabled at the client.";
	public const string ServerTlsVersionUnsupported = "Server is trying to use a version of TLS/SSL protocol that is not supported by the client.";
	/// <summary>
	/// The {0} slot takes the protocol being rejected; the client-side counterpart below has the
	/// same sentence shape with the roles of client and server swapped.
	/// </summary>
	public const string ServerProtocolNotEnabled = "Server is trying to use {0} protocol that is not enabled at the client.";
	public const string ServerHigherTlsVersion = "Server is trying to use a higher version of the TLS/SSL protocol that requested by the client.";
	public const string ClientTlsVersionNotEnabled = "Client is trying to use a version of TLS/SSL protocol that is not enabled at the server.";
	public const string ClientProtocolNotEnabled = "Client is trying to use {0} protocol that is not enabled at the server.";
	public const string UnsupportedTlsVersion = "Unsupported TLS/SSL protocol version.";
	public const string UnsupportedCipherSuite = "Unsupported cipher suite.";
	public const string UnsupportedMacAlgorithm = "Unsupported MAC algorithm.";
	public const string UnsupportedAlgorithm = "Unsupported algorithm.";
	public const string UnexpectedAlgorithm = "Unexpected algorithm.";
	public const string UnsupportedEntity = "Unsupported entity.";
	public const string UnsupportedKey = "Unsupported key.";
	public const string UnexpectedInput = "Unexpected input.";
	public const string SecureRenegotiationFailure = "Secure renegotiation failure.";
	/// <summary>
	/// The restriction this text states is limited to client certificate authentication in TLS 1.2
	/// and to the PKCS #1 padding scheme.
	/// </summary>
	public const string OnlyPkcs1ClientAuthSupported = "Only PKCS #1 padding scheme is supported for client certificate authentication in TLS 1.2.";
	public const string FinishedWithoutChangeCipherSpec = "Received Finished, but the preceding ChangeCipherSpec was missing.";
	public const string UnknownHandshakeMessage = "Received unknown handshake message.";
	/// <summary>
	/// Unlike the fixed handshake messages around it, this one is a template: formatting with a
	/// message name such as "ServerHello" produces "Invalid ServerHello message."
	/// </summary>
	public const string InvalidHandshakeMessage = "Invalid {0} message.";
	public const string InvalidSessionId = "Message with invalid SessionID.";
	public const string InvalidFinishedVerifyData = "Invalid Finished verify data.";
	public const string NoSupportedCipher = "Client provided no supported cipher.";
	public const string AllCipherSuitesDisabled = "All usable cipher suites have been disabled.";
	public const string AllEllipticCurvesDisabled = "All usable elliptic curves have been disabled.";
	/// <summary>
	/// Combines the cause with a pointer to further guidance in one string, so both are reported
	/// together as a single message.
	/// </summary>
	public const string Tls13RequiresEllipticCurves = "TLS 1.3 requires elliptic curve cryptography, which needs a plugin on this platform. See https://www.rebex.net/kb/elliptic-curve-plugins/ for more information.";
	public const string AllSignatureAlgorithmsDisabled = "All usable signature algorithms have been disabled.";
	public const string ClientOnlySupportsSsl2 = "Client only supports the deprecated SSL 2.0 protocol";
	/// <summary>
	/// A generic template whose {0} names whatever item arrived unexpectedly; several messages
	/// below cover specific handshake cases with fixed wording instead.
	/// </summary>
	public const string UnexpectedReceived = "Received unexpected {0}.";
	public const string UnencryptedApplicationData = "Received unencrypted application data.";
	public const string Ssl2MessageReceived = "Received unsupported and deprecated SSL 2.0 message.";
	public const string ConnectionClosedByRemote = "Connection was closed by the remote connection end.";
	public const string SocketClosed = "Socket was closed.";
	/// <summary>
	/// Shares the same pattern as EndAlreadyCalled, with the operation name placed right after
	/// "End", so "Send" produces "Invalid argument for EndSend method."
	/// </summary>
	public const string InvalidEndMethodArgument = "Invalid argument for End{0} method.";
	public const string CertificateVerifierException = "An exception occurred in certificate verifier.";
	public const string CertificateRequestHandlerException = "An exception occurred in certificate request handler.";
	/// <summary>
	/// This template and the six CertificateRejected templates after it each start with a {0} slot
	/// that takes the certificate's role; with "Server", the revoked variant reads "Server
	/// certificate was rejected by the verifier because it is revoked."
	/// </summary>
	public const string CertificateRejectedAsBad = "{0} certificate was rejected by the verifier because it is bad (certificate is corrupt, contains signatures that do not verify correctly, etc.).";
	public const string CertificateRejectedKeyUsage = "{0} certificate was rejected by the verifier because of invalid key usage.";
	public const string CertificateRejectedUnsupported = "{0} certificate was rejected by the verifier because it is unsupported.";
	public const string CertificateRejectedRevoked = "{0} certificate was rejected by the verifier because it is revoked.";
	public const string CertificateRejectedExpired = "{0} certificate was rejected by the verifier because it has expired.";
	public const string CertificateRejectedUnknownAuthority = "{0} certificate was rejected by the verifier because of an unknown certificate authority.";
	/// <summary>
	/// The only template here with three slots: {0} is the certificate's role, {1} the common name
	/// found in the certificate, and {2} the host name it was compared with. Formatting with fewer
	/// arguments makes string.Format throw a FormatException.
	/// </summary>
	public const string CertificateRejectedNameMismatch = "{0} certificate was rejected by the verifier because the certificate's common name '{1}' does not match the hostname '{2}'.";
	public const string CertificateRejectedOther = "{0} certificate was rejected by the verifier because of other problem.";
	/// <summary>
	/// Here {0} falls mid-sentence after "of the", so the supplied role must fit that position; for
	/// example, "server" gives "Unable to perform revocation check of the server certificate."
	/// </summary>
	public const string RevocationCheckUnavailable = "Unable to perform revocation check of the {0} certificate.";
	public const string CertificateSignatureUnsupported = "{0} certificate signature algorithm is not supported on this platform.";
	public const string CommonNameUnverifiable = "Certificate's common name could not be verified because the target host name is unknown.";
	/// <summary>
	/// ReceivedFromClient and ReceivedFromServer both take the received item as {0} and differ only
	/// in which side it came from.
	/// </summary>
	public const string ReceivedFromClient = "Received {0} from a client.";
	public const string ReceivedFromServer = "Received {0} from a server.";
	public const string ServerHelloDoneWithoutCertificate = "Received ServerHelloDone, but the certificate was not received from the server.";
	public const string UnexpectedServerCertificateAnonymous = "Received unexpected server certificate while negotiating anonymous cipher.";
	public const string UnsuitableServerCertificate = "Received unsuitable server certificate.";
	public const string ServerHelloDoneHandshakePending = "Received ServerHelloDone, but another handshake is already pending.";
	public const string ServerKeyExchangeSignatureUnverifiable = "Unable to verify ServerKeyExchange signature.";
	public const string ServerKeyExchangeNotFromServer = "ServerKeyExchange message was not sent by the server.";
	public const string ExportableCipherKeyLength = "Invalid key length for exportable cipher.";
	/// <summary>
	/// Reports a state conflict rather than bad input: silent unprotect is refused while a send or
	/// receive is still in progress.
	/// </summary>
	public const string SilentUnprotectInProgress = "Silent unprotect is not possible at the moment, because sending or receiving is in progress.";
	public const string OperationTimedOut = "The operation was not completed within the specified time limit.";
	/// <summary>
	/// OperationTimedOut reports that a limit has elapsed, whereas this message reports that the
	/// timeout value itself was rejected.
	/// </summary>
	public const string TimeoutOutOfRange = "Timeout is out of range of valid values.";
	public const string ChainEmpty = "The chain is empty.";
	public const string FirstChainCertificateNoPrivateKey = "The first certificate in the chain does not have an associated private key.";
	public const string OperationUnsupportedForSocketType = "The operation is not supported on the underlying socket type.";
	public const string WeakEphemeralDhPrime = "Ephemeral Diffie-Hellman prime received from the server is considered weak.";
	public const string UnsupportedCurve = "Unsupported curve.";
	public const string ServerCertificateNoPrivateKey = "Specified server certificate has no associated private key.";
	public const string ServerCertificateNotSpecified = "Server certificate was not specified.";
	public const string InvalidExtensionData = "Invalid extension data.";
	public const string InvalidServerNameExtension = "ClientHello.ServerName extension is invalid.";
	public const string InvalidClientAlpnExtension = "ClientHello.ApplicationLayerProtocolNegotiation extension is invalid.";
	public const string InvalidServerAlpnExtension = "ServerHello.ApplicationLayerProtocolNegotiation extension is invalid.";
	public const string ReceiveInProgress = "Another Receive operation is in progress.";
	/// <summary>
	/// ReceiveInProgress and SendInProgress each report a second call of the same kind arriving
	/// while one is already running.
	/// </summary>
	public const string SendInProgress = "Another Send operation is in progress.";

	/// <summary>
	/// The private constructor stops code outside the class from creating instances, so the class
	/// serves only as a holder for its constants.
	/// </summary>
	private ErrorMessages2()
	{
	}
}
