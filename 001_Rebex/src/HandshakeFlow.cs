/*
 * Parses handshake messages out of received records, carrying any unparsed bytes from one record
 * to the next. The reader delegate passes the previous parse state to GetHandshakeMessages, which
 * prepends leftover bytes to the record's remaining bytes and parses messages in a loop. The final
 * parse state is returned as the next state, and the record is marked as fragmented when bytes
 * remain. If no whole message could be parsed, a placeholder message with a computed length is
 * emitted instead.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Implements reading of handshake messages from received records.
/// </summary>
internal static class HandshakeFlow
{
	/// <summary>
	/// Returns the action that reads handshake messages from a received record.
	/// </summary>
	/// <param name="deserializer">TLS version dependent deserializer used to get handshake messages from the received binary data.</param>
	/// <param name="log">The log provider.</param>
	/// <returns>
	/// Returns the action that reads handshake messages from a received record.
	/// </returns>
	public static Func<DeserializeRecordResult, ParseResult<HandshakeMessage>, CallOptions, OutputMessage<ParseResult<HandshakeMessage>, AsyncResult<HandshakeMessage>>> CreateHandshakeReader(IMessageDeserializer deserializer, ILogSink log)
	{
		if (deserializer == null)
		{
			throw new ArgumentNullException("deserializer");
		}
		if (log == null)
		{
			throw new ArgumentNullException("log");
		}
		// The unprocessedData argument is the state returned by the previous call, and
		// GetHandshakeMessages accepts null for it.
		return delegate(DeserializeRecordResult record, ParseResult<HandshakeMessage> unprocessedData, CallOptions rq)
		{
			HandshakeStep step = GetHandshakeMessages(deserializer, unprocessedData, record, rq, log);
			ParseResult<HandshakeMessage> messagesData = step.NextState;
			if (!messagesData.RawBytes.IsEmpty)
			{
				record.MarkKnownFragmentedHandshake();
			}
			return OutputBuilder.CreateMany(messagesData, step.Messages);
		};
	}

	/// <summary>
	/// Returns true if the record is an unprotected handshake record.
	/// </summary>
	public static bool HasHandshakeRecord(AsyncResult<DeserializeRecordResult> records, CallOptions rq)
	{
		// Errors return true so that they are passed on rather than filtered out.
		return records.Match((ErrorFactory error) => true, (DeserializeRecordResult record) => record.RecordType == ProtectionKind.Plaintext && record.ContentType == ContentType.Handshake);
	}

	private static HandshakeStep GetHandshakeMessages(IMessageDeserializer deserializer, ParseResult<HandshakeMessage> messagesData, DeserializeRecordResult record, CallOptions rq, ILogSink log)
	{
		List<AsyncResult<HandshakeMessage>> list = new List<AsyncResult<HandshakeMessage>>();
		Segment<byte> buffer = GetAvailableDataBuffer(record, messagesData);
		bool done = false;
		do
		{
			// A header kept from earlier bytes means only the body is still missing, so that
			// header is used; otherwise a new header is parsed from the buffer.
			messagesData = ((messagesData != null) ? messagesData.Header.Match((HandshakeHeader messageData) => deserializer.Deserialize(buffer, messageData), () => deserializer.Parse(buffer)) : deserializer.Parse(buffer));
			bool handled = messagesData.Message.Match(delegate(HandshakeMessage hsm)
			{
				LogMessage(log, hsm);
				list.Add(hsm);
				// The loop stops after a message that carries a negotiated version, and any bytes
				// after it stay in the returned state.
				done = hsm.GetNegotiatedVersion().HasValue;
				// The header is cleared so that the next pass parses a new header from the
				// remaining bytes.
				messagesData = new ParseResult<HandshakeMessage>(Optional<HandshakeHeader>.None, messagesData.RawBytes);
				return true;
			}, () => false);
			buffer = messagesData.RawBytes;
			// Parsing stopped without a whole message, so messagesData keeps the partial header
			// and bytes for the next record.
			if (!handled)
			{
				break;
			}
			if (buffer.IsEmpty)
			{
				break;
			}
		}
		while (!done);
		int num;
		if (list.Count == 0)
		{
			// With a header of length 100 and 30 bytes held, this gives 75; with no header it
			// gives 9.
			num = ComputeActualSerializedMessageLength(messagesData);
			list.Add(new EmptyPseudoMessage(num));
		}
		else
		{
			// Each message after the first adds one reference, so three messages add two.
			num = list.Count - 1;
			rq.Request.AddRefs(num);
		}
		return new HandshakeStep(list, messagesData);
	}

	private static void LogMessage(ILogSink log, HandshakeMessage handshakeMessage)
	{
		if (LogHelper.IsEnabled(log, Rebex.LogLevel.Debug))
		{
			LogHelper.Write(log, Rebex.LogLevel.Debug, "TLS", "HandshakeMessage:{0} was received.", handshakeMessage.GetMessageName());
		}
		LogHelper.Write(log, Rebex.LogLevel.Verbose, "TLS", "Received {0}.", handshakeMessage);
	}

	private static int ComputeActualSerializedMessageLength(ParseResult<HandshakeMessage> messageData)
	{
		int baseOffset = messageData.RawBytes.Count;
		return messageData.Header.Match((HandshakeHeader messagePart) => (int)messagePart.Length - baseOffset, () => 4) + 5;
	}

	private static Segment<byte> GetAvailableDataBuffer(DeserializeRecordResult rec, ParseResult<HandshakeMessage> messagesData)
	{
		if (messagesData != null && !messagesData.RawBytes.IsEmpty)
		{
			// Leftover bytes go first so that a message split across records is read in order.
			return SegmentExtensions.Concat(messagesData.RawBytes, rec.Remaining);
		}
		return rec.Remaining;
	}

	private struct HandshakeStep
	{
		public HandshakeStep(IEnumerable<AsyncResult<HandshakeMessage>> messages, ParseResult<HandshakeMessage> nextState)
			: this()
		{
			Messages = messages;
			NextState = nextState;
		}

		public IEnumerable<AsyncResult<HandshakeMessage>> Messages { get; private set; }

		public ParseResult<HandshakeMessage> NextState { get; private set; }
	}
}
