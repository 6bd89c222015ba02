/// <summary>EndOfEarlyData deserializer</summary>
internal class HeaderOnlyDeserializer : MessageDeserializer<EndOfEarlyDataMessage>
{
    public HeaderOnlyDeserializer(ExtensionRules2 extensionMessagesRules, BigEndianReaderPool bigEndianReaderPool)
        : base(extensionMessagesRules, bigEndianReaderPool)
    {
    }

    protected override EndOfEarlyDataMessage CreateMessage(BigEndianReader rawData, HandshakeHeader header)
    {
        // The message has no body, so nothing is read from the reader; the header alone, with its
        // stated length, becomes the message.
        return new EndOfEarlyDataMessage(header);
    }
}
