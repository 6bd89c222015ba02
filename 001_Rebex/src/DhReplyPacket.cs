/// <summary>
/// Reply carrying a host key, an mpint server value and a signature under SSH_MSG_KEXDH_REPLY, laid
/// out by DhReplyPacketBase.
/// </summary>
internal class DhReplyPacket : DhReplyPacketBase
{
    public DhReplyPacket(BigEndianWriter reader) : base(reader, Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_REPLY)
    {
    }

    public DhReplyPacket(byte[] key, byte[] value, byte[] sign) : base(key, value, sign, Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_REPLY)
    {
    }
}
