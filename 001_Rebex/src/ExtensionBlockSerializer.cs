/// <summary>EncryptedExtensions serializer</summary>
internal class ExtensionBlockSerializer : MessageSerializer<EncryptedExtensionsMessage>
{
    public ExtensionBlockSerializer()
    {
    }

    protected override void WriteMessage(BigEndianWriter writer, EncryptedExtensionsMessage message)
    {
        // The body is only the 16-bit extensions length followed by each extension, as written by
        // the base WriteExtensions.
        WriteExtensions(writer, message);
    }
}
