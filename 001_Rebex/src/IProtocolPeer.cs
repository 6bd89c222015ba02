/// <summary>
/// A record send request as the TLS channel's actor sees it: the request and the protocol version
/// of its data.
/// </summary>
internal interface IProtocolPeer
{
	SendRequest Self { get; }

	int Version2 { get; }
}
