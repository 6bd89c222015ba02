/// <summary>
/// Deserializes handshake message <see cref="KeyUpdateMessage"/>.
/// </summary>
internal class SingleByteDeserializer : MessageDeserializerBase<KeyUpdateMessage>
{
	#region constructor

	public SingleByteDeserializer(ExtensionRules extensionMessagesRules, IPacketCodec bigEndianReaderPool) : base(extensionMessagesRules, bigEndianReaderPool)
	{
	}

	#endregion

	#region methods

	#region protected

	protected override KeyUpdateMessage ParseMessage(IBufferedReader rawData, MessageHeader header)
	{
		// The body is read with vus and cast to ChangeCipherKind; C# enum casts do no range check,
		// so an undefined value still yields a KeyUpdateMessage.
		var request = (ChangeCipherKind)rawData.vus();

		var message = new KeyUpdateMessage(header, request);

		return message;
	}

	#endregion

	#endregion
}
