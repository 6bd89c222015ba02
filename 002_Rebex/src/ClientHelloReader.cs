/*
 * Parses a client hello body in fixed order: a two-byte legacy version and 32 random bytes. Then
 * come a session id with a one-byte length, the cipher suites, compression methods with a one-byte
 * length, and the extensions, from which the message is built.
 */
using System;

internal class ClientHelloReader : MessageDeserializerBase<ClientHelloMessage2>
{
    public ClientHelloReader(ExtensionRules rules, IPacketCodec codec) : base(rules, codec)
    {
    }

    protected override ClientHelloMessage2 ParseMessage(IBufferedReader reader, MessageHeader header)
    {
        ProtocolVersion legacyVersion = (ProtocolVersion)reader.ReadUInt16();
        byte[] random = reader.ReadBytes(32);
        byte sessionIdLength = reader.ReadByte();
        DataBuffer<byte> sessionId = reader.ReadBuffer(sessionIdLength);
        // The prefix counts bytes and each suite takes two, so a prefix of 6 yields 3 suites, each
        // read by ReadCipherSuite.
        int cipherSuiteCount = reader.ReadUInt16() / 2;
        ushort[] cipherSuites = ReaderExtensions.ReadArray<ushort>(reader, new System.Func<IBufferedReader, ushort>(ReadCipherSuite), cipherSuiteCount);
        byte compressionMethodsLength = reader.ReadByte();
        DataBuffer<byte> compressionMethods = reader.ReadBuffer(compressionMethodsLength);
        DataBuffer<Extension> extensions = ReadExtensions(reader, header);
        return new ClientHelloMessage2(header, legacyVersion, (DataBuffer<byte>)random, sessionId, (DataBuffer<ushort>)cipherSuites, compressionMethods, extensions);
    }

    private static ushort ReadCipherSuite(IBufferedReader reader)
    {
        return reader.ReadUInt16();
    }
}
