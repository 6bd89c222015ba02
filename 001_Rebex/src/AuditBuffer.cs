/*
 * Collects the rendered text of each logged event, one per line, until Reset clears it; ToString
 * returns everything gathered so far.
 */
using System.Text;
using Serilog.Core;
using Serilog.Events;

class AuditBuffer : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        aggregatedEvents.AppendLine(logEvent.RenderMessage());
    }

    public void Reset()
    {
        aggregatedEvents.Clear();
    }

    public override string ToString()
    {
        var result = aggregatedEvents.ToString();
        return result;
    }

    private readonly StringBuilder aggregatedEvents = new StringBuilder();
}
