/*
 * Holds the opaque data string of an SSH ignore message. The data is given as bytes, given as text
 * encoded to UTF-8, or parsed from a reader.
 */
using System;
using Rebex;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

internal class IgnorePacket : SshPacket
{
	private byte[] _data;

	protected override void WritePayload(BigEndianWriter writer)
	{
		// A null buffer is written as a single zero Int32 in place of the string.
		if (_data != null)
			writer.WriteSshString(_data);
		else
			writer.WriteInt32(0);
	}

	public IgnorePacket(BigEndianWriter reader) : base(SshPacketType.SSH_MSG_IGNORE)
	{
		try
		{
			_data = reader.ReadSshString();
		}
		catch (Exception ex)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
		}
	}

	public IgnorePacket(byte[] data) : base(SshPacketType.SSH_MSG_IGNORE)
	{
		_data = data;
	}

	public IgnorePacket(string data) : base(SshPacketType.SSH_MSG_IGNORE)
	{
		_data = System.Text.Encoding.UTF8.GetBytes(data);
	}
}
