/*
 * Models a channel-open request: the type name, sender channel, maximum packet size and window
 * size, read in that order from the payload or set by the caller. For the direct-tcpip type, the
 * parser also reads an origin host and port that follow these fields. WritePayload emits only the
 * four common fields.
 */
using System;

internal class ChannelOpenPacket : SshPacket
{
    private string channelType;
    private int senderChannel;
    private uint maxPacketSize;
    private uint windowSize;
    /// <summary>
    /// originHost and originPort stay null and 0 unless a parsed request has the type direct-tcpip.
    /// </summary>
    private string originHost;
    private int originPort;

    public string OriginHost
    {
        get
        {
            return originHost;
        }
    }

    public int OriginPort
    {
        get
        {
            return originPort;
        }
    }

    protected override void WritePayload(BigEndianWriter writer)
    {
        writer.WriteString(channelType);
        writer.WriteInt32(senderChannel);
        writer.WriteUInt32(maxPacketSize);
        writer.WriteUInt32(windowSize);
    }

    public ChannelOpenPacket(BigEndianWriter reader) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_CHANNEL_OPEN)
    {
        try
        {
            channelType = reader.ReadString();
            senderChannel = reader.ReadInt32();
            maxPacketSize = reader.ReadUInt32();
            windowSize = reader.ReadUInt32();
            // The type string is compared exactly, and only direct-tcpip reads the two extra
            // fields.
            if (channelType == "direct-tcpip")
            {
                originHost = reader.ReadString();
                originPort = reader.ReadInt32();
            }
        }
        catch (Exception ex)
        {
            throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
        }
    }

    public ChannelOpenPacket(string type, int channel, uint packetSize) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_CHANNEL_OPEN)
    {
        channelType = type;
        // Requests built locally always offer a window of 65536.
        windowSize = 65536u;
        senderChannel = channel;
        maxPacketSize = packetSize;
    }

    public string ChannelType
    {
        get
        {
            return channelType;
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
