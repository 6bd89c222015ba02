/*
 * Wraps one SSH byte string under the group-exchange reply type. The string is read from a reader
 * or given by the caller, written back unchanged and exposed as Payload.
 */
using System;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

internal class DhGexReplyPacket2 : SshPacket
{
	private byte[] _server_key;

	protected override void WritePayload(BigEndianWriter writer)
	{
		writer.WriteSshString(_server_key);
	}

	public DhGexReplyPacket2(BigEndianWriter reader) : base(SshPacketType.SSH_MSG_KEX_DH_GEX_REPLY)
	{
		try
		{
			_server_key = reader.ReadSshString();
		}
		catch (Exception ex)
		{
			// A read failure becomes a protocol-error SshException that wraps the cause.
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
		}
	}

	public DhGexReplyPacket2(byte[] server_key) : base(SshPacketType.SSH_MSG_KEX_DH_GEX_REPLY)
	{
		_server_key = server_key;
	}

	public byte[] Payload { get { return _server_key; } }

}
