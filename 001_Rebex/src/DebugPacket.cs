/*
 * Carries an SSH debug message, made of a display flag, a text and a language tag. It is either
 * parsed from a reader or built locally, and the three fields are written back in the same order
 * they are read.
 */
using System;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

internal class DebugPacket : SshPacket
{
	private bool _alwaysDisplay;
	private string _message;
	private string _lang_tag;

	protected override void WritePayload(BigEndianWriter writer)
	{
		writer.WriteBool(_alwaysDisplay);
		writer.WriteString(_message);
		writer.WriteString(_lang_tag);
	}

	public DebugPacket(BigEndianWriter reader) : base(SshPacketType.SSH_MSG_DEBUG)
	{
		try
		{
			_alwaysDisplay = reader.ReadBool();
			_message = reader.ReadString();
			_lang_tag = reader.ReadString();
		} 
		catch (Exception ex)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
		}
	}

	public DebugPacket(bool alwaysDisplay, string message) : base(SshPacketType.SSH_MSG_DEBUG)
	{
		_alwaysDisplay = alwaysDisplay;
		_message = message;
		// Locally built messages carry an empty language tag.
		_lang_tag = "";
	}

}
