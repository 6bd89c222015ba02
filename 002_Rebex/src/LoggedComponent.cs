/*
 * Base class for components that log through their own ArchiveLogger. Each instance takes a
 * process-wide id from a shared counter and passes that id, its runtime type and the current
 * static DefaultLogWriter to its logger at construction. Changing DefaultLogWriter therefore
 * affects only components created afterward. The logging helpers all forward to Logger2, and the
 * property bag exposes only the LogSensitiveData switch.
 */
using System;
using System.Threading;
using Rebex;

internal abstract class LoggedComponent : ILogSource, IPropertyBag
{
	private string title;
	private string description;
	private int order;
	private SortOrder sortOrder;
	/// <summary>
	/// Shared by every subclass and incremented atomically, so ids are unique across threads and
	/// the first one is 1.
	/// </summary>
	private static int instanceCounter;
	private readonly int instanceId;
	private readonly ArchiveLogger logger;
	private static ILogWriter defaultLogWriter;
	private const string LogSensitiveDataOption = "LogSensitiveData";

	public abstract bool IsSecureChannel { get; }

	public abstract bool IsConnected { get; }

	internal ArchiveLogger Logger2
	{
		get { return logger; }
	}

	public static ILogWriter DefaultLogWriter
	{
		get { return defaultLogWriter; }
		set { defaultLogWriter = value; }
	}

	public virtual string Title
	{
		get { return title; }
		protected set { title = value; }
	}

	public virtual string Description
	{
		get { return description; }
		protected set { description = value; }
	}

	public virtual int Order
	{
		get { return order; }
		protected set { order = value; }
	}

	public virtual ILogWriter Logger
	{
		get { return logger.Writer; }
		set { logger.Writer = value; }
	}

	protected internal int InstanceId
	{
		get { return instanceId; }
	}

	internal void SetAlgorithm(Algorithm algorithm)
	{
		// LogMessage passes this value on; until SetAlgorithm runs it holds the enum's default.
		sortOrder = AlgorithmResolver.Resolve(algorithm);
	}

	internal void LogMessage(Algorithm algorithm)
	{
		LogHelper.LogAlgorithm(Logger, algorithm, sortOrder, GetType(), InstanceId);
	}

	protected LoggedComponent()
	{
		instanceId = Interlocked.Increment(ref instanceCounter);
		// GetType returns the most-derived type, so log entries name the subclass.
		logger = new ArchiveLogger(GetType(), instanceId, DefaultLogWriter);
	}

	internal void Log(LogLevel level, string area, string message)
	{
		Logger2.Write(level, area, message);
	}

	internal void LogFormat(LogLevel level, string area, string format, params object[] args)
	{
		LogWriter.WriteFormat(Logger2, level, area, format, args);
	}

	internal void LogData(LogLevel level, string area, string message, byte[] data, int offset, int count)
	{
		Logger2.Write(level, area, message, data, offset, count);
	}

	object IPropertyBag.GetValue(string name)
	{
		// Any name other than this exact ordinal match throws.
		if (name == LogSensitiveDataOption)
			return Logger2.LogSensitiveData;

		throw new InvalidOperationException("Unsupported option.");
	}

	void IPropertyBag.SetValue(string name, object value)
	{
		if (name == LogSensitiveDataOption)
		{
			// Throws if the value is not a boxed bool, including null.
			Logger2.LogSensitiveData = (bool)value;
			return;
		}

		throw new InvalidOperationException("Unsupported option.");
	}
}
