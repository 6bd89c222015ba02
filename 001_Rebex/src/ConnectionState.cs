/// <summary>
/// A state of the TLS handshake state machine. Each handshake message is visited on the current
/// state (double dispatch: the message's Accept calls the ond overload of its own type), which
/// answers with the transition to the next state.
/// </summary>
internal interface ConnectionState
{
	/// <summary>Which state of the handshake this is.</summary>
	ConnectionInfo StateId { get; }

	/// <summary>The record protection keys this state holds, if any.</summary>
	Optional<ChannelStateBase> Records { get; }

	/// <summary>StateId under the name the state machine reads.</summary>
	ConnectionInfo xkh { get; }

	/// <summary>The end of the connection this state runs on (EndPointRole).</summary>
	AlertLevel xkg { get; }

	AsyncResult<StateTransition> ond(ClientStartHandshakeMessage message);

	AsyncResult<StateTransition> ond(ServerHandshakeStartMessage message);

	AsyncResult<StateTransition> ond(KeyUpdateMessage message);

	AsyncResult<StateTransition> ond(CertificateRequestMessage message);

	AsyncResult<StateTransition> ond(CertificateMessage message);

	AsyncResult<StateTransition> ond(CertificateVerifyMessage message);

	AsyncResult<StateTransition> ond(ServerHelloMessage message);

	AsyncResult<StateTransition> ond(EncryptedExtensionsMessage message);

	AsyncResult<StateTransition> ond(FinishedMessage message);

	AsyncResult<StateTransition> ond(NewSessionTicketMessage message);

	AsyncResult<StateTransition> ond(ClientHelloMessage message);

	AsyncResult<StateTransition> ond(EndOfEarlyDataMessage message);

	AsyncResult<StateTransition> ond(ClientDisconnectedMessage message);

	AsyncResult<StateTransition> ond(ServerNegotiatedParamsMessage message);

	AsyncResult<StateTransition> ond(EntryNewStateMessage message);

	AsyncResult<StateTransition> ond(InitKeyUpdateMessage message);
}
