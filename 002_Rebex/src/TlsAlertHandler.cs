/*
 * Decodes alert records into alert results. IsAlertRecord accepts error results and parsed Alert
 * records, and the function from CreateRecordReader reads the body with AlertReader, logs it and
 * wraps it in a TlsAlert.
 */
using System;

internal static class TlsAlertHandler
{
    public static Func<TlsResult<RecordParseResult>, TlsResult<TlsAlert2>> CreateRecordReader(
        AlertReader deserializer, ILogWriter2 log)
    {
        // Arguments are checked once, when the function is built, not for each record.
        if (deserializer is null) throw new ArgumentNullException(nameof(deserializer));
        if (log is null) throw new ArgumentNullException(nameof(log));
        return record =>
        {
            // An error let through by a filter such as IsAlertRecord is passed on as it is.
            if (record.IsError) return ResultMonadExtensions.AsResult<TlsAlert2>(record.Error);
            var value = record.Value;
            TlsAlert2 alert;
            // The reader is disposed right after ReadAlert and before logging.
            using (var reader = ReaderPool.Shared.Encode(value.Body))
            {
                alert = deserializer.ReadAlert(reader);
            }
            LogAlert(log, alert);
            return ResultMonadExtensions.AsResult<TlsAlert2>(
                new TlsAlert(alert, Optional<Exception>.None, true));
        };
    }

    private static void LogAlert(ILogWriter2 log, TlsAlert2 alert)
    {
        // The Debug check skips building the description name when Debug is off; the Verbose line
        // is written without a check.
        if (LogWriter.IsEnabled(log, Rebex.LogLevel.Debug))
            LogWriter.Write(log, Rebex.LogLevel.Debug, "TLS",
                "Alert:{0} was received.", alert.GetDescriptionName());
        LogWriter.Write(log, Rebex.LogLevel.Verbose, "TLS",
            "Received {0}.", alert);
    }

    public static bool IsAlertRecord(
        TlsResult<RecordParseResult> record, IFlowContext context)
        => record.Match(
            alert => true,
            value => (value.Type == HandshakeStep.Parsed)
                && (value.ContentType == RecordType2.Alert));
}
