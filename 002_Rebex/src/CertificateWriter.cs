/// <summary>
/// Writes a certificate message: the one-byte context length and the context, then a three-byte
/// total from HandshakeExtensions.SumEntryLengths. After that, each entry gets a three-byte length,
/// its key data and its extensions.
/// </summary>
internal class CertificateWriter : MessageSerializerBase<CertificateMessage>
{
    protected override void WriteBody(PacketWriter writer, CertificateMessage message)
    {
        DataBuffer<byte> context = message.CertificateRequestContext;
        writer.WriteByte((byte)context.Length);
        PacketWriterExtensions.WriteBuffer(writer, message.CertificateRequestContext);
        // This total must match what the loop below writes, because the reader bounds its entries
        // by it.
        PacketWriterExtensions.WritePacket(writer, (Uint24)HandshakeExtensions.SumEntryLengths((System.Collections.Generic.IEnumerable<CertificateEntry>)message.CertificateList));
        DataBuffer<CertificateEntry> entries = message.CertificateList;
        entries.ForEach(entry =>
        {
            DataBuffer<byte> keyData = entry.GetKeyData();
            PacketWriterExtensions.WritePacket(writer, (Uint24)keyData.Length);
            PacketWriterExtensions.WriteBuffer(writer, keyData);
            WriteExtensions(writer, entry.ExtensionList);
        });
    }
}
