/*
 * Holds the four fields of a channel-open confirmation, read in order from a BigEndianWriter when
 * receiving or taken from the caller when sending. WritePayload writes them back in that same
 * order. The read and write sequences must match field for field, because nothing in the payload
 * marks where one value ends.
 */
using System;

internal class ChannelOpenConfirmationPacket : SshPacket
{
    private int recipientChannel;
    private int senderChannel;
    private uint maxPacketSize;
    private uint windowSize;

    protected override void WritePayload(BigEndianWriter writer)
    {
        writer.WriteInt32(recipientChannel);
        writer.WriteInt32(senderChannel);
        writer.WriteUInt32(maxPacketSize);
        writer.WriteUInt32(windowSize);
    }

    public ChannelOpenConfirmationPacket(BigEndianWriter reader) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION)
    {
        // A failure while reading any of the four values is rethrown as a protocol-error
        // SshException, with the original kept as the inner exception.
        try
        {
            recipientChannel = reader.ReadInt32();
            senderChannel = reader.ReadInt32();
            maxPacketSize = reader.ReadUInt32();
            windowSize = reader.ReadUInt32();
        }
        catch (Exception ex)
        {
            throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
        }
    }

    public ChannelOpenConfirmationPacket(int recipient, int sender, uint packetSize) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION)
    {
        recipientChannel = recipient;
        senderChannel = sender;
        maxPacketSize = packetSize;
        // Confirmations built locally always advertise a window of 65536; only the two channel
        // numbers and the packet size come from the caller.
        windowSize = 65536u;
    }

    public int RecipientChannel
    {
        get
        {
            return recipientChannel;
        }
    }

    public int SenderChannel
    {
        get
        {
            return senderChannel;
        }
    }

    public uint MaxPacketSize
    {
        get
        {
            return maxPacketSize;
        }
    }

    public uint WindowSize
    {
        get
        {
            return windowSize;
        }
    }
}
