using Rebex;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

internal abstract class SshPacket : IPacketWritable
{
	private SshPacketType _pkt_type;

	protected abstract void WritePayload(BigEndianWriter writer);

	public SshPacketType PacketType
	{
		get { return _pkt_type; }
		set { _pkt_type = value; }
	}

	/// <summary>
	/// The type byte must come before the payload; subclasses write only the bytes that follow it.
	/// </summary>
	void IPacketWritable.Write(BigEndianWriter writer)
	{
		writer.WriteByte((byte)_pkt_type);
		WritePayload(writer);
	}

	/// <summary>
	/// A failed send of a packet is reported unless a subclass overrides this.
	/// </summary>
	public virtual bool ReportsSendFailure
	{
		get { return true; }
	}

	public SshPacket(SshPacketType pkt_type)
	{
		_pkt_type = pkt_type;
	}
}
