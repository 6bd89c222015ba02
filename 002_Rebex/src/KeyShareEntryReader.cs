/// <summary>
/// Parses a certificate verify body: a two-byte signature scheme, then a signature with a two-byte
/// length prefix. It builds the message with the header.
/// </summary>
internal class KeyShareEntryReader : MessageDeserializerBase<CertificateVerifyMessage>
{
    public KeyShareEntryReader(ExtensionRules rules, IPacketCodec codec) : base(rules, codec)
    {
    }

    protected override CertificateVerifyMessage ParseMessage(IBufferedReader reader, MessageHeader header)
    {
        SignatureScheme algorithm = (SignatureScheme)reader.ReadUInt16();
        ushort signatureLength = reader.ReadUInt16();
        DataBuffer<byte> signature = reader.ReadBuffer(signatureLength);
        return new CertificateVerifyMessage(header, algorithm, signature);
    }
}
