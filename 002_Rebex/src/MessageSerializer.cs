/*
 * Routes serialization of any handshake message to the IMessageSerializer registered for its
 * header's message type.
 */
using System;

/// <summary>
/// Generic message serializer.
/// </summary>
internal class MessageSerializer : IMessageSerializer
{
	private readonly System.Collections.Concurrent.ConcurrentDictionary<AlertDescription2, IMessageSerializer> serializers;

	public MessageSerializer(System.Collections.Concurrent.ConcurrentDictionary<AlertDescription2, IMessageSerializer> serializers)
	{
		this.serializers = serializers;
	}

	#region methods

	public DataBuffer<byte> Serialize(HandshakeMessage2 message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));

		// Pseudo messages are rejected with ArgumentException before any serializer is looked up.
		if (message.IsPseudoMessage)
			throw new ArgumentException(nameof(message));

		// A missing registration leaves serializer null; a MessageSerializerBase target also
		// throws unless the message's runtime type equals its T exactly.
		serializers.TryGetValue(message.Header.MessageType, out IMessageSerializer serializer);

		return serializer.Serialize(message);
	}

	#endregion
}
