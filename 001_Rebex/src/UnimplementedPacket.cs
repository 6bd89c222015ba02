/*
 * Carries the sequence number of an SSH unimplemented reply. The number is read from a reader or
 * given by the caller, and is written as one 32-bit integer.
 */
using System;
using Rebex;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

internal class UnimplementedPacket : SshPacket
{
	private int _sequenceNumber;

	protected override void WritePayload(BigEndianWriter writer)
	{
		writer.WriteInt32(_sequenceNumber);
	}

	public UnimplementedPacket(BigEndianWriter reader) : base(SshPacketType.SSH_MSG_UNIMPLEMENTED)
	{
		try
		{
			_sequenceNumber = reader.ReadInt32();
		}
		catch (Exception ex)
		{
			// Too few bytes, or any other read error, becomes a protocol-error SshException.
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
		}
	}

	public UnimplementedPacket(int sequenceNumber) : base(SshPacketType.SSH_MSG_UNIMPLEMENTED)
	{
		_sequenceNumber = sequenceNumber;
	}

	public int SequenceNumber { get { return _sequenceNumber; } }
}
