/// <summary>Finished deserializer</summary>
internal class OpaqueExtensionDeserializer : MessageDeserializer<FinishedMessage>
{
    public OpaqueExtensionDeserializer(ExtensionRules2 extensionMessagesRules, BigEndianReaderPool bigEndianReaderPool)
        : base(extensionMessagesRules, bigEndianReaderPool)
    {
    }

    protected override FinishedMessage CreateMessage(BigEndianReader rawData, HandshakeHeader header)
    {
        // The whole body, sized by the header length, is taken as verify data. Through the base
        // deserialization the reader spans exactly those bytes, for example 32 bytes for a length
        // of 32.
        byte[] verifyData = rawData.ReadBytes((int)header.Length);
        return new FinishedMessage(header, (Segment<byte>)verifyData);
    }
}
