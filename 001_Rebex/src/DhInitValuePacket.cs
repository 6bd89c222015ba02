using System;

/// <summary>
/// Uses the same message type as DhInitPacket, but encodes the value with WriteString/ReadBytes instead of
/// WriteMpint/ReadMpint. Each class can only decode its own payloads.
/// </summary>
internal class DhInitValuePacket : SshPacket
{
    private byte[] value;

    protected override void WritePayload(BigEndianWriter writer)
    {
        writer.WriteString(value);
    }

    public DhInitValuePacket(BigEndianWriter reader) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_INIT)
    {
        try
        {
            value = reader.ReadBytes();
        }
        catch (Exception ex)
        {
            throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
        }
    }

    public DhInitValuePacket(byte[] data) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_INIT)
    {
        value = data;
    }

    public byte[] GetValue()
    {
        return value;
    }
}
