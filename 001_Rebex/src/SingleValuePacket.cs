using System;

/// <summary>
/// Reply under SSH_MSG_KEXDH_REPLY that holds one value, encoded with WriteString/ReadBytes. Unlike
/// DhReplyPacket, it has no host key or signature.
/// </summary>
internal class SingleValuePacket : SshPacket
{
    private readonly byte[] value;

    protected override void WritePayload(BigEndianWriter writer)
    {
        writer.WriteString(value);
    }

    public SingleValuePacket(byte[] data) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_REPLY)
    {
        value = data;
    }

    public SingleValuePacket(BigEndianWriter reader) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_REPLY)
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

    public byte[] Value
    {
        get
        {
            return value;
        }
    }
}
