/// <summary>
/// What a request to the TLS data flow asks for.
/// </summary>
internal enum DataRequestKind
{
	Invalid = 0,
	Unknown,
	Receive,
	Send,
	Read,
	Write,
	Flush,
	Handshake,
	KeyUpdate,
	Buffered,
	Timeout,
	Abort,
	Close,
	TransportException,
	Other,
}
