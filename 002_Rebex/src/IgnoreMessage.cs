/*
 * Writes and parses ignore packets, which carry message ID 2 followed by a binary data field.
 */
using System.Text;
using Rebex.Net;

internal class IgnoreMessage : BinaryWriterBase
{
	byte[] data;

	public IgnoreMessage(byte[] data)
	{
		this.data = data;
	}

	public override void WritePayload(EncodingMemoryStream stream)
	{
		PutByte(stream, 2);
		// Null data is written as only a zero 32-bit length.
		if (data != null)
			PutBinary(stream, data, false);
		else
			PutUInt32(stream, 0);
	}

	public IgnoreMessage(byte[] buffer, int start, int length, Encoding encoding)
	{
		DataReader message = new DataReader(buffer, start, length, encoding);
		byte messageID = message.ReadByte();
		if (messageID != 2)
		{
			throw new Rebex.Net.SshException(SshErrors.ProtocolError, "Unexpected packet " + messageID + ".");
		}
		data = message.ReadBinary();
	}

	/// <summary>
	/// Shared instance that carries zero-length data.
	/// </summary>
	public static readonly IgnoreMessage Empty = new IgnoreMessage(new byte[0]);

}
