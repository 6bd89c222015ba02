/// <summary>
/// Key-exchange init message under SSH_MSG_KEX_DH_GEX_INIT whose single value is written and read
/// as an mpint by ExchangeValuePacket.
/// </summary>
internal class DhGexInitPacket : ExchangeValuePacket
{
    public DhGexInitPacket(BigEndianWriter reader) : base(reader, Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEX_DH_GEX_INIT)
    {
    }

    public DhGexInitPacket(byte[] value) : base(value, Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEX_DH_GEX_INIT)
    {
    }
}
