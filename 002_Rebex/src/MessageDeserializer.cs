/*
 * Hands a handshake body to the IMessageCatalog registered for the header's message type, so one
 * deserializer can serve every type held in the shared dictionary.
 */
using System;

/// <summary>
/// Generic message deserializer.
/// </summary>
internal class MessageDeserializer : MessageDeserializerBase<HandshakeMessage2>
{
	private readonly System.Collections.Concurrent.ConcurrentDictionary<AlertDescription2, IMessageCatalog> deserializers;

	#region constructor

	public MessageDeserializer(System.Collections.Concurrent.ConcurrentDictionary<AlertDescription2, IMessageCatalog> deserializers, ExtensionRules extensionMessagesRules, IPacketCodec bigEndianReaderPool) : base(extensionMessagesRules, bigEndianReaderPool)
	{
		if (deserializers == null)
			throw new ArgumentNullException(nameof(deserializers));

		this.deserializers = deserializers;
	}

	#endregion

	#region methods

	#region protected

	protected override HandshakeMessage2 ParseMessage(IBufferedReader rawData, MessageHeader header)
	{
		// Every message type that can arrive must be registered; an unregistered type leaves
		// specializedParser null.
		deserializers.TryGetValue(header.MessageType, out IMessageCatalog specializedParser);

		// For a catalog derived from MessageDeserializerBase, Resolve null-checks both arguments
		// and then runs its ParseMessage on the body.
		return specializedParser.Resolve(rawData, header);
	}

	#endregion

	#endregion
}
