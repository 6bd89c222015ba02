/*
 * Parses the ClientHelloMessage3 body from a reader positioned just after the handshake header,
 * reading each field in wire order and leaving extension parsing and validation to the inherited
 * ReadExtensions.
 */
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Deserializes handshake message <see cref="ClientHelloMessage3"/>.
/// </summary>
internal class ClientHelloDeserializer : MessageDeserializerBase<ClientHelloMessage3>
{
	#region constructor

	public ClientHelloDeserializer(ExtensionRules extensionMessagesRules, IPacketCodec bigEndianReaderPool) : base(extensionMessagesRules, bigEndianReaderPool)
	{
	}

	#endregion

	#region methods

	#region protected

	protected override ClientHelloMessage3 ParseMessage(IBufferedReader rawData, MessageHeader header)
	{
		var clientVersion = rawData.vva();
		var random = rawData.vva();

		// Session id is length-prefixed: vus yields the count and vuu takes that many bytes, so
		// the two reads must stay in this order.
		var sessionIdLength = rawData.vus();
		var sessionIdBuffer = rawData.vuu(sessionIdLength);

		var cipherSuitesLength = rawData.vvc();
		var cipherSuitesBuffer = rawData.vuu(cipherSuitesLength);

		// Extensions come last; the base method returns an empty buffer when nothing remains and
		// throws when a length overruns or a type is not allowed for the header's message type.
		var extensions = this.ReadExtensions(rawData, header);

		var message = new ClientHelloMessage3(header, clientVersion, random, sessionIdBuffer, cipherSuitesBuffer, extensions);

		return message;
	}

	#endregion

	#endregion
}
