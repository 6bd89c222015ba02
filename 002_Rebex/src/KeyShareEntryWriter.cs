/// <summary>
/// Writes the certificate verify body in the layout KeyShareEntryReader parses: the scheme, the
/// two-byte signature length, then the signature bytes.
/// </summary>
internal class KeyShareEntryWriter : MessageSerializerBase<CertificateVerifyMessage>
{
    protected override void WriteBody(PacketWriter writer, CertificateVerifyMessage message)
    {
        writer.WriteUInt16((ushort)message.SignatureAlgorithm);
        writer.WriteUInt16((ushort)message.Signature.Length);
        PacketWriterExtensions.WriteBuffer(writer, message.Signature);
    }

    public KeyShareEntryWriter()
    {
    }
}
