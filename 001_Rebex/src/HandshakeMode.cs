/// <summary>
/// How a request to a TLS channel's receiver is served: AwaitResult waits until data arrives (its
/// result is the byte count), FireAndForget only queues the request, KeyUpdate queues a key update.
/// </summary>
internal enum HandshakeMode
{
	AwaitResult = 0,
	FireAndForget = 1,
	KeyUpdate = 2,
}
