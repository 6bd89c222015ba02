using System;

/// <summary>
/// Two values in fixed order, both encoded with WriteMpint/ReadMpint. The caller supplies the packet type, so
/// one class serves several message types.
/// </summary>
internal class TwoBlobPacket : SshPacket
{
    private readonly byte[] firstBlob;
    private readonly byte[] secondBlob;

    protected override void WritePayload(BigEndianWriter writer)
    {
        writer.WriteMpint(firstBlob);
        writer.WriteMpint(secondBlob);
    }

    public TwoBlobPacket(byte[] first, byte[] second, Rebex.Net.Protocols.Ssh.Packets.SshPacketType type) : base(type)
    {
        firstBlob = first;
        secondBlob = second;
    }

    public TwoBlobPacket(BigEndianWriter reader, Rebex.Net.Protocols.Ssh.Packets.SshPacketType type) : base(type)
    {
        try
        {
            firstBlob = reader.ReadMpint();
            secondBlob = reader.ReadMpint();
        }
        catch (Exception ex)
        {
            throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
        }
    }

    public byte[] FirstBlob
    {
        get
        {
            return firstBlob;
        }
    }

    public byte[] SecondBlob
    {
        get
        {
            return secondBlob;
        }
    }
}
