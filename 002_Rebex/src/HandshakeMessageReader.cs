/*
 * Turns parsed handshake records into handshake messages. CreateReader returns a step that joins
 * bytes left over from earlier records with the new record body and deserializes as many messages
 * as those bytes hold. It passes the leftover bytes and any partial header on as the reader state
 * for the next record. FilterHandshakes lets only alerts and parsed handshake-content records
 * through. When no whole message is found, a single EmptyPseudoMessage sized by GetMessageLength
 * stands in for the batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Rebex;

[SuppressMessage("ReSharper", "ArrangeRedundantParentheses")]
internal static class HandshakeMessageReader
{
    public static Func<RecordParseResult, ExtensionSet<HandshakeMessage2>, IFlowContext, OutputBatch<ExtensionSet<HandshakeMessage2>, TlsResult<HandshakeMessage2>>> CreateReader(
        IMessageCatalog deserializer, ILogWriter2 log)
    {
        if (deserializer == null)
            throw new ArgumentNullException(nameof(deserializer));
        if (log == null)
            throw new ArgumentNullException(nameof(log));

        return (record, reader, context) =>
        {
            var deserializedMessages = Deserialize(deserializer, reader, record, context, log);

            var newReader = deserializedMessages.Reader;
            // Leftover bytes mean a message continues into the next record, so the record is
            // marked as a fragmented handshake.
            if (!newReader.RawData.IsEmpty)
                record.MarkKnownFragmentedHandshake();

            return OutputFactory.CreateOutputs(newReader, deserializedMessages.Messages);
        };
    }

    public static bool FilterHandshakes(TlsResult<RecordParseResult> result, IFlowContext context)
    {
        return result.Match(
            alert => true,
            record => record.Type == HandshakeStep.Parsed && record.ContentType == RecordType2.Handshake);
    }

    private static MessageReadResult Deserialize(
        IMessageCatalog deserializer, ExtensionSet<HandshakeMessage2> reader, RecordParseResult record, IFlowContext context, ILogWriter2 log)
    {
        var messages = new List<TlsResult<HandshakeMessage2>>();
        var bufferValue = GetBufferValue(record, reader);
        var isLastMessage = false;

        do
        {
            // A header kept from an earlier pass is reused so that its body can be completed. With
            // no header, or on the first record when reader is null, parsing starts afresh.
            reader = reader != null
                ? reader.Extensions.Match(
                    header => deserializer.DeserializeWithHeader(bufferValue, header),
                    () => deserializer.LoadMessages(bufferValue))
                : deserializer.LoadMessages(bufferValue);

            var hasMessage = reader.TypedExtensions.Match(
                message =>
                {
                    LogDeserializedMessage(log, message);
                    messages.Add(message);
                    // A message that reports supported versions ends the batch even if bytes
                    // remain. Those bytes stay in the reader for the next call.
                    isLastMessage = message.GetSupportedVersions().HasValue;
                    // The header is cleared once its message is consumed, so the next pass reads a
                    // fresh header from the remaining bytes.
                    reader = new ExtensionSet<HandshakeMessage2>(Optional<MessageHeader>.None, reader.RawData);
                    return true;
                },
                () => false);

            bufferValue = reader.RawData;

            if (!hasMessage)
                break;
            if (bufferValue.IsEmpty)
                break;
        } while (!isLastMessage);

        if (messages.Count == 0)
        {
            messages.Add(new EmptyPseudoMessage(GetMessageLength(reader)));
            return new MessageReadResult(messages, reader);
        }

        // Records which message is last in this batch, for example index 2 for three messages.
        context.Request.SetLastMessageIndex(messages.Count - 1);
        return new MessageReadResult(messages, reader);
    }

    private static void LogDeserializedMessage(ILogWriter2 log, HandshakeMessage2 message)
    {
        if (LogWriter.IsEnabled(log, LogLevel.Debug))
            LogWriter.Write(log, LogLevel.Debug, "TLS", "HandshakeMessage:{0} was received.", message.GetName());

        LogWriter.Write(log, LogLevel.Verbose, "TLS", "Received {0}.", message);
    }

    private static int GetMessageLength(ExtensionSet<HandshakeMessage2> reader)
    {
        var offset = reader.RawData.Count;
        // With a known header, the remaining length is its length minus the bytes already held.
        // For example, 100 - 30 = 70, giving 75. Without a header the result is 4 + 5 = 9.
        var messageLength = reader.Extensions.Match(header => (int)header.Length - offset, () => 4);

        return messageLength + 5;
    }

    private static DataBuffer<byte> GetBufferValue(RecordParseResult record, ExtensionSet<HandshakeMessage2> reader)
    {
        if (reader != null && !reader.RawData.IsEmpty)
            return BufferUtil2.Concat(reader.RawData, record.Body);

        return record.Body;
    }

    private struct MessageReadResult
    {
        public MessageReadResult(IEnumerable<TlsResult<HandshakeMessage2>> messages, ExtensionSet<HandshakeMessage2> reader)
            : this()
        {
            Messages = messages;
            Reader = reader;
        }

        public IEnumerable<TlsResult<HandshakeMessage2>> Messages { get; private set; }

        public ExtensionSet<HandshakeMessage2> Reader { get; private set; }
    }
}
