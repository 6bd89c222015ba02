/*
 * Base for reply messages holding a host key, a server value and a signature; subclasses only
 * choose the packet type. The fields are parsed in that order from the payload or taken as given,
 * and WritePayload writes them back in the same order.
 */
using System;

/// <summary>
/// Shared reply layout: host key, server value, signature. The server value uses WriteMpint/ReadMpint while the
/// other two use WriteString/ReadBytes, so the encodings cannot be swapped.
/// </summary>
internal abstract class DhReplyPacketBase : SshPacket
{
    private byte[] hostKey;
    private byte[] serverValue;
    private byte[] signature;

    protected override void WritePayload(BigEndianWriter writer)
    {
        writer.WriteString(hostKey);
        writer.WriteMpint(serverValue);
        writer.WriteString(signature);
    }

    public DhReplyPacketBase(BigEndianWriter reader, Rebex.Net.Protocols.Ssh.Packets.SshPacketType type) : base(type)
    {
        // A failure reading any of the three fields surfaces as a protocol-error SshException
        // wrapping the cause, so callers deal with a single exception type.
        try
        {
            hostKey = reader.ReadBytes();
            serverValue = reader.ReadMpint();
            signature = reader.ReadBytes();
        }
        catch (Exception ex)
        {
            throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
        }
    }

    public DhReplyPacketBase(byte[] key, byte[] value, byte[] sign, Rebex.Net.Protocols.Ssh.Packets.SshPacketType type) : base(type)
    {
        // The arrays are stored by reference and not copied, so later changes by the caller show
        // up in what is written.
        hostKey = key;
        serverValue = value;
        signature = sign;
    }

    public byte[] HostKey
    {
        get
        {
            return hostKey;
        }
    }

    public byte[] ServerValue
    {
        get
        {
            return serverValue;
        }
    }

    public byte[] Signature
    {
        get
        {
            return signature;
        }
    }
}
