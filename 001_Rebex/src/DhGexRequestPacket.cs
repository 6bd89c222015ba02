/*
 * Holds the group-size bounds for a Diffie-Hellman group request, in one of two layouts chosen by
 * packet type. Under SSH_MSG_KEXDH_INIT only the preferred size travels, and the minimum and
 * maximum are derived from it. Under any other type, all three are read and written as minimum,
 * preferred, maximum. The same type test picks the layout in both parsing and WritePayload, which
 * keeps the two in step.
 */
using System;

internal class DhGexRequestPacket : SshPacket
{
    private readonly int minimum;
    private readonly int preferred;
    private readonly int maximum;

    protected override void WritePayload(BigEndianWriter writer)
    {
        if (PacketType == Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_INIT)
        {
            writer.WriteInt32(preferred);
        }
        else
        {
            writer.WriteInt32(minimum);
            writer.WriteInt32(preferred);
            writer.WriteInt32(maximum);
        }
    }

    public DhGexRequestPacket(int size) : base(Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_INIT)
    {
        preferred = size;
        // Derived bounds: preferred 1024 gives 512 and 2048, 4096 gives 512 and 4096, and 256
        // gives 256 and 2048. The minimum therefore never exceeds preferred, and the maximum never
        // falls below it.
        minimum = Math.Min(512, preferred);
        maximum = Math.Max(2048, preferred);
    }

    public DhGexRequestPacket(BigEndianWriter reader, Rebex.Net.Protocols.Ssh.Packets.SshPacketType type) : base(type)
    {
        try
        {
            if (PacketType != Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_INIT)
            {
                minimum = reader.ReadInt32();
                preferred = reader.ReadInt32();
                maximum = reader.ReadInt32();
            }
            else
            {
                preferred = reader.ReadInt32();
                minimum = Math.Min(512, preferred);
                maximum = Math.Max(2048, preferred);
            }
        }
        catch (Exception ex)
        {
            throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
        }
    }

    public bool IsLegacyFormat
    {
        get
        {
            return PacketType == Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_KEXDH_INIT;
        }
    }

    public int Minimum
    {
        get
        {
            return minimum;
        }
    }

    public int Maximum
    {
        get
        {
            return maximum;
        }
    }

    public int Preferred
    {
        get
        {
            return preferred;
        }
    }
}
