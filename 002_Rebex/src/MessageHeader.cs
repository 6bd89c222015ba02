using System;

/// <summary>
/// Represents header for Handshake messages.
/// </summary>
internal class MessageHeader
{
    private DataBuffer<byte> lengthBytes;
    private AlertDescription2 messageType;
    private Uint24 length;

    /// <summary>
    /// Ctor.
    /// </summary>
    public MessageHeader(AlertDescription2 messageType, Uint24 length)
    {
        // The type is validated up front, so a header never carries an unknown handshake type.
        TlsValueHelpers.ValidateHandshakeType(messageType);

        MessageType = messageType;
        Length = length;
    }

    /// <summary>
    /// Handshake type.
    /// </summary>
    public AlertDescription2 MessageType
    {
        get => messageType;
        private set => messageType = value;
    }

    /// <summary>
    /// Length of message body.
    /// </summary>
    public Uint24 Length
    {
        get => length;
        private set => length = value;
    }

    /// <summary>
    /// Raw header bytes (empty or exactly 4 bytes).
    /// </summary>
    public DataBuffer<byte> LengthBytes
    {
        get => lengthBytes;
        set
        {
            // The length bytes are all or nothing: empty, or exactly the four-byte header.
            if (!value.IsEmpty && value.Count != 4)
                throw new ArgumentException(nameof(value));

            lengthBytes = value;
        }
    }

    /// <summary>
    /// Indicates whether message of this type is protected.
    /// </summary>
    public bool IsProtectedMessage
    {
        get
        {
            AlertDescription2 type = MessageType;
            // Above 5 only two types count as protected; at 5 or below, types 1 and 2 and
            // RecordOverflow do.
            if ((byte)type > 5)
                return type == AlertDescription2.CertificateRevoked || type == AlertDescription2.CertificateExpired;

            return (byte)type == 1 || (byte)type == 2 || type == AlertDescription2.RecordOverflow;
        }
    }

    /// <summary>
    /// Returns string representation of this instance.
    /// </summary>
    public override string ToString()
    {
        var writer = new CodeWriter();
        writer.OpenBlock("Handshake");
        writer.AppendPropertyLine("msg_type", TlsValueHelpers.GetHandshakeTypeName(MessageType));
        writer.AppendPropertyLine("length", Length);
        return writer.CloseBlock().ToString();
    }
}
