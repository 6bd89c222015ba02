/// <summary>EncryptedExtensions deserializer</summary>
internal class ExtensionBlockDeserializer : MessageDeserializer<EncryptedExtensionsMessage>
{
    public ExtensionBlockDeserializer(ExtensionRules2 extensionMessagesRules, BigEndianReaderPool bigEndianReaderPool)
        : base(extensionMessagesRules, bigEndianReaderPool)
    {
    }

    protected override EncryptedExtensionsMessage CreateMessage(BigEndianReader rawData, HandshakeHeader header)
    {
        // The whole body is the extensions block. ReadExtensions returns an empty segment for an
        // empty body and throws for any extension type the rules do not allow for this message
        // type.
        Segment<Extension> extensions = ReadExtensions(rawData, header);
        return new EncryptedExtensionsMessage(header, extensions);
    }
}
