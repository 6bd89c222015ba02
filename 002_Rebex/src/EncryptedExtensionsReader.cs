/// <summary>
/// Reads an encrypted extensions body, which holds only the extension block, through the shared
/// ReadExtensions and pairs it with the header.
/// </summary>
internal class EncryptedExtensionsReader : MessageDeserializerBase<EncryptedExtensionsMessage>
{
    public EncryptedExtensionsReader(ExtensionRules rules, IPacketCodec codec) : base(rules, codec)
    {
    }

    protected override EncryptedExtensionsMessage ParseMessage(IBufferedReader reader, MessageHeader header)
    {
        DataBuffer<Extension> extensions = ReadExtensions(reader, header);
        return new EncryptedExtensionsMessage(header, extensions);
    }
}
