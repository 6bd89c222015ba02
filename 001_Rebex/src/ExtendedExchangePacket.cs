/*
 * Exchange message under SSH_MSG_KEXDH_INIT that places an extra byte string ahead of the mpint
 * value handled by ExchangeValuePacket. Parsing and writing both handle the extra field first.
 */
using System;

internal class ExtendedExchangePacket : ExchangeValuePacket
{
    private byte[] extraValue;

    protected override void WritePayload(BigEndianWriter writer)
    {
        writer.WriteString(extraValue);
        base.WritePayload(writer);
    }

    /// <summary>
    /// This override runs from the base constructor, before this class's constructor body, so it
    /// may rely only on the reader and not on state set there.
    /// </summary>
    protected override void ParsePayload(BigEndianWriter reader)
    {
        try
        {
            extraValue = reader.ReadBytes();
        }
        catch (Exception ex)
        {
            throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
        }

        base.ParsePayload(reader);
    }

    public ExtendedExchangePacket(BigEndianWriter reader) : base(reader, Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_INIT)
    {
    }

    public byte[] ExtraValue
    {
        get
        {
            return extraValue;
        }
    }
}
