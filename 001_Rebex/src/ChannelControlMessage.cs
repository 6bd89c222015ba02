/// <summary>
/// Channel control message carrying only the recipient channel.
/// </summary>
internal class ChannelControlMessage : SshMessage
{
	ChannelControlType type;
	uint recipientChannel;

	/// <summary>
	/// Writes this message.
	/// </summary>
	public override void WriteTo(EncodingMemoryStream sb)
	{
		// The enum value itself is written as the message type byte, so its values must match the
		// wire codes.
		SshMessage.nnh(sb, (byte)type);
		SshMessage.nnj(sb, recipientChannel);
	}

	/// <summary>
	/// Create new instance of this class.
	/// </summary>
	public ChannelControlMessage(ChannelControlType type, uint recipientChannel)
	{
		// Only these five types are accepted; any other fails here rather than producing an
		// unknown message.
		switch (type)
		{
			case ChannelControlType.fsj:
			case ChannelControlType.fsl:
			case ChannelControlType.fsm:
			case ChannelControlType.fso:
			case ChannelControlType.fsp:
				break;
			default:
				throw new System.NotSupportedException();
		}

		this.type = type;
		this.recipientChannel = recipientChannel;
	}
}
