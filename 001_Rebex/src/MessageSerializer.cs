using System;

/// <summary>Base of handshake message serializers</summary>
/// <typeparam name="TMessage"></typeparam>
internal abstract class MessageSerializer<TMessage> : CipherSuiteRegistry where TMessage : HandshakeMessage
{
    protected MessageSerializer()
    {
    }

    /// <summary>Writes the body of the message.</summary>
    protected abstract void WriteMessage(BigEndianWriter writer, TMessage message);

    /// <summary>Serializes the message including its header</summary>
    /// <param name="obj">Message</param>
    /// <returns>Serialized bytes</returns>
    public Segment<byte> Serialize(HandshakeMessage obj)
    {
        if (obj == null) throw new ArgumentNullException(nameof(obj));
        // The exact type must match; a subclass of TMessage is rejected too.
        if (obj.GetType() != typeof(TMessage)) throw new ArgumentException(nameof(obj));

        BigEndianWriter writer = new BigEndianWriter();
        // The header length is written from header.Length as given, not worked out from the body
        // bytes that follow.
        WriteHeader(writer, obj.Header);
        TMessage message = (TMessage)obj;
        WriteMessage(writer, message);

        return (Segment<byte>)writer.ToArray();
    }

    /// <summary>Writes message type and length.</summary>
    protected virtual void WriteHeader(BigEndianWriter writer, HandshakeHeader header)
    {
        writer.WriteUInt8((byte)header.MessageType);
        PacketWriteExtensions.WriteHeader(writer, header.Length);
    }

    /// <summary>Writes the extensions block.</summary>
    protected virtual void WriteExtensions(BigEndianWriter packetStream, IExtensionCollection extensionsOwner)
    {
        if (packetStream == null) throw new ArgumentNullException(nameof(packetStream));
        if (extensionsOwner == null) throw new ArgumentNullException(nameof(extensionsOwner));

        int extensionsLength = extensionsOwner.GetExtensionsLength();
        // The 16-bit field is filled from GetExtensionsLength(); values above 65,535 wrap in the
        // cast.
        packetStream.WriteUInt16((ushort)extensionsLength);
        Segment<Extension> extensions = extensionsOwner.Extensions;
        extensions.ForEach(extension => extension.WriteTo(packetStream));
    }
}
