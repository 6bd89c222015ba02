/// <summary>
/// Decides whether the state machine may move from one state to the next on a handshake message.
/// </summary>
internal interface ExtensionComparerBase
{
	bool IsValidTransition(ConnectionState currentState, ConnectionState nextState, HandshakeMessage message);
}
