/*
 * Sorts rendered event messages by level into two lists for later inspection: Error and Fatal go
 * to Errors, Warning goes to WarningsAndAbove, and lower levels are dropped.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Serilog;
using Serilog.Core;
using Serilog.Events;

internal class MessageCollectingSink : ILogEventSink
{
    /// <summary>
    /// Both properties return the live lists, so callers see later additions and can modify the
    /// contents.
    /// </summary>
    public IList<string> Errors => _errors;
    /// <summary>
    /// Holds only Warning-level messages; errors are kept in Errors alone.
    /// </summary>
    public IList<string> WarningsAndAbove => _warnings;

    public void Emit(LogEvent logEvent)
    {
        switch (logEvent.Level)
        {
            case LogEventLevel.Error:
            case LogEventLevel.Fatal:
                {
                    var message = logEvent.RenderMessage();
                    _errors.Add(message);
                    break;
                }
            case LogEventLevel.Warning:
                {
                    var message = logEvent.RenderMessage();
                    _warnings.Add(message);
                    break;
                }
        }
    }


    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly IList<string> _errors = new List<string>();
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly IList<string> _warnings = new List<string>();
}
