/// <summary>
/// A state of the TLS handshake state machine. Each handshake message is visited on the current
/// state (double dispatch: the message's Accept calls the HandleMessage overload of its own type), which
/// answers with the transition to the next state.
/// </summary>
internal interface ConnectionState
{
	/// <summary>Which state of the handshake this is.</summary>
	ConnectionInfo StateId { get; }

	/// <summary>The record protection keys this state holds, if any.</summary>
	Optional<ChannelStateBase> Records { get; }

	/// <summary>The end of the connection this state runs on.</summary>
	AlertLevel EndPointRole { get; }

	AsyncResult<StateTransition> HandleMessage(ClientStartHandshakeMessage message);

	AsyncResult<StateTransition> HandleMessage(ServerHandshakeStartMessage message);

	AsyncResult<StateTransition> HandleMessage(KeyUpdateMessage message);

	AsyncResult<StateTransition> HandleMessage(CertificateRequestMessage message);

	AsyncResult<StateTransition> HandleMessage(CertificateMessage message);

	AsyncResult<StateTransition> HandleMessage(CertificateVerifyMessage message);

	AsyncResult<StateTransition> HandleMessage(ServerHelloMessage message);

	AsyncResult<StateTransition> HandleMessage(EncryptedExtensionsMessage message);

	AsyncResult<StateTransition> HandleMessage(FinishedMessage message);

	AsyncResult<StateTransition> HandleMessage(NewSessionTicketMessage message);

	AsyncResult<StateTransition> HandleMessage(ClientHelloMessage message);

	AsyncResult<StateTransition> HandleMessage(EndOfEarlyDataMessage message);

	AsyncResult<StateTransition> HandleMessage(ClientDisconnectedMessage message);

	AsyncResult<StateTransition> HandleMessage(ServerNegotiatedParamsMessage message);

	AsyncResult<StateTransition> HandleMessage(EntryNewStateMessage message);

	AsyncResult<StateTransition> HandleMessage(InitKeyUpdateMessage message);
}
