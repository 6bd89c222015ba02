/// <summary>
/// A record send request as the TLS channel's actor sees it: the request, and the count of bytes
/// it sends (the request's result once it is sent).
/// </summary>
internal interface IProtocolPeer
{
	SendRequest Self { get; }

	int Version2 { get; }

	SendRequest Request => Self;

	int Length => Version2;
}
