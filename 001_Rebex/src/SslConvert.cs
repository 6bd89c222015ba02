/*
 * Builds an async send handler that writes a request's buffer to the channel with the request's
 * timeout and cancellation token, then logs the sent record at debug level. The log text names
 * ChangeCipherSpec, the alert description or the handshake protocol label. It falls back to a
 * generic message when the payload is not of the expected type.
 */
using System;
using System.Threading.Tasks;

internal
	static
	class SslConvert
{
	public static
		Func<
			SendRequest,
			Task<IProtocolPeer>>
		CreateSendHandler(
			IChannelReader sendChannel,
			ILogSink logger)
	{
		if (sendChannel == null)
			throw new ArgumentNullException("sendChannel");

		if (logger == null)
			throw new ArgumentNullException("logger");

		return
			async request =>
			{
				var buffer =
					request.Buffer2;

				// When IsEmpty is set, nothing is written and nothing is logged, but the request is
				// still returned to the caller.
				if
					(buffer.IsEmpty == false)
				{
					// Logging follows the awaited write, so a write that throws or is cancelled
					// propagates before anything is logged. ConfigureAwait(false) lets the
					// continuation run off the captured context.
					await
						sendChannel
							.WriteAllDelayedCancelableAsync(
								buffer,
								request.Timeout,
								request.CancellationToken)
							.ConfigureAwait(false);

					SslConvert
						.LogSentMessage(
							logger,
							request);
				}

				return request;
			};
	}

	static
		void
		LogSentMessage(
			ILogSink logger,
			SendRequest request)
	{
		// Returning early when debug logging is off skips the payload casts. Content types other
		// than the three cases fall through the switch without logging.
		if
			(LogHelper.IsEnabled(logger, Rebex.LogLevel.Debug) == false)
			return;

		switch (request.Status)
		{
			case ContentType.ChangeCipherSpec:
				{
					logger.Write(Rebex.LogLevel.Debug, "TLS", "CipherSpec:ChangeCipherSpec was sent.");
					break;
				}

			case ContentType.Alert:
				{
					// The as cast yields null when the payload is not an Alert, and that case logs
					// the generic alert message.
					var alert =
						request.Payload.GetValueOrDefault(null) as Alert;

					if (alert != null)
					{
						if (LogHelper
							.IsEnabled(
								logger,
								Rebex.LogLevel.Debug) == false)
						{
							break;
						}

						LogHelper
							.Write(
								logger,
								Rebex.LogLevel.Debug,
								"TLS",
								"Alert:{0} was sent.",
								new object[] { alert.GetDescriptionName() });
					}
					else
					{
						logger.Write(Rebex.LogLevel.Debug, "TLS", "Alert:Alert was sent.");
					}
					break;
				}
			case ContentType.Handshake:
				{
					var handshakeMessageContent =
						request.Payload.GetValueOrDefault(null) as HandshakeContext;

					if (handshakeMessageContent != null)
					{
						if (LogHelper
							.IsEnabled(
								logger,
								Rebex.LogLevel.Debug) == false)
						{
							break;
						}

						LogHelper
							.Write(
								logger,
								Rebex.LogLevel.Debug,
								"TLS",
								"HandshakeMessage:{0} was sent.",
								new object[] { handshakeMessageContent.ProtocolLabel });
					}
					else
					{
						logger.Write(Rebex.LogLevel.Debug, "TLS", "HandshakeMessage:HandshakeMessage was sent.");
					}
					break;
				}
		}
	}
}
