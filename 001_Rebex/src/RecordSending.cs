/*
 * Builds a serializer step that logs an outgoing record, checks the request against the channel
 * settings to get the protocol version, serializes it and returns the request with the serialized
 * payload as its buffer.
 */
using System;
using Rebex;

internal static class RecordSending
{
    public static Func<SendRequest, AsyncResult<SendRequest>> CreateSerializer(RecordSerializer recordSerializer, ChannelSettings channelSettings, ILogSink log)
    {
        if (recordSerializer == null)
            throw new ArgumentNullException(nameof(recordSerializer));
        if (channelSettings == null)
            throw new ArgumentNullException(nameof(channelSettings));
        if (log == null)
            throw new ArgumentNullException(nameof(log));

        return SerializeRecord;

        AsyncResult<SendRequest> SerializeRecord(SendRequest request)
        {
            try
            {
                LogSentRecord(log, request);
                ProtocolVersion version = TlsConvert.CheckSendDataRequest(request, channelSettings);
                return DeferredExtensions.Map<SerializedRecord, SendRequest>(
                    recordSerializer.Serialize(request.Data, request.Status, version, request.Chunks, request.Destination),
                    serialized => request.WithBuffer(serialized.Payload));
            }
            finally
            {
                // Drain runs whether serialization returned or threw, including when the version
                // check throws.
                request.Drain();
            }
        }
    }

    private static void LogSentRecord(ILogSink log, SendRequest request)
    {
        // Returning early avoids formatting the packet dump and message names when verbose logging
        // is off.
        if (!LogHelper.IsEnabled(log, LogLevel.Verbose))
            return;

        LogHelper.WriteBinary(
            log,
            LogLevel.Verbose,
            "TLS",
            StringFormatter.Format("Sending TLS packet ({0}):", new object[] { TlsHelpers.GetContentTypeName(request.Status) }),
            request.Data);

        ContentType contentType = request.Status;
        if (contentType == ContentType.Alert)
        {
            // For alerts and handshakes the payload is read with Accept(null) and, if it has the
            // expected type, its text is logged after the binary dump.
            var alert = request.Payload.Accept(null) as Alert;
            if (alert != null)
                LogHelper.WriteFormat(log, LogLevel.Verbose, "TLS", "Sending {0}.", new object[] { alert });
        }
        else if (contentType == ContentType.Handshake)
        {
            var handshake = request.Payload.Accept(null) as HandshakeContext;
            if (handshake != null)
                LogHelper.WriteFormat(log, LogLevel.Verbose, "TLS", "Sending {0}.", new object[] { handshake.HandshakeMessage.ToString() });
        }
    }
}
