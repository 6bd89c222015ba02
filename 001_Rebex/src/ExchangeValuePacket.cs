using System;

/// <summary>
/// Base for key-exchange messages that carry a single value. The value is written with WriteMpint and read
/// with ReadMpint, so the two must stay paired.
/// </summary>
internal abstract class ExchangeValuePacket : SshPacket
{
    private byte[] exchangeValue;

    protected override void WritePayload(BigEndianWriter writer)
    {
        writer.WriteMpint(exchangeValue);
    }

    /// <summary>
    /// This is virtual so a subclass can read fields that come before the value. It runs from the
    /// base constructor, before any subclass constructor body.
    /// </summary>
    protected virtual void ParsePayload(BigEndianWriter reader)
    {
        try
        {
            exchangeValue = reader.ReadMpint();
        }
        catch (Exception ex)
        {
            throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
        }
    }

    public ExchangeValuePacket(BigEndianWriter reader, Rebex.Net.Protocols.Ssh.Packets.SshPacketType type) : base(type)
    {
        ParsePayload(reader);
    }

    public ExchangeValuePacket(byte[] value, Rebex.Net.Protocols.Ssh.Packets.SshPacketType type) : base(type)
    {
        exchangeValue = value;
    }

    public byte[] ExchangeValue
    {
        get
        {
            return exchangeValue;
        }
    }
}
