/// <summary>
/// Client-side handshake state that passes its arguments to the base with ConnectionInfo.Client and
/// adds no behaviour of its own.
/// </summary>
internal class ClientHandshake : HandshakeConnectionStateBase
{
	public ClientHandshake(ConnectionContext context, HandshakeConnectionStateBase next, CipherSuiteRegistry registry)
		: base(context, registry, next, ConnectionInfo.Client)
	{
	}
}
