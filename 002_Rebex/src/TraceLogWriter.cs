using System;
using Rebex;

#nullable enable

/// <summary>
/// Writes trace messages to the <c>Trace</c> listener.
/// </summary>
internal class TraceLogWriter : LogHelper
{
    private bool _disposed;

    /// <summary>
    /// Gets a value indicating whether the instance has been disposed.
    /// </summary>
    protected override bool IsDisposed => _disposed;

    /// <summary>
    /// Initializes the new instance of <see cref="TraceLogWriter" />, writing the messages whose level
    /// is <see cref="LogLevel.Info" /> or higher.
    /// </summary>
    public TraceLogWriter()
        : this(LogLevel.Info)
    {
        // no-op
    }

    /// <summary>
    /// Initializes the new instance of <see cref="TraceLogWriter" />, writing the messages whose level
    /// is the same or higher than the specified value.
    /// </summary>
    /// <param name="level">The level controlling which messages will be written.</param>
    public TraceLogWriter(LogLevel level) => Level = level;

    /// <summary>
    /// Releases the unmanaged resources and disposes the managed resources used by the instance.
    /// </summary>
    /// <param name="disposing">A value indicating whether to dispose managed resources or not.</param>
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        // Flushes before marking disposed so that text already buffered by trace listeners is not
        // lost. A second call returns early and never flushes again.
        System.Diagnostics.Trace.Flush();
        base.Dispose(disposing);

        _disposed = true;
    }

    /// <summary>
    /// Writes an entry to the trace listeners.
    /// </summary>
    /// <param name="text">The entry text.</param>
    protected override void Write(string text)
    {
        // Writing after disposal throws rather than silently dropping the text.
        if (IsDisposed)
            throw new ObjectDisposedException(GetType().Name);

        // Uses Write, not WriteLine, so any line break must already be part of the text.
        System.Diagnostics.Trace.Write(text);
    }
}
