/// <summary>
/// Writes an encrypted extensions body, which consists solely of the message's extensions.
/// </summary>
internal class EncryptedExtensionsWriter : MessageSerializerBase<EncryptedExtensionsMessage>
{
    protected override void WriteBody(PacketWriter writer, EncryptedExtensionsMessage message)
    {
        WriteExtensions(writer, message);
    }
}
