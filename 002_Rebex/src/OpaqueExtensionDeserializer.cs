/// <summary>
/// Deserializes handshake message <see cref="FinishedMessage"/>.
/// </summary>
internal class OpaqueExtensionDeserializer : MessageDeserializerBase<FinishedMessage>
{
	#region constructor

	public OpaqueExtensionDeserializer(ExtensionRules extensionMessagesRules, IPacketCodec bigEndianReaderPool) : base(extensionMessagesRules, bigEndianReaderPool)
	{
	}

	#endregion

	#region methods

	#region protected

	protected override FinishedMessage ParseMessage(IBufferedReader rawData, MessageHeader header)
	{
		// The whole body is the verify data: exactly header.Length bytes with no inner length
		// prefix, which relies on the base class having sliced the body to that length.
		byte[] verifyData = rawData.vut((int)header.Length);

		return new FinishedMessage(header, verifyData);
	}

	#endregion

	#endregion
}
