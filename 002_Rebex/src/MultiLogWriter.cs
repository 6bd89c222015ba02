/*
 * Fans each log call out to a list of writers copied at construction, so one Rebex logger can feed
 * several sinks. The combined Level starts as the lowest writer level, and setting it afterwards
 * overwrites every writer's own level. Dispose is passed on only to writers that implement
 * IDisposable.
 */
using System;
using System.Collections.Generic;
using Rebex;

#nullable enable

internal class MultiLogWriter : Rebex.ILogWriter, IDisposable
{
    private readonly List<ILogWriter> _writers;
    private LogLevel _level;

    public LogLevel Level
    {
        get => _level;

        set
        {
            _level = value;

            // Replaces any level a writer had before, even one lower than the new value.
            foreach (var writer in _writers)
                writer.Level = _level;
        }
    }

    /// <summary>
    /// A null element fails with InvalidOperationException after the list is copied, not with
    /// ArgumentNullException.
    /// </summary>
    public MultiLogWriter(IEnumerable<ILogWriter> writers)
    {
        if (writers == null)
            throw new ArgumentNullException(nameof(writers), "At least one writer is required.");

        // The sequence is enumerated once, for this copy; the loop below works on the stored
        // writers.
        _writers = new List<ILogWriter>(writers);
        _level = LogLevel.Off;

        foreach (var writer in _writers)
        {
            if (writer == null)
                throw new InvalidOperationException("One of the supplied writers is null.");

            // Keeps the smallest level by enum order; with no writers, _level stays Off.
            if (writer.Level < _level)
                _level = writer.Level;
        }
    }

    public MultiLogWriter(params ILogWriter[] writers)
        : this((IEnumerable<ILogWriter>)writers)
    {
        // no-op
    }

    public void Write(LogLevel level, Type objectType, int objectHashCode, string objectDescription, string message)
    {
        foreach (var writer in _writers)
            writer.Write(level, objectType, objectHashCode, objectDescription, message);
    }

    public void WriteBytes(LogLevel level, Type objectType, int objectHashCode, string objectDescription, string message, byte[] buffer, int offset, int count)
    {
        foreach (var writer in _writers)
            writer.Write(level, objectType, objectHashCode, objectDescription, message, buffer, offset, count);
    }

    /// <summary>
    /// The buffer overload of the interface routes to WriteBytes, which calls that same overload on
    /// each writer.
    /// </summary>
    void ILogWriter.Write(LogLevel level, Type objectType, int objectHashCode, string objectDescription, string message, byte[] buffer, int offset, int count)
        => WriteBytes(level, objectType, objectHashCode, objectDescription, message, buffer, offset, count);

    /// <summary>
    /// Writers are disposed in the order they were supplied.
    /// </summary>
    public void Dispose()
    {
        foreach (var writer in _writers)
        {
            if (writer is IDisposable disposable)
                disposable.Dispose();
        }
    }
}
