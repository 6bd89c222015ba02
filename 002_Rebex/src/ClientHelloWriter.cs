/*
 * Serializes a client hello in the field order ClientHelloReader reads. The cipher suite prefix is
 * written as a byte count, so 3 suites give 6.
 */
using System;

internal class ClientHelloWriter : MessageSerializerBase<ClientHelloMessage2>
{
    protected override void WriteBody(PacketWriter writer, ClientHelloMessage2 message)
    {
        writer.WriteUInt16((ushort)message.LegacyVersion);
        PacketWriterExtensions.WriteBuffer(writer, message.Random);
        writer.WriteByte((byte)message.SessionId.Length);
        PacketWriterExtensions.WriteBuffer(writer, message.SessionId);
        DataBuffer<ushort> cipherSuites = message.CipherSuites;
        writer.WriteUInt16((ushort)(cipherSuites.Length * 2));
        cipherSuites = message.CipherSuites;
        cipherSuites.ForEach(new System.Action<ushort>(writer.WriteUInt16));
        writer.WriteByte(1);
        PacketWriterExtensions.WriteBuffer(writer, message.CompressionMethods);
        WriteExtensions(writer, message);
        Optional<PreSharedKeyExtension> preSharedKey = message.PreSharedKeyModes;
        // When a pre-shared key extension is present, moves the position back by its binders
        // length, so the writer ends at the start of the binders. Otherwise the position stays
        // after the extensions.
        preSharedKey.Match(extension => writer.Position -= extension.GetBindersLength(), () => { });
    }

    public ClientHelloWriter()
    {
    }
}
