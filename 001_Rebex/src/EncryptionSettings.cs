using System;
using Rebex;

/// <summary>
/// A log sink that writes the messages of one object (its type and instance id) to an <see cref="ILogWriter"/>;
/// without a writer, nothing is logged.
/// </summary>
internal class EncryptionSettings : ILogSink
{
	/// <summary>
	/// A sink that logs nothing.
	/// </summary>
	public static readonly EncryptionSettings Default = new EncryptionSettings(typeof(EncryptionSettings), 0, null);

	private readonly Type objectType;
	private readonly int objectId;

	public EncryptionSettings(Type objectType, int objectId, ILogWriter logWriter)
	{
		this.objectType = objectType;
		this.objectId = objectId;
		LogWriter = logWriter;
	}

	public ILogWriter LogWriter { get; set; }

	public LogLevel Level
	{
		get { return LogWriter == null ? LogLevel.Off : LogWriter.Level; }
	}

	public void Write(LogLevel level, string area, string message)
	{
		ILogWriter writer = LogWriter;
		if (writer != null && level >= writer.Level)
			writer.Write(level, objectType, objectId, area, message);
	}

	public void Write(LogLevel level, string area, string message, byte[] buffer, int offset, int count)
	{
		ILogWriter writer = LogWriter;
		if (writer != null && level >= writer.Level)
			writer.Write(level, objectType, objectId, area, message, buffer, offset, count);
	}

	void ILogSink.Write(LogLevel messageLevel, string sender, string text)
	{
		Write(messageLevel, sender, text);
	}

	void ILogSink.WriteBinary(LogLevel messageLevel, string sender, string title, byte[] buffer, int offset, int count)
	{
		Write(messageLevel, sender, title, buffer, offset, count);
	}
}
