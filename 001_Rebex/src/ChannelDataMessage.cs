/// <summary>
/// SSH_MSG_CHANNEL_DATA message.
/// </summary>
internal class ChannelDataMessage : BinaryWriterBase
{
	uint recipientChannel;

	byte[] data;

	int index;

	int count;

	/// <summary>
	/// Writes this message.
	/// </summary>
	public override void WritePayload(EncodingMemoryStream sb)
	{
		PutByte(sb, 94);
		PutUInt32(sb, recipientChannel);
		// Only the slice from index for count bytes is written; the array is referenced, not
		// copied, so it must stay unchanged until written.
		PutByteRange(sb, data, index, count, false);
	}

	/// <summary>
	/// Create new instance of this class.
	/// </summary>
	public ChannelDataMessage(uint recipientChannel, byte[] data, int index, int count)
	{
		this.recipientChannel = recipientChannel;
		this.data = data;
		this.index = index;
		this.count = count;
	}
}
