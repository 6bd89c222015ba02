/*
 * Builds an async pipeline handler that returns every input result unchanged. For propagating,
 * non-remote failures it also logs, serializes an alert and sends it on the main channel before
 * reporting the error to a callback. The send is not awaited; its faults reach the same guarded
 * callback through a continuation. Exceptions raised inside the handler are also reported to that
 * callback, and the original input is still returned.
 */
using System;
using Rebex;
using Rebex.Utils.Functional;
using System.Threading.Tasks;
// ReSharper disable RedundantTypeArgumentsOfMethod
internal static class TlsConnectionHelper
{
    public static Func<AsyncResult<TRight>, Unit, CallOptions, Task<OutputMessage<Unit, AsyncResult<TRight>>>> CreateChannelHandler<TRight>(
            IVisitor mainChannel,
            Func<ErrorFactory, CallOptions, Task> errorCallback,
            AlertWriter alertSerializer,
            ILogSink log)
    {
        if (mainChannel == null) throw new ArgumentNullException(nameof(mainChannel));
        if (alertSerializer == null) throw new ArgumentNullException(nameof(alertSerializer));
        if (log == null) throw new ArgumentNullException(nameof(log));
        // A null callback becomes a no-op returning a completed task, so later calls need no null
        // checks.
        errorCallback = errorCallback ?? ((error, options) => CompletedTasks.CompletedTask);
        // This wrapped form is used for every report, including faults from the alert send.
        var errorCallback1 = errorCallback.ToTaskExceptionGuardFunc();
        return async (input, unit, context) =>
        {
            var pipeOut = input;
            try
            {
                if (pipeOut.IsSuccess) return OutputBuilder.CreateSingle<AsyncResult<TRight>, Unit>(Unit.Value, pipeOut);
                var error = pipeOut.Error;
                // Failures the rules don't classify as failures, or that shouldn't propagate, pass
                // through with no log, alert or callback.
                if (!ErrorAlertRules.IsFailure(error) || !error.ShouldPropagate())
                    return OutputBuilder.CreateSingle<AsyncResult<TRight>, Unit>(Unit.Value, pipeOut);
                LogError(log, error);
                // A remote alert is logged but nothing is sent back.
                if (ErrorAlertRules.IsRemoteAlert(error)) return OutputBuilder.CreateSingle<AsyncResult<TRight>, Unit>(Unit.Value, pipeOut);
                var alert = ErrorAlertRules.GetAlert(error);
                // When fatal, the channel is asked to close after sending the alert.
                var closeAfter = ErrorAlertRules.IsFatal(error);
                // Not awaited, so the callback below can run before the send finishes.
                SendAlert(SerializeAlert(alert, alertSerializer), alert, mainChannel, closeAfter, errorCallback1);
                await errorCallback1(error, context).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Critical exceptions escape; others are reported, and the input is still returned
                // below.
                ThrowHelper.RethrowIfCritical(e);
                await errorCallback1((ErrorFactory)e, context).ConfigureAwait(false);
            }
            return OutputBuilder.CreateSingle<AsyncResult<TRight>, Unit>(Unit.Value, pipeOut);
        };
    }
    static void LogError(ILogSink log, ErrorFactory err)
    {
        if (LogHelper.IsEnabled(log, LogLevel.Error))
        {
            // Fatal errors are not logged here. For non-fatal ones, the message line and the
            // exception or alert line can both be written, giving up to two entries.
            if (!ErrorAlertRules.IsFatal(err))
            {
                if (!string.IsNullOrEmpty(err.Message))
                    LogHelper.Write(log, LogLevel.Error, "TLS", "An error occurred: {0}", err.Message);
                if (err.Exception.HasValue)
                    LogHelper.Write(log, LogLevel.Error, "TLS", "An error occurred: {0}", err.Exception.GetValue());
                else if (err.Alert.HasValue)
                    LogHelper.Write(log, LogLevel.Error, "TLS", "An error occurred: {0}.",
                        err.Alert.GetValue());
            }
        }
    }
    static void SendAlert(Segment<byte> data, Alert alert, IVisitor channel, bool closeAfter, Func<ErrorFactory, CallOptions, Task> errorHandler)
    {
        // The continuation acts only on faults. A successful send does nothing.
        TaskExtensions2.ContinueWithResultFunc(
            channel.SendAsync(new RecordPayload(data, ContentType.Alert, alert), Optional<ChannelStateBase>.None, Optional<ChannelStateBase>.None, closeAfter),
            async sent =>
            {
                if (sent.IsFaulted)
                {
                    ThrowHelper.RethrowIfCritical(sent.Exception);
                    Exception failure = sent.Exception;
                    // No call context exists here, so a CallOptions converted from
                    // CompletionStatus.Succeeded is passed.
                    await errorHandler((ErrorFactory)failure, (CallOptions)CompletionStatus.Succeeded).ConfigureAwait(false);
                }
            });
    }
    static Segment<byte> SerializeAlert(Alert behave, AlertWriter alertSerializer)
    {
        // The alert is written big-endian, and the buffer's array becomes the record payload.
        var packet = new BigEndianWriter();
        alertSerializer.Write(behave, packet);
        return (Segment<byte>)packet.ToArray();
    }
}
