/// <summary>
/// Builds the next state of the TLS handshake state machine from the current one (StateMachine is
/// the one the handshake runs on).
/// </summary>
internal interface ConnectionContext
{
	/// <summary>The state with the given id that continues the current one.</summary>
	ConnectionState Create(ConnectionState current, ConnectionInfo next);

	/// <summary>The state with the given id that continues the current one, over the given services.</summary>
	ConnectionState Create(ConnectionState current, ConnectionInfo next, ResourceSet resources);
}
