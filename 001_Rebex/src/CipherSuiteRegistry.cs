/// <summary>
/// Writes a handshake message in its wire form (RFC 8446 section 4: type, 24-bit length, body). The
/// handshake states hold it as their message serializer; RoutingSerializer picks one by message type.
/// </summary>
internal interface CipherSuiteRegistry
{
	Segment<byte> Serialize(HandshakeMessage message);
}
