/*
 * Serializes a handshake message by looking up the serializer registered for the message's
 * handshake type in a shared concurrent map and delegating to it. Pseudo-messages are rejected
 * before the lookup.
 */
using System;
using System.Collections.Concurrent;

/// <summary>Serializer choosing the message serializer by the message type</summary>
internal class RoutingSerializer : CipherSuiteRegistry
{
    private readonly ConcurrentDictionary<HandshakeType, CipherSuiteRegistry> _serializers;

    public RoutingSerializer(ConcurrentDictionary<HandshakeType, CipherSuiteRegistry> serializers)
    {
        _serializers = serializers;
    }

    public Segment<byte> Serialize(HandshakeMessage message)
    {
        if (message == null) throw new ArgumentNullException("messsage");
        if (message.IsPseudoMessage) throw new ArgumentException(nameof(message));

        CipherSuiteRegistry serializer;
        HandshakeType messageType = message.Header.MessageType;
        _serializers.TryGetValue(messageType, out serializer);

        // The bytes returned are whatever the registered serializer produces for this message.
        return serializer.Serialize(message);
    }
}
