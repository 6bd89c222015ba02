/*
 * Builds the Serilog loggers used by the SFTP server and its web part: a main logger, console-only
 * and audit-buffer loggers, a web logger, and a server logger that splits events between files.
 * Audit entries are told apart by the AuditLog property: the composite server logger sends them
 * only to an audit file, and sends all other events to a server file, while the console gets both.
 * File sinks roll over by date using the name patterns below. Each file location is created and
 * probed for write access before its sink is added. The event source for the Windows event log can
 * be registered ahead of time through EnsureEventSource.
 */
using Microsoft.AspNetCore.Http;
using Rebex.SftpServer.Config;
using Serilog;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Sinks.SystemConsole.Themes;
using System;
using System.Diagnostics;
using System.IO;

internal static class SftpLogSetup
{
    #region Constants

    /// <summary>
    /// Used by every console sink here; u3 prints the level as three upper-case letters, e.g. INF
    /// or ERR.
    /// </summary>
    private const string consoleLoggerMessageTemplate =
        "{Timestamp:yyMMdd HH:mm:ss.fff} {Level:u3} {Message}{NewLine}{Exception}";

    /// <summary>
    /// The RollingFile sink replaces {Date} with the day, so pritemex-server-{Date}.log becomes
    /// pritemex-server-20240131.log; ResolveDatedPath builds the same name using DateFileFormat.
    /// </summary>
    public const string ServerLogPattern = "pritemex-server-{Date}.log";
    public const string WebLogPattern = "pritemex-wa-{Date}.log";
    public const string AuditLogPattern = "pritemex-audit-{Date}.log";

    public const string DatePlaceholder = "{Date}";
    public const string DateFileFormat = "yyyyMMdd";

    public const string AuditProperty = "AuditLog";

    public const string EventLogSourceName = "Pritemex SFTP Server";
    public const string EventLogName = "Application";

    #endregion Constants

    #region Methods

    /// <summary>
    /// Create the main logger.
    /// </summary>
    public static Serilog.Core.Logger CreateMainLogger(bool logHttps, bool useEventLog)
    {
        var config = new LoggerConfiguration();

        // Verbose lowers the root minimum so every event reaches the sinks; without it Serilog's
        // default minimum of Information applies.
        if (logHttps)
        {
            config.MinimumLevel.Verbose();
        }

        // When the event log is chosen nothing goes to the console; only Error and Fatal events
        // reach the event log, the sink may register the source itself, and EventLogIdProvider
        // gives every entry the same ID.
        if (useEventLog)
        {
            // The event log sink is added only when ScopeManager does not report
            // ConnectionState.Connected as active; otherwise, with useEventLog set, the logger is
            // built with no sink.
            if (!ScopeManager.IsActive(ConnectionState.Connected))
            {
                // Event log sink.
                config.WriteTo.EventLog(
                    EventLogSourceName, 
                    formatProvider: null, 
                    manageEventSource: true,
                    outputTemplate: "{Message}{NewLine}{Exception}",
                    restrictedToMinimumLevel: LogEventLevel.Error,
                    eventIdProvider: new EventLogIdProvider());
            }
        }
        else
        {
            config.WriteTo.Sink(new ConsoleLogSink(null));
        }

        return config.CreateLogger();
    }

    /// <summary>
    /// Create a logger that writes to the console sink.
    /// </summary>
    /// <param name="logHttp">Whether to also log verbose messages.</param>
    public static Serilog.Core.Logger CreateConsoleLogger(bool logHttp)
    {
        var config = new LoggerConfiguration();

        if (logHttp)
        {
            config.MinimumLevel.Verbose();
        }

        config.WriteTo.Sink(new ConsoleLogSink(null));
        return config.CreateLogger();
    }

    /// <summary>
    /// Create an audit logger that writes audit events to the given sink.
    /// </summary>
    public static Serilog.Core.Logger CreateAuditLogger(bool logHttp, TextBufferSink sink)
    {
        var config = new LoggerConfiguration();

        if (logHttp)
        {
            config.MinimumLevel.Verbose();
        }

        // AuditTo makes this an audit sink, so an exception thrown while writing to it reaches the
        // logging caller instead of being swallowed; the same events also go to the console.
        config.AuditTo.Sink(sink);
        config.WriteTo.Sink(new ConsoleLogSink(null));
        return config.CreateLogger();
    }

    /// <summary>
    /// Create a standalone server logger.
    /// </summary>
    public static Serilog.Core.Logger CreateServerLogger(RuntimeConfig.LoggingSection loggingSection)
    {
        // Server events go to a file named from ServerLogPattern; audit events are routed as
        // ConfigureCompositeLoggers sets up.
        return ConfigureCompositeLoggers(loggingSection, ServerLogPattern);
    }

    /// <summary>
    /// Create the web logger with optional file output.
    /// </summary>
    public static Serilog.Core.Logger CreateWebLogger(
        bool logHttps,
        WebLoggingSection loggingSection)
    {
        if (loggingSection == null)
            throw new System.ArgumentNullException(nameof(loggingSection));

        var config = new LoggerConfiguration();

        {
            if (logHttps)
            {
                config.MinimumLevel.Verbose();
            }
            else
            {
                // Without logHttps, a missing MinLevel or AspNetMinLevel falls back to Warning;
                // the override applies to source contexts starting with Microsoft, such as ASP.NET
                // Core's own messages.
                config.MinimumLevel.Is(loggingSection.MinLevel ?? LogEventLevel.Warning);
                config.MinimumLevel.Override("Microsoft", loggingSection.AspNetMinLevel ?? LogEventLevel.Warning);
            }

            var location = loggingSection.NormalizedLocation;

            // File output is optional: a blank location leaves only the console sink.
            // EnsureWritableDirectory runs first so an unwritable location throws while the logger
            // is being built.
            if (!string.IsNullOrWhiteSpace(location)) 
            {
                EnsureWritableDirectory(location);
                var path = Path.Combine(location, WebLogPattern);

                // The file sink sits in a sub-logger, so it only sees events that already passed
                // the root minimum set above.
                config.WriteTo.Logger(logConfig =>
                logConfig.WriteTo.RollingFile(
                    path,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
                    formatProvider: null,
                    fileSizeLimitBytes: 1024L * 1024 * 1024, // 1GB
                    retainedFileCountLimit: 31, // one month
                    levelSwitch: null));
            }
        }

        // Console log
        config.WriteTo.Logger(logConfig =>
            logConfig.WriteTo.Console(restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose, outputTemplate: consoleLoggerMessageTemplate,
                theme: SystemConsoleTheme.Colored));

        return config.CreateLogger();
    }

    /// <summary>
    /// Create server+access logger using filters.
    /// </summary>
    /// <param name="serverLogNameTemplate">File name pattern of the server log.</param>
    private static Serilog.Core.Logger ConfigureCompositeLoggers(RuntimeConfig.LoggingSection loggingSection, string serverLogNameTemplate)
    {
        if (loggingSection == null)
            throw new System.ArgumentNullException(nameof(loggingSection));

        var config = new LoggerConfiguration();

        var minLevel = loggingSection.Server.MinLevel;

        {
            // The root minimum is set only when minLevel is Information or lower; for Warning and
            // above it stays at Serilog's default of Information, and each sub-logger's own
            // minLevel drops the rest. E.g. with minLevel Error, Information events enter at the
            // root but the server file and console keep only Error and Fatal, while the access
            // sub-logger, having no minimum of its own, still writes audit events at Information.
            if (minLevel <= LogEventLevel.Information)
                config.MinimumLevel.Is(minLevel);
        }

        // Server logger
        {
            var server = loggingSection.Server;
            var serverDir = server?.NormalizedLocation;

            // A blank server location skips the server file; the console sink below is still
            // added.
            if (!string.IsNullOrWhiteSpace(serverDir))
            {
                EnsureWritableDirectory(serverDir);
                var serverPath = System.IO.Path.Combine(serverDir, serverLogNameTemplate);

                // Events carrying the AuditLog property are excluded here, so audit entries never
                // land in the server file.
                config.WriteTo.Logger(logConfig =>
                logConfig
                .Filter.ByExcluding(Serilog.Filters.Matching.WithProperty(SftpLogSetup.AuditProperty))
                .MinimumLevel.Is(minLevel)
                .WriteTo
                    .RollingFile(serverPath,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
                    formatProvider: null,
                    fileSizeLimitBytes: 1024L * 1024 * 1024, // 1GB
                    retainedFileCountLimit: loggingSection.Server.MaxFileCount,
                    levelSwitch: null));
            }
        }

        // Access logger
        {
            var access = loggingSection.Access;
            var accessDir = access?.NormalizedLocation;

            if (!string.IsNullOrWhiteSpace(accessDir))
            {
                EnsureWritableDirectory(accessDir);
                var accessPath = System.IO.Path.Combine(accessDir, AuditLogPattern);

                // Only events with the AuditLog property reach this sink, each written as one
                // comma-separated line by AuditTextFormatter; as an audit sink, its write failures
                // surface to the logging call.
                config.AuditTo.Logger(logConfig => logConfig
                .Filter.ByIncludingOnly(Serilog.Filters.Matching.WithProperty(SftpLogSetup.AuditProperty))
                    .WriteTo.RollingFile(
                    new AuditTextFormatter(),
                    accessPath,
                    fileSizeLimitBytes: 1024L * 1024 * 1024, // 1GB
                    retainedFileCountLimit: loggingSection.Access.MaxFileCount, 
                    levelSwitch: null));
            }
        }

        // Server console logger
        {
            // This sub-logger has no AuditLog filter, so the console shows both server and audit
            // events at or above minLevel.
            config.WriteTo.Logger(logConfig =>
            logConfig.MinimumLevel.Is(minLevel)
            .WriteTo.Console(restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose, outputTemplate: consoleLoggerMessageTemplate,
                theme: SystemConsoleTheme.Colored));
        }

        return config.CreateLogger();
    }

    /// <summary>
    /// Returns early when ScopeManager reports ConnectionState.Connected as active, the same guard
    /// CreateMainLogger applies, or when the source already exists; otherwise it registers the
    /// source under the Application log, which normally needs administrative rights.
    /// </summary>
    public static void EnsureEventSource()
    {
        if (ScopeManager.IsActive(ConnectionState.Connected))
            return;

        if (EventLog.SourceExists(EventLogSourceName))
            return;

        EventSourceCreationData eventSourceCreationData = new EventSourceCreationData(EventLogSourceName, EventLogName);
        EventLog.CreateEventSource(eventSourceCreationData);
    }

    /// <summary>
    /// Replace the date placeholder in a file name pattern with the given date.
    /// </summary>
    public static string ResolveDatedPath(string pattern, DateTime date)
    {
        // For pattern pritemex-audit-{Date}.log and 31 January 2024 this gives
        // pritemex-audit-20240131.log.
        return pattern.Replace(DatePlaceholder, date.ToString(DateFileFormat));
    }

    /// <summary>
    /// Create the directory and check that a file can be written to it.
    /// </summary>
    private static void EnsureWritableDirectory(string location)
    {
        // Null and blank locations are rejected before any file system call is made.
        if (location == null)
            throw new ArgumentNullException(nameof(location));

        if (string.IsNullOrWhiteSpace(location))
            throw new ArgumentException("Location cannot be empty", nameof(location));

        // CreateDirectory does nothing if the directory exists and also creates any missing parent
        // directories.
        Directory.CreateDirectory(location);

        // A GUID file name cannot collide with an existing log file; opening it for writing proves
        // write permission, and any failure throws out of logger creation.
        var testPath = Path.Combine(location, Guid.NewGuid().ToString());
        using (File.OpenWrite(testPath))
        {
        }

        // The probe file is removed so only log files remain in the directory.
        File.Delete(testPath);
    }
    #endregion Methods

    #region Nested classes

    /// <summary>
    /// Format audit events as comma-separated lines.
    /// </summary>
    private class AuditTextFormatter : ITextFormatter
    {
        /// <summary>
        /// Writes the timestamp as yyyyMMdd_HHmmss.fff, so 14:05:09.123 gives 140509.123 after the
        /// underscore, followed by IPAddress, Session, User, Event and Args in that order. Every
        /// one of these properties must be present on the event, because the dictionary indexer
        /// throws when one is missing.
        /// </summary>
        public void Format(LogEvent logEvent, TextWriter output)
        {
            var props = logEvent.Properties;
            var fields = new object[]
            {
                logEvent.Timestamp.ToString("yyyyMMdd_HHmmss.fff"),
                props["IPAddress"],
                props["Session"],
                props["User"],
                props["Event"],
                props["Args"],
            };

            var line = string.Join(",", fields);
            output.WriteLine(line);
        }
    }

    private class EventLogIdProvider : Serilog.Sinks.EventLog.IEventIdProvider
    {
        /// <summary>
        /// Every event is given ID 0, whatever its level or content.
        /// </summary>
        public ushort ComputeEventId(LogEvent logEvent)
        {
            ushort eventId = 0;

            return eventId;
        }
    }

    #endregion
}
