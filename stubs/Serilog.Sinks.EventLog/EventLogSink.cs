// Stand-in for the sink of Serilog.Sinks.EventLog (not served here; the Windows event log is not on this machine):
// appends each event, with its event id, to the file eventlog-<source>.log in the service stand-in's folder.
using System;
using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace Serilog.Sinks.EventLog
{
    public class EventLogSink : ILogEventSink
    {
        private readonly string path;
        private readonly ITextFormatter formatter;
        private readonly IEventIdProvider eventIdProvider;
        private readonly object sync = new object();

        public EventLogSink(string source, ITextFormatter formatter, IEventIdProvider eventIdProvider)
        {
            this.path = Path.Combine(DasMulli.Win32.ServiceUtils.ServiceRegistry.Directory, "eventlog-" + source + ".log");
            this.formatter = formatter;
            this.eventIdProvider = eventIdProvider;
        }

        public void Emit(LogEvent logEvent)
        {
            var writer = new StringWriter();
            formatter.Format(logEvent, writer);
            string entry = logEvent.Timestamp.ToString("o") + " " + logEvent.Level + " " + (eventIdProvider?.ComputeEventId(logEvent) ?? 0) + " " + writer;
            lock (sync)
                File.AppendAllText(path, entry.EndsWith(Environment.NewLine) ? entry : entry + Environment.NewLine);
        }
    }
}
