/*
 * Serilog sinks that keep log output in memory. CapturingLogSink sorts the rendered messages of
 * Warning level and above into an error list and a warning list. TextBufferSink appends every
 * rendered message to a single growing text buffer that can be read with ToString and emptied with
 * Clear.
 */
using Microsoft.AspNetCore.Http;
using Rebex.SftpServer.Config;
using Serilog;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Sinks.SystemConsole.Themes;
using System.Collections.Generic;
using System.Text;

internal class CapturingLogSink : Serilog.Core.ILogEventSink
{
    private readonly System.Collections.Generic.IList<string> messages = new System.Collections.Generic.List<string>();
    private readonly System.Collections.Generic.IList<string> warnings = new System.Collections.Generic.List<string>();

    public IList<string> ErrorMessages { get => messages; }
    public IList<string> WarningMessages { get => warnings; }

    public void Emit(Serilog.Events.LogEvent logEvent)
    {
        switch (logEvent.Level)
        {
            // Error and Fatal share one branch, so both end up in ErrorMessages.
            case LogEventLevel.Error:
            case LogEventLevel.Fatal:
                {
                    var message = logEvent.RenderMessage();
                    ErrorMessages.Add(message);
                    break;
                }
            default:
                {
                    // Error and Fatal are handled above, so only Warning passes this check;
                    // Verbose, Debug and Information return here and are not kept.
                    if (logEvent.Level < LogEventLevel.Warning)
                        return;

                    var message = logEvent.RenderMessage();
                    WarningMessages.Add(message);
                    break;
                }
        }
    }
}

internal class TextBufferSink : Serilog.Core.ILogEventSink
{
    private readonly StringBuilder buffer = new StringBuilder();

    /// <summary>
    /// Reset all log entries.
    /// </summary>
    public void Clear() => buffer.Clear();

    /// <summary>
    /// Each event adds one line holding only the rendered message text, with no timestamp, level or
    /// exception details.
    /// </summary>
    public void Emit(LogEvent logEvent) => buffer.AppendLine(logEvent.RenderMessage());

    public override string ToString() => buffer.ToString();
}
