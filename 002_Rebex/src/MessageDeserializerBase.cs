using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Generic message deserializer.
/// </summary>
/// <typeparam name="T">Type of the message implementing <see cref="HandshakeMessage2"/>.</typeparam>
internal abstract class MessageDeserializerBase<T> : IMessageCatalog where T : HandshakeMessage2
{
	/// <summary>
	/// Message describing an extension which is not allowed in the deserialized message.
	/// </summary>
	protected const string UnexpectedExtensionMessage = "Deserializer - unexpected extension in message. {0}";

	/// <summary>
	/// Raised whenever a declared extension block or a single extension overruns the bytes that are
	/// actually available.
	/// </summary>
	private const string InvalidExtensionsLengthMessage = "Deserializer - invalid length of the extensions.";

	#region fields

	private readonly ExtensionRules extensionRules;
	private readonly IPacketCodec readerPool;

	#endregion


	#region constructor

	/// <summary>
	/// <see cref="MessageDeserializerBase{T}"/> constructor.
	/// </summary>
	/// <param name="extensionMessagesRules">Extension messages rules.</param>
	/// <param name="bigEndianReaderPool">BigEndian reader pool.</param>
	/// <exception cref="ArgumentNullException"><paramref name="extensionMessagesRules"/>or <paramref name="bigEndianReaderPool"/> is null.</exception>
	protected MessageDeserializerBase(ExtensionRules extensionMessagesRules, IPacketCodec bigEndianReaderPool)
	{
		if (extensionMessagesRules == null)
			throw new ArgumentNullException(nameof(extensionMessagesRules));

		if (bigEndianReaderPool == null)
			throw new ArgumentNullException(nameof(bigEndianReaderPool));

		extensionRules = extensionMessagesRules;
		readerPool = bigEndianReaderPool;
	}

	#endregion


	#region properties

	/// <summary>
	/// Message rules validator. Which extension can be included in the current message.
	/// </summary>
	public ExtensionRules ExtensionRules
	{
		get => extensionRules;
	}

	#endregion

	#region methods

	#region public

	/// <summary>
	/// Deserializes message represented by <paramref name="data"/> according to the header present at the beginning of the <paramref name="data"/>.
	/// </summary>
	/// <typeparam name="TMessage">Type of the handshake message.</typeparam>
	/// <param name="data">Serialized message.</param>
	/// <returns>
	/// [0] - result of the deserializing.
	/// [1] - rest of the input byte array.
	/// </returns>
	public ExtensionSet<TMessage> LoadMessages<TMessage>(DataBuffer<byte> data) where TMessage : HandshakeMessage2
	{
		ExtensionSet<HandshakeMessage2> result = LoadMessages(data);
		return new ExtensionSet<TMessage>(OptionalExtensions.awo<HandshakeMessage2, TMessage>(result.TypedExtensions, x => (TMessage)x), result.RawData);
	}

	/// <summary>
	/// Deserializes message represented by <paramref name="data"/> according to the header present at the beginning of the <paramref name="data"/>.
	/// </summary>
	/// <param name="data">Serialized message.</param>
	/// <returns>
	/// [0] - result of the deserializing.
	/// [1] - rest of the input byte array.
	/// </returns>
	public virtual ExtensionSet<HandshakeMessage2> LoadMessages(DataBuffer<byte> data)
	{
		// The reader is disposed when the method returns, so nothing built from it may keep
		// reading afterwards.
		using (var reader = readerPool.Encode(data))
		{
			var headerResult = ReadHeader(reader);
			// With no header (fewer than four bytes) the result has no message and the raw bytes
			// are handed back untouched for a later call.
			return headerResult.Extensions
				.ibq(
					x => DeserializeRaw(reader, x),
					() => WithoutMessage(headerResult));
		}
	}

	/// <summary>
	/// Deserializes message represented by <paramref name="data" />. <paramref name="data"/> must be body of the message.
	/// </summary>
	/// <param name="data">Serialized message body.</param>
	/// <param name="header">Header of the serialized message.</param>
	/// <returns>
	/// [0] - result of the deserializing.
	/// [1] - rest of the input byte array.
	/// </returns>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="header" /> is null.
	/// </exception>
	public virtual ExtensionSet<HandshakeMessage2> DeserializeWithHeader(DataBuffer<byte> data, MessageHeader header)
	{
		if (header == null)
			throw new ArgumentNullException(nameof(header));

		using (var reader = readerPool.Encode(data))
		{
			return DeserializeRaw(reader, header);
		}
	}

	/// <summary>
	/// Deserializes message represented by <paramref name="rawData" />.
	/// Data not belonging to the serialized message are unprocessed.
	/// </summary>
	/// <param name="rawData">Serialized message.</param>
	/// <param name="header">Header of the serialized message.</param>
	/// <returns>
	/// [0] - result of the deserializing.
	/// [1] - data not belonging to the serialized message are unprocessed.
	/// </returns>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="rawData" /> is null.
	/// </exception>
	public virtual ExtensionSet<HandshakeMessage2> DeserializeRaw(IBufferedReader rawData, MessageHeader header)
	{
		if (rawData == null)
			throw new ArgumentNullException(nameof(rawData));

		return Deserialize(rawData, header);
	}

	/// <summary>
	/// Deserializes message represented by <paramref name="rawData" />.
	/// </summary>
	/// <typeparam name="TMessage">Type of the handshake message.</typeparam>
	/// <param name="rawData">Serialized message.</param>
	/// <param name="header">Header of the serialized message.</param>
	/// <returns>
	/// [0] - result of the deserializing.
	/// [1] - rest of the input data.
	/// </returns>
	public ExtensionSet<TMessage> DeserializeRaw<TMessage>(IBufferedReader rawData, MessageHeader header) where TMessage : HandshakeMessage2
	{
		ExtensionSet<HandshakeMessage2> result = DeserializeRaw(rawData, header);
		return new ExtensionSet<TMessage>(OptionalExtensions.awo<HandshakeMessage2, TMessage>(result.TypedExtensions, x => (TMessage)x), result.RawData);
	}

	/// <summary>
	/// Deserializes the header present at the beginning of the <paramref name="data" />.
	/// </summary>
	/// <param name="data">Serialized message.</param>
	/// <returns>
	/// [0] - result of the deserializing.
	/// [1] - rest of the input data.
	/// </returns>
	public virtual ExtensionSet<HandshakeMessage2> DeserializeBuffer(DataBuffer<byte> data)
	{
		using (var reader = readerPool.Encode(data))
		{
			return ReadHeader(reader);
		}
	}

	/// <summary>
	/// Deserializes the header present at the beginning of the <paramref name="rawData" />.
	/// </summary>
	/// <param name="rawData">Serialized message.</param>
	/// <returns>
	/// [0] - result of the deserializing.
	/// [1] - rest of the input data.
	/// </returns>
	public virtual ExtensionSet<HandshakeMessage2> DeserializeReader(IBufferedReader rawData)
	{
		return ReadHeader(rawData);
	}

	/// <summary>
	/// Deserializes single message body. Header is not present at the beginning of the <paramref name="rawData" />.
	/// </summary>
	/// <param name="rawData">Serialized message body.</param>
	/// <param name="header">Header of the message.</param>
	/// <returns>Deserialized message.</returns>
	public virtual HandshakeMessage2 Resolve(IBufferedReader rawData, MessageHeader header)
	{
		if (rawData == null)
			throw new ArgumentNullException(nameof(rawData));

		if (header == null)
			throw new ArgumentNullException(nameof(header));

		return this.ParseMessage(rawData, header);
	}

	#endregion

	#region protected

	/// <summary>
	/// De-serializes handshake header present at the beginning of the <paramref name="rawData" />.
	/// </summary>
	/// <param name="rawData">Serialized message.</param>
	/// <returns>
	/// [0] - deserialized header.
	/// [1] - rest of the input data.
	/// </returns>
	protected virtual ExtensionSet<HandshakeMessage2> ReadHeader(IBufferedReader rawData)
	{
		// A header needs four bytes, one for the type and three for the length; with fewer, no
		// header is produced and all bytes are returned as remaining.
		if (rawData.ppq < 4)
			return new ExtensionSet<HandshakeMessage2>(Optional<MessageHeader>.nen, ReaderExtensions.ReadRemaining(rawData));

		var header = new MessageHeader((AlertDescription2)rawData.vus(), ReaderExtensions.ReadVersion(rawData));

		// The position is rewound by the four header bytes, so the remaining data still starts at
		// the header, as Deserialize expects.
		rawData.ppr = rawData.ppr - 4;

		return new ExtensionSet<HandshakeMessage2>(header, ReaderExtensions.ReadRemaining(rawData));
	}

	/// <summary>
	/// De-serializes all extensions from the stream and checks its validity via <see cref="ExtensionRules" />.
	/// If the <paramref name="rawData" /> contains some extensions that aren't allowed for the <paramref name="header" /> it fails.
	/// </summary>
	/// <param name="rawData">Serialized extensions.</param>
	/// <param name="header">Header of the message.</param>
	/// <returns>Extensions of the message.</returns>
	protected virtual DataBuffer<Extension> ReadExtensions(IBufferedReader rawData, MessageHeader header)
	{
		// An empty buffer is returned when no bytes remain, so a body that ends before the
		// extension block is allowed.
		if (ReaderExtensions.IsAtEnd(rawData))
			return DataBuffer<Extension>.dkp;

		int v = 0;
		var extensions = new List<Extension>();

		var extensionLength = rawData.vvc();

		// The declared block length is checked against the unread bytes before looping, so a
		// too-large length fails early.
		if (extensionLength > rawData.ppq)
			throw new TlsDecodeErrorException(InvalidExtensionsLengthMessage);

		while (v < extensionLength)
		{
			// Each entry costs four bytes of type and length before its data; with 3 bytes
			// declared and one entry, v reaches 4 and decoding fails.
			v += 4;
			if (v > extensionLength)
				throw new TlsDecodeErrorException(InvalidExtensionsLengthMessage);

			var extType = (ExtensionType)rawData.vvc();

			// Messages of type BadRecordMac skip the per-message check here.
			if (header.MessageType != AlertDescription2.BadRecordMac)
				if (ExtensionRules.IsExtensionAllowedFor(header, extType) == false)
					throw new TlsIllegalParameterException(StringFormatter.Format(UnexpectedExtensionMessage, extType));

			var dataLength = rawData.vvc();

			v += dataLength;

			if (v > extensionLength)
				throw new TlsDecodeErrorException(InvalidExtensionsLengthMessage);

			// The reader steps back over the two length bytes so the extension data passed on
			// begins with its own length field.
			rawData.ppr -= 2;

			// An entry with 5 bytes of data takes 2 + 5 = 7 bytes here, length prefix included.
			var data = rawData.vuu(2 + dataLength);

			var e = Extension.Create(extType, data, header.MessageType);

			extensions.Add(e);
		}

		return extensions.ToArray();
	}

	private static ExtensionSet<HandshakeMessage2> WithoutMessage(ExtensionSet<HandshakeMessage2> result)
	{
		return new ExtensionSet<HandshakeMessage2>(Optional<HandshakeMessage2>.nen, result.RawData);
	}

	private ExtensionSet<HandshakeMessage2> Deserialize(IBufferedReader rawData, MessageHeader header)
	{
		int start = rawData.ppr;
		// The body starts four bytes after the header start, because the reader is still placed at
		// the header.
		int bodyStart = rawData.ppr + 4;

		// When the body is not fully available, the header comes back with the remaining bytes so
		// the caller can wait for more data.
		if (rawData.ppq - bodyStart < (int)header.Length)
		{
			// A protected message has to arrive complete; a partial one is a fatal
			// unexpected-message alert.
			if (header.IsProtectedMessage)
				throw new TlsErrorException("Handshake messages MUST NOT span key changes.", new TlsAlert2(AlertLevel.Fatal, AlertDescription3.UnexpectedMessage));

			return new ExtensionSet<HandshakeMessage2>(header, ReaderExtensions.ReadRemaining(rawData));
		}

		var data = ReaderExtensions.ReadRemaining(rawData);
		var body = data.myd(4, (int)header.Length);

		T message;

		using (var bodyReader = readerPool.Encode(body))
		{
			message = this.ParseMessage(bodyReader, header);
		}

		int messageLength = (int)header.Length + 4;

		// The payload keeps the header and body bytes as received, four header bytes plus the body
		// length.
		message.Payload = rawData.vvj().myd(start, messageLength);

		// Only what follows this message is returned as leftover, so back-to-back messages in one
		// buffer can be read one at a time.
		return new ExtensionSet<HandshakeMessage2>((HandshakeMessage2)message, ReaderExtensions.ReadRemaining(rawData).myc(messageLength));
	}

	#endregion

	#region abstracts

	protected abstract T ParseMessage(IBufferedReader rawData, MessageHeader header);

	#endregion

	#endregion
}
