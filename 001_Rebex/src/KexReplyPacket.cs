using System;

/// <summary>
/// Same message type and field order as DhReplyPacket. Here the server value is also encoded with
/// WriteString/ReadBytes, like the host key and signature, so the peer must use this class.
/// </summary>
internal class KexReplyPacket : SshPacket
{
    private byte[] hostKey;
    private byte[] serverValue;
    private byte[] signature;

    protected override void WritePayload(BigEndianWriter writer)
    {
        writer.WriteString(hostKey);
        writer.WriteString(serverValue);
        writer.WriteString(signature);
    }

    public KexReplyPacket(BigEndianWriter reader) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_REPLY)
    {
        try
        {
            hostKey = reader.ReadBytes();
            serverValue = reader.ReadBytes();
            signature = reader.ReadBytes();
        }
        catch (Exception ex)
        {
            throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
        }
    }

    public KexReplyPacket(byte[] key, byte[] value, byte[] sign) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_REPLY)
    {
        hostKey = key;
        serverValue = value;
        signature = sign;
    }

    public byte[] GetServerValue()
    {
        return serverValue;
    }

    public byte[] GetSignature()
    {
        return signature;
    }

    public byte[] GetHostKey()
    {
        return hostKey;
    }
}
