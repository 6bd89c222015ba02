using System.Text;

/// <summary>
/// SSH_MSG_CHANNEL_WINDOW_ADJUST message.
/// </summary>
internal class ChannelWindowAdjustMessage : BinaryWriterBase
{
	uint recipientChannel;
	/// <summary>
	/// The count the recipient may additionally send; it is stored as given, with no range check.
	/// </summary>
	uint bytesToAdd;

	/// <summary>
	/// Gets the recipient channel.
	/// </summary>
	public uint RecipientChannel { get { return recipientChannel; } }

	/// <summary>
	/// Gets the number of bytes to add to the window.
	/// </summary>
	public uint BytesToAdd { get { return bytesToAdd; } }

	/// <summary>
	/// Writes this message.
	/// </summary>
	public override void WritePayload(EncodingMemoryStream sb)
	{
		// Fields follow the message type byte in this order: channel, then byte count.
		PutByte(sb, 93);
		PutUInt32(sb, recipientChannel);
		PutUInt32(sb, bytesToAdd);
	}

	/// <summary>
	/// Create new instance of this class.
	/// </summary>
	public ChannelWindowAdjustMessage(uint recipientChannel, uint bytesToAdd)
	{
		this.recipientChannel = recipientChannel;
		this.bytesToAdd = bytesToAdd;
	}

	/// <summary>
	/// Create new instance of this class.
	/// </summary>
	public ChannelWindowAdjustMessage(byte[] data, int position, int count, Encoding encoding)
	{
		DataReader bp = new DataReader(data, position, count, encoding);

		byte messageType = bp.ReadByte();
		// The first byte must be the window-adjust type, otherwise the packet is rejected.
		if (messageType != 93) throw new Rebex.Net.SshException(SshErrors.ProtocolError, StringFormatter.Format("Unexpected packet {0}.", new object[] { messageType }));

		recipientChannel = bp.ReadUInt32();
		bytesToAdd = bp.ReadUInt32();
	}
}
