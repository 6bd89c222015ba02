// Stand-in for Serilog.Sinks.EventLog.IEventIdProvider (Serilog.Sinks.EventLog is not served here).
using Serilog.Events;

namespace Serilog.Sinks.EventLog
{
    public interface IEventIdProvider
    {
        ushort ComputeEventId(LogEvent logEvent);
    }
}
