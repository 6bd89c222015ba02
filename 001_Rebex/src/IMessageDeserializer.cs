/// <summary>
/// Reads the body of a handshake message whose header has already been read.
/// </summary>
internal interface IMessageDeserializer
{
	HandshakeMessage ReadMessage(BigEndianReader rawData, HandshakeHeader header);
}
