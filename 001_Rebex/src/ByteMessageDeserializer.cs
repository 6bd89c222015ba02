/// <summary>KeyUpdate deserializer</summary>
internal class ByteMessageDeserializer : MessageDeserializer<KeyUpdateMessage>
{
    public ByteMessageDeserializer(ExtensionRules2 extensionMessagesRules, BigEndianReaderPool bigEndianReaderPool)
        : base(extensionMessagesRules, bigEndianReaderPool)
    {
    }

    protected override KeyUpdateMessage CreateMessage(BigEndianReader rawData, HandshakeHeader header)
    {
        // The body is a single byte cast straight to KeyUpdateRequest. The cast accepts any byte
        // value, including one with no matching enum member.
        KeyUpdateRequest request = (KeyUpdateRequest)rawData.ReadUInt8();
        return new KeyUpdateMessage(header, request);
    }
}
