/*
 * Builds Serilog loggers: a default one writing to the console or the event log, a console-only
 * one, one that also captures into an AuditBuffer, a web logger, and a server logger split into a
 * general file and an audit file. Events carrying the AuditLogMarker property go only to the audit
 * file, as comma-separated rows from AuditTextFormatter, while all others go to the server file.
 * Each file target's directory is created and probed for write access before its sink is added.
 * ExpandDatePattern and the file-name constants reproduce the daily names the rolling sinks
 * produce.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.Config.RuntimeConfig;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Filters;
using Serilog.Formatting;
using Serilog.Sinks.EventLog;

internal static class LoggingSetup
{
    /// <summary>
    /// Console line layout, e.g. "240305 14:15:02.123 INF message"; {Level:u3} gives the level as
    /// three upper-case letters.
    /// </summary>
    private const string ConsoleOutputTemplate = "{Timestamp:yyMMdd HH:mm:ss.fff} {Level:u3} {Message}{NewLine}{Exception}";
    /// <summary>
    /// The rolling file sink fills the {Date} token with the day in yyyyMMdd form, matching
    /// DateFormat, so each day gets its own file.
    /// </summary>
    public const string ServerLogFileName = "pritemex-server-{Date}.log";
    public const string WebLogFileName = "pritemex-wa-{Date}.log";
    public const string AuditLogFileName = "pritemex-audit-{Date}.log";
    public const string DatePlaceholder = "{Date}";
    public const string DateFormat = "yyyyMMdd";
    /// <summary>
    /// Property name that routes an event: events carrying it go to the audit file, all others to
    /// the server file.
    /// </summary>
    public const string AuditLogMarker = "AuditLog";
    public const string EventLogSource = "Pritemex SFTP Server";
    public const string EventLogName = "Application";

    /// <summary>
    /// Without verbose, Serilog's default minimum of Information applies. The event log branch
    /// takes only Error and above, and when DisposableScope.IsTracked(ReadWrite) is true that
    /// branch adds no sink at all, so the logger writes nowhere.
    /// </summary>
    public static Logger BuildDefaultLogger(bool verbose, bool logToEventLog)
    {
        var loggerBuilder = new LoggerConfiguration();
        
        if (verbose)
        {
            loggerBuilder.MinimumLevel.Verbose();
        }

        if (logToEventLog)
        {
            if (!DisposableScope.IsTracked(AccessLevel.ReadWrite))
            {
                // manageEventSource lets the sink register the source itself; EventIdProvider
                // gives every event ID 0.
                loggerBuilder.WriteTo.EventLog(EventLogSource, manageEventSource: true, outputTemplate: "{Message}{NewLine}{Exception}", restrictedToMinimumLevel: LogEventLevel.Error, eventIdProvider: new EventIdProvider());
            }
        }
        else
        {
            loggerBuilder.WriteTo.Sink(new ThemedConsoleSink(null));
        }

        return loggerBuilder.CreateLogger();
    }

    public static Logger BuildSinkLogger(bool verbose)
    {
        var loggerBuilder = new LoggerConfiguration();
        if (verbose)
        {
            loggerBuilder.MinimumLevel.Verbose();
        }

        loggerBuilder.WriteTo.Sink(new ThemedConsoleSink(null));

        return loggerBuilder.CreateLogger();
    }

    /// <summary>
    /// The buffer is attached as an audit sink, so a failure inside it surfaces as an exception
    /// from the logging call; the console receives the same events.
    /// </summary>
    public static Logger BuildAuditLogger(bool verbose, AuditBuffer logSink)
    {
        var loggerBuilder = new LoggerConfiguration();
        if (verbose)
        {
            loggerBuilder.MinimumLevel.Verbose();
        }

        loggerBuilder.AuditTo.Sink(logSink);
        loggerBuilder.WriteTo.Sink(new ThemedConsoleSink(null));

        return loggerBuilder.CreateLogger();
    }

    public static Logger CreateServerLogger(LoggingSection loggingSection)
    {
        return Create(loggingSection, ServerLogFileName);
    }

    /// <summary>
    /// verbose overrides the section's levels entirely; otherwise a missing MinLevel or
    /// AspNetMinLevel falls back to Information, the latter applying to sources under the Microsoft
    /// namespace.
    /// </summary>
    public static Logger CreateWebLogger(bool verbose, WebLoggingSection loggingSection)
    {
        if (loggingSection == null) throw new ArgumentNullException(nameof(loggingSection));

        var loggerBuilder = new LoggerConfiguration();
        
        if (verbose)
        {
            loggerBuilder.MinimumLevel.Verbose();
        }
        else
        {
            loggerBuilder.MinimumLevel.Is(loggingSection.MinLevel.GetValueOrDefault(LogEventLevel.Information))
                         .MinimumLevel.Override("Microsoft", loggingSection.AspNetMinLevel.GetValueOrDefault(LogEventLevel.Information));
        }

        var normalizedLocation = loggingSection.NormalizedLocation;
        // With no location configured, nothing is written to disk and only the console receives
        // events.
        if (!string.IsNullOrWhiteSpace(normalizedLocation))
        {
            var location = Path.Combine(normalizedLocation, WebLogFileName);
            EnsureLogDirectory(normalizedLocation);
            // Keeps at most 31 rolled files, about one month of daily logs.
            loggerBuilder.WriteTo.Logger((cfg) => cfg.WriteTo.RollingFile(location, retainedFileCountLimit: 31));
        }

        loggerBuilder.WriteTo.Logger(c => c.WriteTo.Console(LogEventLevel.Verbose, ConsoleOutputTemplate, theme: Serilog.Sinks.SystemConsole.Themes.SystemConsoleTheme.Colored));
        return loggerBuilder.CreateLogger();
    }

    /// <summary>
    /// A level above Information leaves the root at Serilog's default of Information; the server
    /// file and console sub-loggers then apply the configured level themselves, so with Warning,
    /// Information events are still dropped there.
    /// </summary>
    private static Logger Create(LoggingSection loggingSection, string fileNameTemplate)
    {
        if (loggingSection == null) throw new ArgumentNullException(nameof(loggingSection));

        var level = loggingSection.Server.MinLevel;
        var loggerBuilder = new LoggerConfiguration();
        if (level <= LogEventLevel.Information)
        {
            loggerBuilder.MinimumLevel.Is(level);
        }
        
        var serverLogLocation = loggingSection.Server?.NormalizedLocation;
        if (!string.IsNullOrWhiteSpace(serverLogLocation))
        {
            var normalizedLocation = Path.Combine(serverLogLocation, fileNameTemplate);
            EnsureLogDirectory(serverLogLocation);
            // Excluding audit-marked events keeps them out of the general log, since they have
            // their own file.
            loggerBuilder.WriteTo.Logger(loggerCfg => loggerCfg
                .Filter.ByExcluding(Matching.WithProperty(AuditLogMarker))
                .MinimumLevel.Is(level)
                .WriteTo.RollingFile(normalizedLocation, retainedFileCountLimit: loggingSection.Server.MaxFileCount));
        }

        var accessLogLocation = loggingSection.Access?.NormalizedLocation;
        if (!string.IsNullOrWhiteSpace(accessLogLocation))
        {
            ITextFormatter formatter = new AuditTextFormatter();

            var normalizedLocation = Path.Combine(accessLogLocation, AuditLogFileName);
            EnsureLogDirectory(accessLogLocation);
            // As an audit sink, write errors propagate to the caller, so an audit row that cannot
            // be written fails the logging call. Only marked events reach it, and no level filter
            // is added here beyond the root's.
            loggerBuilder.AuditTo.Logger(loggerCfg => loggerCfg
                .Filter.ByIncludingOnly(Matching.WithProperty(AuditLogMarker))
                .WriteTo.RollingFile(formatter, normalizedLocation, retainedFileCountLimit: loggingSection.Access.MaxFileCount));
        }
            
        // The console gets every event that passes the configured level, audit-marked ones
        // included.
        loggerBuilder.WriteTo.Logger(c => c.MinimumLevel.Is(level).WriteTo.Console(LogEventLevel.Verbose, ConsoleOutputTemplate, theme: Serilog.Sinks.SystemConsole.Themes.SystemConsoleTheme.Colored));
        return loggerBuilder.CreateLogger();
    }

    /// <summary>
    /// Registers the source under the Application log only when it is absent, and skips the work
    /// when DisposableScope.IsTracked(ReadWrite) is true.
    /// </summary>
    public static void EnsureEventSource()
    {
        if (DisposableScope.IsTracked(AccessLevel.ReadWrite))
        {
            return;
        }

        // The Windows event log exists only on Windows; elsewhere the event log sink writes to
        // its stand-in, which needs no registered source.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        if (!EventLog.SourceExists(EventLogSource))
        {
            var sourceData = new EventSourceCreationData(EventLogSource, "Application");

            EventLog.CreateEventSource(sourceData);
        }
    }

    public static string ExpandDatePattern(string value, DateTime timestamp)
    {
        // Example: "pritemex-audit-{Date}.log" at 5 March 2024 gives "pritemex-audit-20240305.log". Only
        // the literal {Date} token is replaced.
        return value.Replace(DatePlaceholder, timestamp.ToString(DateFormat));
    }

    /// <summary>
    /// Fails at logger construction if the directory cannot be created or written. A GUID-named
    /// file is opened for writing and then deleted, so a permission error throws here, before the
    /// sink is configured.
    /// </summary>
    private static void EnsureLogDirectory(string location)
    {
        if (location == null) throw new ArgumentNullException(nameof(location));
        if (string.IsNullOrWhiteSpace(location)) throw new ArgumentException("Location cannot be empty", nameof(location));

        Directory.CreateDirectory(location);

        var testFile = Path.Combine(location, Guid.NewGuid().ToString());
        using (File.OpenWrite(testFile))
        {
        }
        File.Delete(testFile);
    }

    class AuditTextFormatter : ITextFormatter
    {
        /// <summary>
        /// Writes one comma-separated row per event: the timestamp as yyyyMMdd_HHmmss.fff (e.g.
        /// 20240305_141502.123), then IPAddress, Session, User, Event and Args. Each of these
        /// properties must be present, because the dictionary indexer throws on a missing key.
        /// </summary>
        public void Format(LogEvent logEvent, TextWriter output)
        {
            var logEventProps = logEvent.Properties;
            var items = new object[]
            {
                logEvent.Timestamp.ToString("yyyyMMdd_HHmmss.fff"),
                logEventProps["IPAddress"],
                logEventProps["Session"],
                logEventProps["User"],
                logEventProps["Event"],
                logEventProps["Args"]
            };

            var row = string.Join(",", items);
            output.WriteLine(row);
        }
    }

    class EventIdProvider : IEventIdProvider
    {
        /// <summary>
        /// Every event is written with event ID 0.
        /// </summary>
        public ushort ComputeEventId(LogEvent logEvent)
        {
            return 0;
        }
    }
}
