/// <summary>ClientHello serializer</summary>
internal class ClientHelloWriter : MessageSerializer<ClientHelloMessage>
{
    public ClientHelloWriter()
    {
    }

    protected override void WriteMessage(BigEndianWriter writer, ClientHelloMessage message)
    {
        writer.WriteUInt16((ushort)message.LegacyVersion);
        PacketWriteExtensions.WriteSegments(writer, message.Random);

        writer.WriteUInt8((byte)message.SessionId.Count);
        PacketWriteExtensions.WriteSegments(writer, message.SessionId);

        // Each cipher suite takes 2 bytes, so the length prefix is count × 2; e.g. 3 suites give
        // 6.
        writer.WriteUInt16((ushort)(message.CipherSuites.Count * 2));
        message.CipherSuites.ForEach(writer.WriteUInt16);

        // A fixed 1 is written as the compression methods length whatever the size of CompressionMethods.
        writer.WriteUInt8(1);
        PacketWriteExtensions.WriteSegments(writer, message.CompressionMethods);

        WriteExtensions(writer, message);

        // binders are not part of the written message length
        message.PreSharedKeys.Match(psk => writer.Length -= psk.GetBindersLength(), () => { });
    }
}
