/*
 * Parses a certificate message body in three parts: a context with a one-byte length, then a list
 * with a three-byte total length, then a loop over the list's entries. Each entry holds data with
 * a three-byte length, followed by its extensions. A running position is checked against the
 * declared list length, and any entry that would run past it is rejected with
 * TlsDecodeErrorException.
 */
using System.Collections.Generic;
using System.Linq;

internal class CertificateReader : MessageDeserializerBase<CertificateMessage>
{
    private const string InvalidEntryLength = "Deserializer - invalid length of the certificate entry.";

    public CertificateReader(ExtensionRules rules, IPacketCodec codec) : base(rules, codec)
    {
    }

    protected override CertificateMessage ParseMessage(IBufferedReader reader, MessageHeader header)
    {
        byte contextLength = reader.ReadByte();
        DataBuffer<byte> context = reader.ReadBuffer(contextLength);
        int listLength = (int)ReaderExtensions.ReadVersion(reader);
        int position = 0;
        System.Collections.Generic.List<CertificateEntry> entries = new System.Collections.Generic.List<CertificateEntry>();
        while (position < listLength)
        {
            // Each entry costs 3 + data + 2 + extensions bytes. For example, data of 3 and
            // extensions of 2 in a list of 10 move the position to 3, 6, 8 and 10, which fits and
            // ends the loop.
            position += 3;
            if (position > listLength)
                throw new TlsDecodeErrorException(InvalidEntryLength);
            Uint24 dataLength = ReaderExtensions.ReadVersion(reader);
            position += (int)dataLength;
            if (position > listLength)
                throw new TlsDecodeErrorException(InvalidEntryLength);
            DataBuffer<byte> data = reader.ReadBuffer((int)dataLength);
            position += 2;
            ushort extensionsLength = reader.ReadUInt16();
            position += extensionsLength;
            if (position > listLength)
                throw new TlsDecodeErrorException(InvalidEntryLength);
            // Steps back over the two-byte length just read, so ReadExtensions starts at that
            // prefix; reading it here only feeds the bound check.
            reader.Position -= 2;
            DataBuffer<Extension> extensions = ReadExtensions(reader, header);
            CertificateEntry entry = new CertificateEntry(LogLevel2.Debug, DataBuffer<byte>.Empty, data, extensions);
            entries.Add(entry);
        }

        return new CertificateMessage(header, context, (DataBuffer<CertificateEntry>)entries.ToArray());
    }
}
