/// <summary>
/// Serializes handshake message <see cref="KeyUpdateMessage"/>.
/// </summary>
internal class SingleByteSerializer : MessageSerializerBase<KeyUpdateMessage>
{
	#region methods

	#region protected

	protected override void WriteBody(PacketWriter writer, KeyUpdateMessage message)
	{
		// The body is this single request byte, so the header length is expected to be 1.
		writer.mto((byte)message.Request);
	}

	#endregion

	#endregion
}
