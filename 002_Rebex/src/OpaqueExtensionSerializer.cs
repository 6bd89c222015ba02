/// <summary>
/// Serializes handshake message <see cref="FinishedMessage"/>.
/// </summary>
internal class OpaqueExtensionSerializer : MessageSerializerBase<FinishedMessage>
{
	#region methods

	#region protected

	protected override void WriteBody(PacketWriter writer, FinishedMessage message)
	{
		// VerifyData goes out raw with no length prefix; the header Length written first by the
		// base class tells the reader its size.
		PacketWriterExtensions.WriteBuffer(writer, message.VerifyData);
	}

	#endregion

	#endregion
}
