/// <summary>
/// Holds error message texts as string constants. Because they are const, their values are compiled
/// into each place that uses them. The {n} markers are placeholders that a formatter such as
/// StringFormatter.Format fills in.
/// </summary>
internal class ErrorMessages {
	public const string UnexpectedPacketError = "Unexpected packet {0}.";
	public const string UnsupportedPacketError = "Unsupported packet {0}.";
	public const string WindowOverflowError = "Window overflow.";
	/// <summary>
	/// Needs two arguments when formatted: {0} after the semicolon and {1} before the final period.
	/// </summary>
	public const string CannotOpenChannelError = "Cannot open channel; {0}. {1}.";
	public const string SessionChannelOnlyError = "This method can only open session channels.";
	public const string ChannelClosedError = "The channel has been closed.";
	public const string RequestFailedError = "The request has failed.";
	/// <summary>
	/// Takes one argument, the request name, which is shown inside single quotes.
	/// </summary>
	public const string NamedRequestFailedError = "The '{0}' request has failed.";
	public const string ChannelNotConnectedError = "The channel is not connected.";
	public const string PortAlreadyForwardedError = "The specified port is already forwarder.";
	public const string ForwardingHandleInvalidError = "The specified forwarding handle is no longer valid.";
	public const string StartForwardingFailedError = "Unable to start port forwarding.";
	public const string StopForwardingFailedError = "Unable to stop port forwarding.";
	public const string ParametersInUseError = "Cannot change parameters that are being used for a session.";
	public const string ConnectionClosedByServerError = "The connection was closed by the server.";
	public const string ConnectionAbortedError = "The connection was aborted.";
	public const string ConnectionLostError = "The connection was lost.";
	public const string SshConnectionFailedError = "The SSH connection failed.";
	public const string MissingReadStateError = "Missing read state.";
	public const string InvalidSessionStateError = "Cannot perform requested operation in current session state.";
	public const string NonexistentChannelPacketError = "Packet for non-existent channel received.";
	public const string ServiceNotImplementedError = "Requested service is not implemented.";
	/// <summary>
	/// Takes one argument, which is inserted before the word "message".
	/// </summary>
	public const string UnexpectedMessageError = "Unexpected {0} message received.";
	public const string DuplicateNewKeysError = "Duplicate SSH_MSG_NEWKEYS received.";
	public const string SessionAlreadyConnectedError = "The session has already been connected.";
	public const string UnsupportedProtocolVersionError = "Unsupported protocol version.";
	public const string WelcomeMessageTooLongError = "Welcome message is too long.";
	/// <summary>
	/// Takes one argument, which is inserted as the word before "algorithm", such as the kind of
	/// algorithm that had no match.
	/// </summary>
	public const string NoCommonAlgorithmError = "The client and the server have no common {0} algorithm.";
	public const string NegotiationFailedError = "Negotiation failed.";
	public const string ServerKeyRejectedError = "The server key was rejected by the client.";
	public const string AlreadyAuthenticatedError = "Already authenticated.";
	public const string AuthenticationInProgressError = "Authentication is already in progress.";
	public const string PasswordChangeRequiredError = "The user must change the password first.";
	/// <summary>
	/// Takes one argument, the list of supported methods, which is placed inside quotes at the end.
	/// </summary>
	public const string NoSupportedAuthMethodError = "No suitable authentication method is supported. Supported methods: '{0}'.";
	public const string InteractiveAuthRejectedError = "Interactive authentication announced but rejected.";
	/// <summary>
	/// Takes one argument, the methods the server still requires, which is placed inside quotes.
	/// </summary>
	public const string PartialAuthenticationError = "Authentication was partially successful, but server requires additional authentication with: '{0}'.";
	/// <summary>
	/// Takes two arguments: {0} is the prompt text and {1} is the pass number. Unlike the others,
	/// this text tells the caller to handle the prompt through the AuthenticationRequest event.
	/// </summary>
	public const string AuthPromptNotAnswerableError = "Authentication prompt '{0}' (pass {1}) cannot be answered programmatically. Use AuthenticationRequest event instead.";
	public const string MissingRequestHandlerError = "Interactive authentication cannot continue due to missing request handler.";
	public const string AuthenticationCanceledError = "Authentication canceled.";
	public const string AuthenticationRejectedError = "Authentication attempt rejected by the server.";
	public const string MissingCredentialsError = "Either private key or password must be specified.";
	public const string PacketSendError = "Error while sending packet.";
	public const string DataReceiveError = "Error while receiving data.";
	public const string HostKeyAlgorithmMismatchError = "Host key algorithm mismatch.";
	public const string InvalidServerSignatureError = "Server signature is not valid.";
	public const string MissingAlgorithmError = "Missing algorithm.";
	public const string UnsupportedHostKeyAlgorithmError = "Unsupported host key algorithm.";
	public const string UnsupportedHashAlgorithmError = "Unsupported hash algorithm.";
	public const string InvalidBase64Error = "Invalid Base-64 encoding.";
	public const string IncorrectCredentialsError = "A supplied password or user name is incorrect.";
	public const string UserNameRejectedError = "A supplied user name not accepted by the server.";
	public const string CredentialsRejectedError = "Supplied credentials not accepted by the server.";
	public const string PublicKeyRejectedError = "A public key corresponding to the supplied private key was not accepted by the server or the user name is incorrect.";
	public const string NewPasswordRejectedError = "The password was not changed because the new password was not acceptable.";
	public const string PasswordChangeFailedError = "The password has not been changed. Either password changing was not supported, or the old password was bad.";
	public const string PasswordChangedAuthFailedError = "Password was changed but authentication was failed for another reason.";
	public const string UnsupportedGssapiMechanismError = "Unsupported GSSAPI mechanism.";
	public const string GssapiHostnameRequiredError = "The target hostname needs to be specified.";
	public const string GssapiAlgorithmUnsupportedError = "None of the specified GSSAPI algorithms is supported.";
	public const string GssapiRefusedError = "GSSAPI authentication refused by the server.";
	public const string GssapiFailedError = "GSSAPI authentication failed.";
	public const string InvalidDecoderStateError = "Invalid decoder state.";
	public const string UnexpectedDecoderError = "Unexpected decoder error.";
	/// <summary>
	/// Takes one argument, the received packet size in bytes.
	/// </summary>
	public const string PacketTooLongReceivedError = "Received a packet that is too long - {0} bytes.";
	/// <summary>
	/// FramePacket formats this with the packet_length that exceeded 16777215.
	/// </summary>
	public const string PacketTooLongSendError = "Attempt to send a packet that is too long - {0} bytes.";
	public const string InvalidPacketError = "Received invalid packet.";
	public const string InvalidDataPacketError = "Received invalid data packet.";
	/// <summary>
	/// This text covers a message authentication code that did not verify on a received packet.
	/// </summary>
	public const string InvalidMacError = "Message authentication code is invalid.";
	public const string OperationTimeoutError = "The operation was not completed within the specified time limit.";
	public const string FtpProtocolNotSupportedError = "Rebex SFTP/SSH does not support FTP or FTP/SSL protocol. Use Rebex FTP/SSL component instead.";
	public const string SmtpProtocolNotSupportedError = "Rebex SFTP/SSH does not support SMTP protocol. Use Rebex Secure Mail component instead.";
	public const string ConnectionClosedNotSshError = "The connection was closed by the server. Make sure you are connecting to an SSH or SFTP server.";
	public const string WelcomeTimeoutError = "Timeout exceeded while waiting for welcome message. Make sure you are connecting to an SSH or SFTP server.";
	public const string UnsupportedCompressionError = "Unsupported compression stream.";
	/// <summary>
	/// CompressPacket pairs this text with CompressionFailed for every exception raised while
	/// compressing, wrapping the original as the inner exception.
	/// </summary>
	public const string CompressionFailedError = "Error while compressing data.";
	/// <summary>
	/// DecompressPacket pairs this text with DecompressionFailed for any exception raised while
	/// inflating.
	/// </summary>
	public const string DecompressionFailedError = "Error while decompressing data.";
	public const string DecryptionFailedError = "Error while decrypting data.";
	public const string NotConnectedError = "Not connected to the server.";
	public const string WeakDhPrimeError = "Diffie-Hellman prime received from the server is considered weak.";
	public const string ServerKeyCheckFailedError = "Error while checking server key.";
	/// <summary>
	/// Takes three arguments: {0} is the party whose key was checked, {1} is its key size and {2}
	/// is the expected minimum, both in bits.
	/// </summary>
	public const string WeakRsaKeyError = "The {0}'s RSA key ({1} bits) is weaker than expected minimum ({2} bits).";
	public const string PrivateKeyNotSupportedError = "Private key is not supported by the server.";

	/// <summary>
	/// The private constructor means no instance can be created, so members are reached only
	/// through the class name.
	/// </summary>
	private ErrorMessages() {
	}
}
