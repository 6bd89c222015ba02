using System;
using Rebex;

/// <summary>
/// Writes to an <see cref="ILogSink"/> (which may be null: then nothing is written). A message is
/// written when its level is at least the sink's level; its text is formatted (or made) only then.
/// </summary>
internal static class LogHelper
{
	public static bool IsEnabled(ILogSink log, LogLevel level) => log != null && level >= log.Level;

	public static void Write(ILogSink log, LogLevel level, string area, string format, params object[] args)
	{
		if (!IsEnabled(log, level)) return;
		log.Write(level, area, args == null || args.Length == 0 ? format : StringFormatter.Format(format, args));
	}

	public static void WriteFormat(ILogSink log, LogLevel level, string area, string format, params object[] args) => Write(log, level, area, format, args);

	/// <summary>Writes the message the function makes; the function runs only when the level is enabled.</summary>
	public static void WriteDeferred(ILogSink log, LogLevel level, string area, Func<string> message)
	{
		if (message == null) throw new ArgumentNullException(nameof(message));
		if (!IsEnabled(log, level)) return;
		log.Write(level, area, message());
	}

	public static void WriteBinary(ILogSink log, LogLevel level, string area, string title, Segment<byte> data)
	{
		if (!IsEnabled(log, level)) return;
		log.WriteBinary(level, area, title, data.Array, data.Offset, data.Count);
	}
}
