/// <summary>
/// Reply carrying a host key, server value and signature under SSH_MSG_KEX_DH_GEX_REPLY, using the
/// layout of DhReplyPacketBase.
/// </summary>
internal class DhGexReplyPacket : DhReplyPacketBase
{
    public DhGexReplyPacket(BigEndianWriter reader) : base(reader, Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEX_DH_GEX_REPLY)
    {
    }

    public DhGexReplyPacket(byte[] key, byte[] value, byte[] sign) : base(key, value, sign, Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEX_DH_GEX_REPLY)
    {
    }
}
