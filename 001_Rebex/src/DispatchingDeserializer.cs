/*
 * Deserializes any handshake message body by looking up the deserializer registered for the
 * header's message type and handing the reader and header to its ReadMessage. This lets one
 * instance front many type-specific deserializers built on the same base.
 */
using System;
using System.Collections.Concurrent;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>Deserializer choosing the message deserializer by the message type</summary>
internal class DispatchingDeserializer : MessageDeserializer<HandshakeMessage>
{
    private readonly ConcurrentDictionary<HandshakeType, IMessageDeserializer> _deserializers;

    public DispatchingDeserializer(ConcurrentDictionary<HandshakeType, IMessageDeserializer> deserializers, ExtensionRules2 extensionMessagesRules, BigEndianReaderPool bigEndianReaderPool)
        : base(extensionMessagesRules, bigEndianReaderPool)
    {
        if (deserializers == null) throw new ArgumentNullException(nameof(deserializers));
        _deserializers = deserializers;
    }

    protected override HandshakeMessage CreateMessage(BigEndianReader rawData, HandshakeHeader header)
    {
        IMessageDeserializer deserializer;
        // A missing entry and an entry stored as null are both treated as an unknown type, ending
        // in a TlsProtocolException that names the type.
        if (!_deserializers.TryGetValue(header.MessageType, out deserializer) || deserializer == null)
        {
            throw new TlsProtocolException(StringFormatter.Format("Deserializer - unexpected handshake message type. {0}", new object[] { header.MessageType }));
        }
        // The reader is passed on unchanged, so the chosen deserializer reads the body from the
        // reader's current position.
        return deserializer.ReadMessage(rawData, header);
    }
}
