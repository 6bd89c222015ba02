/*
 * Parses an incoming debug packet: it checks that the leading message ID is 4, then reads the
 * always-display flag, the message text and the language tag in that order; only the text is
 * exposed.
 */
using System;
using System.Text;
using Rebex.Net;

internal class DebugMessage : BinaryWriterBase
{
	private bool alwaysDisplay;
	private string message;
	private string language;

	public string Message => message;

	public DebugMessage(byte[] buffer, int start, int length, Encoding encoding)
	{
		Byte messageID;
		DataReader reader = new DataReader(buffer, start, length, encoding);
		messageID = reader.ReadByte();
		if (messageID != 4)
		{
			throw new Rebex.Net.SshException(SshErrors.ProtocolError, "Unexpected packet " + messageID + ".");
		}
		alwaysDisplay = reader.ReadBool();
		message = reader.ReadString();
		language = reader.ReadString();
	}
}
