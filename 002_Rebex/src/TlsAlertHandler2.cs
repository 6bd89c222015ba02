using System;
using System.Threading.Tasks;
using Rebex;
using Rebex.Utils.Functional;

internal static class TlsAlertHandler2
{
	/// <summary>
	/// Handles TLS alerts passing through the pipeline: logs them, sends an alert record to the remote side and forwards them.
	/// </summary>
	/// <param name="mainChannel">Main channel used to send the alert to the remote side.</param>
	/// <param name="next">Next handler used to forward the given TLS alert.</param>
	public static Func<TlsResult<TRight>, Unit, IFlowContext, Task<OutputBatch<Unit, TlsResult<TRight>>>> CreateAlertHandler<TRight>(
		ChannelNode mainChannel, Func<TlsAlert, IFlowContext, Task>? next,
		AlertWriter alertSerializer,
		ILogWriter2 log)
	{
		// Validate parameters.
		if (mainChannel == null) throw new ArgumentNullException(nameof(mainChannel));
		if (alertSerializer == null) throw new ArgumentNullException(nameof(alertSerializer));
		if (log == null) throw new ArgumentNullException(nameof(log));

		// Use default function if parameter was not set.
		next ??= ((alert, context) => Task.CompletedTask);
		// Wrapping next means a faulting follow-up handler cannot break the pipeline when it is
		// awaited below.
		next = FuncUtils.ToTaskExceptionGuardFunc(next);

		// Define the functionality of the handling function.
		return async (result, unit, context) =>
		{
			// Every path ends in a single output that carries the incoming result unchanged, so
			// this handler never alters what flows downstream.
			try
			{
				// Do not process successful results.
				if (result.HasValue)
				{
					return OutputFactory.CreateSingleOutput(Unit.Default, result);
				}

				// From here the result holds an error, which is the alert to handle.
				var alert = result.Error;
				// Do not process alerts that were canceled or already handled.
				if (!ResultExtensions.IsFailedNotCanceled(alert) || !alert.MarkPropagated())
				{
					return OutputFactory.CreateSingleOutput(Unit.Default, result);
				}

				// Log the TLS error messages.
				LogAlert(log, alert);

				// A fatal cancel is logged but no alert record is sent and the next handler is not
				// called.
				if (ResultExtensions.IsFatalCancel(alert))
				{
					return OutputFactory.CreateSingleOutput(Unit.Default, result);
				}

				// Send the alert to the remote side and forward it.
				var errorInfo = ResultExtensions.ToErrorInfo(alert);
				// The unavailable flag is passed on to the send call and also keeps LogAlert
				// silent.
				bool unavailable = ResultExtensions.IsUnavailable(alert);
				// SendAlert is not awaited, so the next handler runs without waiting for the send
				// to finish.
				SendAlert(SerializeAlert(errorInfo, alertSerializer), errorInfo, mainChannel, unavailable, next);
				await next(alert, context).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				ExceptionHelper.Rethrow(ex);
				await next((TlsAlert)ex, context).ConfigureAwait(false);
			}

			return OutputFactory.CreateSingleOutput(Unit.Default, result);
		};
	}

	/// <summary>
	/// Writes at most two error entries: the message, then either the exception or the alert value.
	/// </summary>
	private static void LogAlert(ILogWriter2 log, TlsAlert alert)
	{
		// Are error messages desired? Skip if not.
		if (!LogWriter.IsEnabled(log, LogLevel.Error) || ResultExtensions.IsUnavailable(alert))
		{
			return;
		}

		if (!string.IsNullOrEmpty(alert.Message))
			LogWriter.Write(log, LogLevel.Error, "TLS", "An error occurred: {0}", alert.Message);

		// When an exception is present, the alert value is not logged.
		if (alert.Exception.HasValue)
		{
			LogWriter.Write(log, LogLevel.Error, "TLS", "An error occurred: {0}", alert.Exception.GetValue());
			return;
		}

		if (alert.Alert.HasValue)
			LogWriter.Write(log, LogLevel.Error, "TLS", "An error occurred: {0}.", alert.Alert.GetValue());
	}

	/// <summary>
	/// A send failure is reported through FlowNode.Alternate rather than the caller's context,
	/// because this continuation runs after the handler has returned.
	/// </summary>
	private static void SendAlert(DataBuffer<byte> dataBuffer, TlsAlert2 alert, ChannelNode mainChannel, bool unavailable, Func<TlsAlert, IFlowContext, Task> next)
	{
		// Send the alert record and report a failed send to the next handler.
		TaskExtensions2.ThenSelectResult(
			mainChannel.SendRecordAsync(
				new OutgoingRecord(dataBuffer, RecordType2.Alert, alert),
				Optional<HandshakeStateBase>.None,
				Optional<HandshakeStateBase>.None,
				unavailable),
			async sendTask =>
			{
				if (sendTask.IsFaulted)
				{
					ExceptionHelper.Rethrow(sendTask.Exception);
					await next((TlsAlert)sendTask.Exception, FlowNode.Alternate).ConfigureAwait(false);
				}
			});
	}

	/// <summary>
	/// A new writer per call means each alert gets its own buffer.
	/// </summary>
	private static DataBuffer<byte> SerializeAlert(TlsAlert2 alert, AlertWriter alertSerializer)
	{
		var writer = new PacketWriter();
		alertSerializer.WriteAlert(alert, writer);

		return writer.ToBuffer();
	}
}
