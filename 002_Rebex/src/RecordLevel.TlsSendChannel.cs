// This file contains implementation of a send channel of the TLS protocol.

#region using

using Rebex;
using System;
using System.Threading.Tasks;

#endregion

/// <summary>
/// A send channel of the TLS protocol.
/// Writes outgoing records to the underlying channel and logs them.
/// </summary>
internal static class TlsRecordSender
{
	/// <summary>
	/// Gets a new send delegate.
	/// </summary>
	/// <param name="sendChannel">The channel to use for communication.</param>
	/// <param name="logger">Protocol log writer.</param>
	public static Func<SendOperation, Task<IHandshakeHandler>> CreateSender(
		IAsyncReaderWriter sendChannel,
		ILogWriter2 logger)
	{
		if (sendChannel == null)
		{
			throw new ArgumentNullException(nameof(sendChannel));
		}

		if (logger == null)
		{
			throw new ArgumentNullException(nameof(logger));
		}

		return async record =>
		{
			DataBuffer<byte> buffer = record.Buffer2;
			// An empty buffer is returned unsent and unlogged, so no zero-length record reaches
			// the channel.
			if (buffer.IsEmpty)
			{
				return record;
			}

			await sendChannel.WriteFullWithTimeout(buffer, record.Timeout, record.CancellationToken).ConfigureAwait(false);
			// Logging runs only after the full write completes; a timeout or cancellation throws
			// first, so failed sends are never logged.
			LogRecord(logger, record);

			return record;
		};
	}

	/// <summary>
	/// Logs only cipher-change, alert and handshake records at Debug; other record types are
	/// ignored.
	/// </summary>
	private static void LogRecord(ILogWriter2 logger, SendOperation record)
	{
		// Checked once up front so body lookups are skipped entirely when Debug is off.
		if (!LogWriter.IsLevelEnabled(logger, LogLevel.Debug))
		{
			// avoid all possible overhead in production
			return;
		}

		switch (record.State2)
		{
			case RecordType2.ChangeCipherSpec:
				logger.Write(LogLevel.Debug, "TLS", "CipherSpec:ChangeCipherSpec was sent.");
				return;
			case RecordType2.Alert:
				// When the body is not an alert, a generic line is still written so the send stays
				// visible.
				if (record.Response.GetBody(null) is TlsAlert2 alert)
				{
					if (LogWriter.IsLevelEnabled(logger, LogLevel.Debug))
					{
						LogWriter.Write(logger, LogLevel.Debug, "TLS", "Alert:{0} was sent.", alert.GetDescriptionName());
					}
					return;
				}
				else
				{
					logger.Write(LogLevel.Debug, "TLS", "Alert:Alert was sent.");
				}

				return;
			case RecordType2.Handshake:
				if (record.Response.GetBody(null) is HandshakeContext2 handshake)
				{
					if (LogWriter.IsLevelEnabled(logger, LogLevel.Debug))
					{
						LogWriter.Write(logger, LogLevel.Debug, "TLS", "HandshakeMessage:{0} was sent.", handshake.Label);
					}
					return;
				}
				else
				{
					logger.Write(LogLevel.Debug, "TLS", "HandshakeMessage:HandshakeMessage was sent.");
				}

				return;
			default:
				return;
		}
	}
}
