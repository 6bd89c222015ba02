using Rebex;
using System;

/// <summary>
/// Custom console log writer.
/// </summary>
internal class ConsoleLogger : LogWriterBase
{
    // object for console locking to prevent interlacing of output lines from several threads
    private static readonly object consoleLock = new object();

    /// <summary>
    /// Per-instance lock serialising Write calls so currentLogLevel is not overwritten by another
    /// thread mid-record; consoleLock additionally serialises all instances' console output.
    /// </summary>
    private readonly object syncLock;
    private LogLevel currentLogLevel;
    private bool colorize;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConsoleLogger" /> class.
    /// </summary>
    public ConsoleLogger()
        : this(LogLevel.Info)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConsoleLogger" /> class, receiving the current log level.
    /// </summary>
    /// <param name="logLevel">If specified, only messages with this or higher severity are written.</param>
    public ConsoleLogger(LogLevel logLevel)
    {
        Level = logLevel;
        this.syncLock = new object();
        // Colour is on unless NOCOLOR is set; any value, even empty, turns it off.
        this.ColorEnabled = Environment.GetEnvironmentVariable("NOCOLOR") == null;
    }

    /// <summary>
    /// Enables or disables console colorization.
    /// </summary>
    public bool ColorEnabled
    {
        get { return colorize; }
        set { colorize = value; }
    }

    /// <summary>
    /// Writes a log record if its severity is at or above the current log level.
    /// </summary>
    public override void Write(LogLevel severity, Type caller, int level, string area, string message)
    {
        // Off is rejected on its own, so a record marked Off is never written even when Level
        // would let it through.
        if (severity < Level || severity == LogLevel.Off)
            return;

        // Note: This outer locking can be omitted if no parallel actions will use Log class, modify as needed depending on your needs.
        lock (syncLock)
        {
            // store current log level so it can be used in output function
            currentLogLevel = severity;
            try
            {
                // The base class formats the record and calls WriteMessage on this thread, so
                // currentLogLevel still holds this record's severity when the colour is picked.
                base.Write(severity, caller, level, area, message);
            }
            finally
            {
                // Reset in finally so a throwing base call does not leave a stale severity for a
                // later WriteMessage.
                currentLogLevel = LogLevel.Info;
            }
        }
    }

    /// <summary>
    /// Writes a log record with related data, if its severity is at or above the current log level.
    /// </summary>
    public override void Write(LogLevel severity, Type caller, int level, string area, string message, byte[] data, int index, int count)
    {
        if (severity < Level || severity == LogLevel.Off)
            return;

        // Note: This outer locking can be omitted if no parallel actions will use Log class, modify as needed depending on your needs.
        lock (syncLock)
        {
            // store current log level so it can be used in output function
            currentLogLevel = severity;
            try
            {
                base.Write(severity, caller, level, area, message, data, index, count);
            }
            finally
            {
                currentLogLevel = LogLevel.Info;
            }
        }
    }

    /// <summary>
    /// Outputs the a log line to console.
    /// </summary>
    protected override void WriteMessage(string line)
    {
        // lock used to prevent interlacing of the lines in the log file from multiple threads
        lock (consoleLock)
        {
            // On Mono the line is written without colour and without touching ForegroundColor.
            if (ArgumentValidator.IsMono)
            {
                // mono version
                Console.Write(line);
                return;
            }

            bool colorEnabled = this.ColorEnabled;
            // Captured before any change so the previous colour can be put back after the write.
            ConsoleColor oldColor = Console.ForegroundColor;
            try
            {
                if (colorEnabled)
                {
                    ConsoleColor newColor;
                    switch (currentLogLevel)
                    {
                        case LogLevel.Verbose:
                            newColor = ConsoleColor.DarkGreen;
                            break;
                        case LogLevel.Debug:
                            newColor = ConsoleColor.Gray;
                            break;
                        case LogLevel.Info:
                            newColor = ConsoleColor.White;
                            break;
                        case LogLevel.Error:
                            newColor = ConsoleColor.Red;
                            break;
                        // Severities without their own case, such as Off, fall back to Gray.
                        default:
                            newColor = ConsoleColor.Gray;
                            break;
                    }

                    Console.ForegroundColor = newColor;
                }

                Console.Write(line);
            }
            finally
            {
                // Uses the local copy, so the restore matches the colour change above even if
                // ColorEnabled is switched meanwhile.
                if (colorEnabled)
                {
                    Console.ForegroundColor = oldColor;
                }
            }
        }
    }
}
