/// <summary>
/// Writes the certificate request body in the order CertificateRequestReader reads it: the one-byte
/// context length, the context bytes, then the extensions.
/// </summary>
internal class CertificateRequestWriter : MessageSerializerBase<CertificateRequestMessage2>
{
    protected override void WriteBody(PacketWriter writer, CertificateRequestMessage2 message)
    {
        writer.WriteByte((byte)message.CertificateRequestContext.Length);
        PacketWriterExtensions.WriteBuffer(writer, message.CertificateRequestContext);
        WriteExtensions(writer, message);
    }
}
