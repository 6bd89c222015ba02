/// <summary>
/// Builds an outgoing SSH_MSG_KEX_DH_GEX_INIT from an mpint exchange value, a byte string, and an
/// optional third byte string preceded by a boolean flag. When the third value is null, only false
/// is written; otherwise true is written, followed by the string. It has no parsing constructor, so
/// it is only built from caller-supplied arrays.
/// </summary>
internal class GexInitExtendedPacket : SshPacket
{
    private byte[] exchangeValue;
    private byte[] secondValue;
    private byte[] thirdValue;

    protected override void WritePayload(BigEndianWriter writer)
    {
        writer.WriteMpint(exchangeValue);
        writer.WriteString(secondValue);
        if (thirdValue == null)
        {
            writer.WriteBool(false);
            return;
        }

        writer.WriteBool(true);
        writer.WriteString(thirdValue);
    }

    public GexInitExtendedPacket(byte[] exchange, byte[] second, byte[] third) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEX_DH_GEX_INIT)
    {
        exchangeValue = exchange;
        secondValue = second;
        thirdValue = third;
    }

    public byte[] ExchangeValue
    {
        get
        {
            return exchangeValue;
        }
    }

    public byte[] SecondValue
    {
        get
        {
            return secondValue;
        }
    }

    public byte[] ThirdValue
    {
        get
        {
            return thirdValue;
        }
    }
}
