/*
 * Carries a channel-open refusal: the recipient channel, a numeric reason and a text description,
 * read from or written to the payload in that order and followed by a fourth string. ToString
 * turns the reason, and the description when it is short enough, into one readable sentence.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal class ChannelOpenFailurePacket : SshPacket
{
    private int recipientChannel;
    private SSH_OPEN_RESULT reason;
    private string description;

    protected override void WritePayload(BigEndianWriter writer)
    {
        writer.WriteInt32(recipientChannel);
        // The reason travels as its signed 32-bit value, so any number cast to SSH_OPEN_RESULT
        // round-trips, including values with no named member.
        writer.WriteInt32((int)reason);
        writer.WriteString(description);
        // The fourth field is always sent empty, and on read it is consumed and discarded so the
        // reader ends past the whole payload.
        writer.WriteString("");
    }

    public ChannelOpenFailurePacket(BigEndianWriter reader) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_CHANNEL_OPEN_FAILURE)
    {
        try
        {
            recipientChannel = reader.ReadInt32();
            reason = (SSH_OPEN_RESULT)reader.ReadInt32();
            description = reader.ReadString();
            reader.ReadString();
        }
        catch (Exception ex)
        {
            throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
        }
    }

    public ChannelOpenFailurePacket(int channel, SSH_OPEN_RESULT result, string message) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_CHANNEL_OPEN_FAILURE)
    {
        recipientChannel = channel;
        reason = result;
        description = message;
    }

    public int RecipientChannel
    {
        get
        {
            return recipientChannel;
        }
    }

    public SSH_OPEN_RESULT Reason
    {
        get
        {
            return reason;
        }
    }

    public string Description
    {
        get
        {
            return description;
        }
    }

    public override string ToString()
    {
        string text = "Unable to open channel.";
        switch (reason)
        {
            case SSH_OPEN_RESULT.SSH_OPEN_ADMINISTRATIVELY_PROHIBITED:
                text += " Administratively prohibited.";
                break;
            case SSH_OPEN_RESULT.SSH_OPEN_CONNECT_FAILED:
                text += " Connect failed.";
                break;
            case SSH_OPEN_RESULT.SSH_OPEN_RESOURCE_SHORTAGE:
                text += " Resource shortage.";
                break;
            case SSH_OPEN_RESULT.SSH_OPEN_UNKNOWN_CHANNEL_TYPE:
                text += " Unknown channel type.";
                break;
            default:
                // An unlisted reason is shown through enum ToString, which gives the member name,
                // or the bare number for a value with no defined member.
                text = text + " Error code " + reason.ToString() + ".";
                break;
        }

        // Descriptions of 64 or more characters are left out. Shorter ones are appended and closed
        // with a period: for example, Connect failed with "refused" gives "Unable to open channel.
        // Connect failed. refused."
        if (description.Length < 64)
        {
            text = text + " " + description;
            if (!text.EndsWith("."))
            {
                text += ".";
            }
        }

        return text;
    }
}
