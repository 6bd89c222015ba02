// Stand-in for the WriteTo.EventLog extension of Serilog.Sinks.EventLog (not served here).
using System;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.EventLog;

namespace Serilog
{
    public static class LoggerConfigurationEventLogExtensions
    {
        /// <summary>
        /// Ignores logName, machineName and manageEventSource, which Serilog's sink uses.
        /// </summary>
        public static LoggerConfiguration EventLog(
            this LoggerSinkConfiguration loggerConfiguration,
            string source,
            string logName = null,
            string machineName = ".",
            bool manageEventSource = false,
            string outputTemplate = "{Message}{NewLine}{Exception}",
            IFormatProvider formatProvider = null,
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose,
            IEventIdProvider eventIdProvider = null)
        {
            var formatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);
            return loggerConfiguration.Sink(new EventLogSink(source, formatter, eventIdProvider), restrictedToMinimumLevel);
        }
    }
}
