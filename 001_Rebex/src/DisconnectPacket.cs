/*
 * Represents an SSH disconnect message with a reason code, a description and a language tag. It is
 * parsed leniently from a reader or built from a DisconnectReason with an empty tag.
 */
using System;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;

internal class DisconnectPacket : SshPacket
{
	private int _reason_code;
	private string _description;
	private string _lang_tag;

	protected override void WritePayload(BigEndianWriter writer)
	{
		writer.WriteInt32(_reason_code);
		writer.WriteString(_description);
		writer.WriteString(_lang_tag);
	}

	public DisconnectPacket(BigEndianWriter reader) : base(SshPacketType.SSH_MSG_DISCONNECT)
	{
		try
		{
			_reason_code = reader.ReadInt32();
			// Only a PacketFormatException in the description or tag falls back to the defaults.
			// If the description was read but the tag fails, the description is still replaced by
			// "Disconnecting". A failure reading the reason code, or any other exception, becomes
			// a protocol-error SshException.
			try
			{
				_description = reader.ReadString();
				_lang_tag = reader.ReadString();
			}
			catch (PacketFormatException)
			{
				// the fields may be missing; resort to defaults
				_description = "Disconnecting";
				_lang_tag = "";
			}
		}
		catch (Exception ex)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
		}
	}

	public DisconnectPacket(DisconnectReason reason, string description) : base(SshPacketType.SSH_MSG_DISCONNECT)
	{
		_reason_code = (int)reason;
		_description = description;
		_lang_tag = "";
	}

	public int ReasonCode { get { return _reason_code; } }
	public string Description { get { return _description; } }
	/// <summary>
	/// A failed send is never reported, unlike the base default.
	/// </summary>
	public override bool ReportsSendFailure { get { return false; } }
}
