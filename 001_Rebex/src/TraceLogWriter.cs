using System;
using System.Diagnostics;
using Rebex;

/// <summary>
/// Writes log information to the <b>System.Diagnostics.Trace</b>.
/// </summary>
internal class TraceLogWriter : LogWriterBase
{
    private bool m_disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="TraceLogWriter"/> class.
    /// </summary>
    public TraceLogWriter()
        : this(LogLevel.Info)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TraceLogWriter"/> class.
    /// </summary>
    /// <param name="level">The logging level.</param>
    public TraceLogWriter(LogLevel level)
    {
        // The default constructor passes Info, so a writer built without arguments uses that
        // level.
        Level = level;
    }

    /// <summary>
    /// Indicates the object has been disposed.
    /// </summary>
    protected override bool IsDisposed
    {
        get { return m_disposed; }
    }

    /// <summary>
    /// Releases the unmanaged resources used by the <see cref="TraceLogWriter"/>
    /// and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing">
    /// <b>true</b> to release both managed and unmanaged resources; <b>false</b> to release only unmanaged resources.
    /// </param>
    protected override void Dispose(bool disposing)
    {
        // Repeated Dispose calls return here, so Trace is flushed and the base is disposed only
        // once.
        if (m_disposed)
        {
            return;
        }
        // Flushing first writes out buffered trace output while the base writer is still usable.
        Trace.Flush();
        base.Dispose(disposing);
        // Set only after the base dispose finishes, so an exception there leaves the writer still
        // counted as not disposed.
        m_disposed = true;
    }

    /// <summary>
    /// Writes a message.
    /// </summary>
    /// <param name="message">A message.</param>
    protected override void WriteMessage(string message)
    {
        if (IsDisposed)
        {
            // After Dispose, writing throws instead of sending output to Trace.
            throw new ObjectDisposedException(GetType().Name);
        }

        Trace.Write(message);
    }
}
