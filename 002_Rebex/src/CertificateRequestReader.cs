/// <summary>
/// Reads a certificate request body in wire order: a context with a one-byte length prefix, then
/// the extension block through the shared ReadExtensions. It wraps both together with the header.
/// </summary>
internal class CertificateRequestReader : MessageDeserializerBase<CertificateRequestMessage2>
{
    public CertificateRequestReader(ExtensionRules rules, IPacketCodec codec) : base(rules, codec)
    {
    }

    protected override CertificateRequestMessage2 ParseMessage(IBufferedReader reader, MessageHeader header)
    {
        byte contextLength = reader.ReadByte();
        DataBuffer<byte> context = reader.ReadBuffer(contextLength);
        DataBuffer<Extension> extensions = ReadExtensions(reader, header);
        return new CertificateRequestMessage2(header, context, extensions);
    }
}
