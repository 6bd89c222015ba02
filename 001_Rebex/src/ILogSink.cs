using Rebex;

/// <summary>
/// A sink of text and binary log messages.
/// </summary>
internal interface ILogSink
{
    /// <summary>
    /// Gets the log level of the logger.
    /// </summary>
    /// <value>One of members of the <see cref="LogLevel"/>.</value>
    LogLevel Level { get; }

    /// <summary>
    /// Writes a text message to the log.
    /// </summary>
    /// <param name="messageLevel">The level of logging.</param>
    /// <param name="sender">Object that sent the message.</param>
    /// <param name="text">Log message.</param>
    void Write(LogLevel messageLevel, string sender, string text);

    /// <summary>
    /// Writes a binary message to the log.
    /// </summary>
    /// <param name="messageLevel">The level of logging.</param>
    /// <param name="sender">Object that sent the message.</param>
    /// <param name="title">Log message title.</param>
    /// <param name="buffer">Array of bytes to be written to the log.</param>
    /// <param name="offset">Position in the array to start logging at.</param>
    /// <param name="count">Number of bytes to be logged.</param>
    void WriteBinary(LogLevel messageLevel, string sender, string title, byte[] buffer, int offset, int count);
}
