/// <summary>
/// Single-mpint exchange message sent under SSH_MSG_KEXDH_INIT, with all encoding done by
/// ExchangeValuePacket.
/// </summary>
internal class DhInitPacket : ExchangeValuePacket
{
    public DhInitPacket(BigEndianWriter reader) : base(reader, Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_INIT)
    {
    }

    public DhInitPacket(byte[] value) : base(value, Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_INIT)
    {
    }
}
