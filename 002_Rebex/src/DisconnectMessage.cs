/*
 * Builds outgoing disconnect packets and parses incoming ones, both laid out as message ID 1, a
 * 32-bit reason code, a description string and a language string.
 */
using System;
using System.Text;
using Rebex.Net;

internal class DisconnectMessage : BinaryWriterBase
{
	private uint reasonCode;
	private string description;
	private string language;

	public SshErrorCode Reason
	{
		get
		{
			// Codes outside 1 to 15, such as 0 or 16, map to Unknown; codes 1 through 15 are cast
			// to the enum directly.
			if (reasonCode < 1 || reasonCode > 15)
				return SshErrorCode.Unknown;
			return (SshErrorCode)reasonCode;
		}
	}

	public string Description => description;

	public DisconnectMessage(uint reasonCode, string description)
	{
		this.reasonCode = reasonCode;
		// Trailing periods are trimmed, so "Closed.." is sent as "Closed"; a null description
		// throws here.
		this.description = description.TrimEnd('.');
		this.language = "";
	}

	public override void WritePayload(EncodingMemoryStream stream)
	{
		PutByte(stream, 1);
		PutUInt32(stream, reasonCode);
		PutString(stream, description);
		PutString(stream, language);
	}

	public DisconnectMessage(byte[] buffer, int start, int length, System.Text.Encoding encoding)
	{
		DataReader message = new DataReader(buffer, start, length, encoding);
		byte messageID = message.ReadByte();
		if (messageID != 1)
			throw new SshException(SshErrorCode.Protocol, "Unexpected packet " + messageID + ".");

		reasonCode = message.ReadUInt32();
		description = message.ReadString();
		language = message.ReadString();
	}
}
