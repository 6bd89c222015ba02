using System;

namespace Rebex
{
    /// <summary>
    /// Receives the log entries of a component: a level, the component's type and instance id, an
    /// area and the message, optionally with a block of data.
    /// </summary>
    public interface ILogWriter
    {
        LogLevel Level { get; set; }

        void Write(LogLevel level, Type objectType, int objectId, string area, string message);

        void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length);
    }
}
