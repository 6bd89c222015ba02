using System;

/// <summary>
/// Contains auxiliary methods for the data flow log.
/// </summary>
internal static class LogWriterFactory
{
	/// <summary>
	/// Returns the action that is executed when an object to be logged is passed to the data flow log.
	/// </summary>
	/// <param name="log">Logger service.</param>
	/// <returns>Returns the Action that is executed when an object to be logged is passed to the data flow log.</returns>
	/// <exception cref="T:System.ArgumentNullException">Thrown when <paramref name="log" /> is null.</exception>
	public static Action<object, CallOptions> CreateLogWriter(ILogSink log)
	{
		if (log == null)
		{
			throw new ArgumentNullException("log");
		}
		return delegate(object transformedObject, CallOptions requestContext)
		{
			if (log.Level != Rebex.LogLevel.Off)
			{
				// The log level is left at its default value and the text is built lazily, so
				// formatting only runs when the entry is written.
				LogHelper.WriteDeferred(log, default(Rebex.LogLevel), "TLS", () => StringFormatter.Format("Connection Id: {0}; Request Id: {1}; Transformed Object: {2}.", requestContext.ConnectionId, requestContext.Request.Id, ObjectExtensions.ToDisplayString(transformedObject)));
				// The data flow history is added only when the request context asks for it.
				if (requestContext.DataFlowHistoryEnabled)
				{
					LogHelper.WriteDeferred(log, default(Rebex.LogLevel), "TLS", () => StringFormatter.Format("Data flow history:\n{0}", requestContext.FormatHistory()));
				}
			}
		};
	}
}
