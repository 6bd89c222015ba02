using System;
using System.Collections.Generic;
using Rebex;

/// <summary>
/// Logging writer that sends log information to multiple other writers.
/// </summary>
internal class LogWriterGroup : ILogWriter, IDisposable
{
    /// <summary>
    /// Writers are kept in the order given; every call below visits them in that order.
    /// </summary>
    private readonly List<ILogWriter> m_collection;
    private LogLevel m_level;

    /// <summary>
    /// Gets or sets the log level.
    /// </summary>
    public LogLevel Level
    {
        // This holds the lowest level of the member writers, so the group never reports a level
        // above what any member accepts.
        get { return m_level; }
        set
        {
            // Setting the level overwrites the level of every member, so members lose any
            // individual levels they had.
            m_level = value;

            foreach (var entry in m_collection)
            {
                entry.Level = m_level;
            }
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LogWriterGroup"/> class.
    /// </summary>
    /// <param name="writers">The collection of log writers.</param>
    public LogWriterGroup(IEnumerable<ILogWriter> writers)
    {
        if (writers == null)
        {
            throw new ArgumentNullException("writers", "At least one writer is required.");
        }

        // The writers are copied, so later changes to the caller's collection do not reach this
        // group.
        m_collection = new List<ILogWriter>(writers);

        // set default log level and ensure none of the writers is null
        m_level = LogLevel.Off;

        foreach (var writer in m_collection)
        {
            if (writer == null)
            {
                // A null member would otherwise fail only later, inside Write, WriteData or the
                // Level setter.
                throw new InvalidOperationException("One of the supplied writers is null.");
            }

            if (writer.Level < m_level)
            {
                m_level = writer.Level;
            }
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LogWriterGroup"/> class.
    /// </summary>
    /// <param name="writers">One or more log writers.</param>
    public LogWriterGroup(params ILogWriter[] writers)
        : this((IEnumerable<ILogWriter>)writers)
    {
    }    

    /// <summary>
    /// Writes the message.
    /// </summary>
    /// <param name="currentLevel">Current log level.</param>
    /// <param name="componentType">The type of instantiated component.</param>
    /// <param name="hashCode">The hash code of instantiated component.</param>
    /// <param name="methodName">Calling method name.</param>
    /// <param name="message">The message to show.</param>
    public void Write(LogLevel currentLevel, Type componentType, int hashCode, string methodName, string message)
    {
        // No level filtering happens here; each member gets every message and decides for itself.
        // An exception from one member stops delivery to the members after it.
        foreach (var entry in m_collection)
        {
            entry.Write(currentLevel, componentType, hashCode, methodName, message);
        }
    }


    /// <summary>
    /// Writes an event.
    /// </summary>
    /// <param name="currentLevel">Current log level.</param>
    /// <param name="componentType">The type of instantiated component.</param>
    /// <param name="hashCode">The hash code of instantiated component.</param>
    /// <param name="methodName">Calling method name.</param>
    /// <param name="message">The message to show.</param>
    /// <param name="data">The event data to use.</param>
    /// <param name="offset">The offset within the event data.</param>
    /// <param name="count">The data block size.</param>
    public void Write(LogLevel currentLevel, Type componentType, int hashCode, string methodName, string message, byte[] data, int offset, int count)
    {
        // Same as Write: the data block is passed to every member unchanged, and each member
        // checks offset and count itself.
        foreach (var entry in m_collection)
        {
            entry.Write(currentLevel, componentType, hashCode, methodName, message, data, offset, count);
        }
    }

    #region IDisposable Members

    public void Dispose()
    {
        // Only members that implement IDisposable are disposed. Each call disposes them again, so
        // they must tolerate repeated Dispose.
        foreach (var entry in m_collection)
        {
            var disposable = entry as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
    }

    #endregion
}
