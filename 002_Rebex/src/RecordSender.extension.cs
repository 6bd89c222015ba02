/*
 * Builds the delegate that turns a pending send operation into a serialized TLS record.
 * CreateRecordEncoder checks its three dependencies once, when the delegate is created. Each call
 * of the delegate then logs the outgoing packet, validates the request against the connection
 * options to get the protocol version, and asks the record serializer to write the record. On
 * success the serialized bytes replace the operation's buffer. LogSentPacket writes nothing unless
 * verbose logging is enabled.
 */
using System;
using Rebex;

internal static class RecordSender
{
	public static Func<SendOperation, TlsResult<SendOperation>> CreateRecordEncoder(RecordSerializer2 recordSerializer, ConnectionOptions channelSettings, ILogWriter2 log)
	{
		bool flag = recordSerializer == null;
		if (flag)
		{
			throw new ArgumentNullException("recordSerializer");
		}
		bool flag2 = channelSettings == null;
		if (flag2)
		{
			throw new ArgumentNullException("channelSettings");
		}
		bool flag3 = log == null;
		if (flag3)
		{
			throw new ArgumentNullException("log");
		}
		// The request is drained in the finally block, so Drain runs after the record is written
		// and also when validation or serialization throws.
		return delegate(SendOperation request)
		{
			TlsResult<SendOperation> result;
			try
			{
				RecordSender.LogSentPacket(log, request);
				ProtocolVersion version = SendRequestValidation.ValidateSendRequest(request, channelSettings);
				result = ResultMonadExtensions.Select<SerializedRecord, SendOperation>(recordSerializer.WriteRecord(request.Buffer, request.State2, version, request.Chunks, request.Trailer), (SerializedRecord serialized) => request.WithBuffer(serialized.Bytes));
			}
			finally
			{
				request.Drain();
			}
			return result;
		};
	}

	private static void LogSentPacket(ILogWriter2 log, SendOperation request)
	{
		bool flag = LogWriter.niw(log, LogLevel.Verbose);
		if (flag)
		{
			LogWriter.niz(log, LogLevel.Verbose, "TLS", StringFormatter.Format("Sending TLS packet ({0}):", new object[]
			{
				TlsValueHelpers.GetContentTypeName(request.State2)
			}), request.Buffer);
			RecordType2 contentType = request.State2;
			bool flag3 = contentType == RecordType2.Alert;
			if (flag3)
			{
				// For an alert record whose Response yields no TlsAlert2, the method returns after
				// the packet dump, so the alert line is not written.
				TlsAlert2 alert = request.Response.ibp(null) as TlsAlert2;
				bool flag5 = alert == null;
				if (flag5)
				{
					return;
				}
				LogWriter.nix(log, LogLevel.Verbose, "TLS", "Sending {0}.", new object[]
				{
					alert
				});
			}
			else
			{
				bool flag7 = contentType == RecordType2.Handshake;
				if (flag7)
				{
					HandshakeContext2 handshake = request.Response.ibp(null) as HandshakeContext2;
					bool flag9 = handshake != null;
					if (flag9)
					{
						LogWriter.nix(log, LogLevel.Verbose, "TLS", "Sending {0}.", new object[]
						{
							handshake.HandshakeMessage.ToString()
						});
					}
				}
			}
		}
	}
}
