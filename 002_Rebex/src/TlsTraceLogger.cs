/*
 * Creates a trace callback that does nothing when logging is off. Otherwise it writes a verbose
 * entry with the connection id, request id and display form of each transformed object, plus the
 * data flow history when the context has one.
 */
using System;
using Rebex;

internal static class TlsTraceLogger
{
    public static Action<object, IFlowContext> CreateTraceHandler(ILogWriter2 log)
    {
        if (log == null)
            throw new ArgumentNullException(nameof(log));

        return (transformedObject, context) =>
        {
            if (log.Level == LogLevel.Off)
                return;

            LogWriter.WriteDeferred(log, LogLevel.Verbose, "TLS", () => StringFormatter.Format(
                "Connection Id: {0}; Request Id: {1}; Transformed Object: {2}.",
                context.ConnectionId, context.Request.Id, ObjectExtensions.ToDisplayString(transformedObject)));

            if (context.HasHistory)
                LogWriter.WriteDeferred(log, LogLevel.Verbose, "TLS", () => StringFormatter.Format(
                    "Data flow history:\n{0}", context.GetHistory()));
        };
    }
}
