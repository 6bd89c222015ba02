/// <summary>
/// Reads handshake messages (RFC 8446 section 4): from their header on, or their body once the
/// header has been read.
/// </summary>
internal interface IMessageDeserializer
{
	HandshakeMessage ReadMessage(BigEndianReader rawData, HandshakeHeader header);

	/// <summary>The first message of the bytes, or the bytes kept whole while a message is incomplete.</summary>
	ParseResult<HandshakeMessage> Parse(Segment<byte> rawData);

	/// <summary>The message whose header was read before, from the bytes that begin with it.</summary>
	ParseResult<HandshakeMessage> Deserialize(Segment<byte> rawData, HandshakeHeader header);
}
