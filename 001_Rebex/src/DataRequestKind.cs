/// <summary>
/// What a data request asks of the channel: the transfer direction of the request (Receive, Send,
/// Other) and the kinds of work a TLS channel queues (reads, writes, flushes, handshake flights,
/// key updates, close and abort).
/// </summary>
internal enum DataRequestKind
{
	Invalid = 0,
	Receive = 1,
	Send = 2,
	Other = 3,
	Unknown = 4,
	Read = 5,
	Write = 6,
	Flush = 7,
	Buffered = 8,
	Handshake = 9,
	KeyUpdate = 10,
	Close = 11,
	Abort = 12,
	Timeout = 13,
	TransportException = 14,
}
