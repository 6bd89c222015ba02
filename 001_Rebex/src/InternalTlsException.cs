using System;
using System.Runtime.Serialization;

/// <summary>
/// A failure inside the TLS data flow. It reports the alert the connection fails with (Alert): a
/// fatal internal_error unless a subclass reports another code (a protocol downgrade sends none).
/// </summary>
internal class InternalTlsException : Exception
{
	public InternalTlsException(string message)
		: base(message)
	{
	}

	public InternalTlsException(string message, Exception innerException)
		: base(message, innerException)
	{
	}

	protected InternalTlsException(SerializationInfo info, StreamingContext context)
#pragma warning disable SYSLIB0051
		: base(info, context)
#pragma warning restore SYSLIB0051
	{
	}

	public virtual AlertDescription2 AlertCode => AlertDescription2.InternalError;

	/// <summary>The alert to send for this failure, if any.</summary>
	public Optional<Alert> Alert
		=> AlertCode == AlertDescription2.ProtocolDowngrade
			? Optional<Alert>.None
			: new Alert(AlertLevel2.Fatal, (AlertDescription3)(byte)AlertCode);

	/// <summary>The exception as an internal TLS failure: itself if it is one, else one that wraps it.</summary>
	public static InternalTlsException Wrap(Exception exception)
	{
		if (exception == null) throw new ArgumentNullException(nameof(exception));
		return exception as InternalTlsException ?? new InternalTlsException(exception.Message, exception);
	}

	/// <summary>
	/// The exception a caller waiting on the channel gets: the single inner exception of an
	/// aggregate, cancellation and disposal as they are, anything else as an internal TLS failure.
	/// </summary>
	public static Exception Convert(Exception exception)
	{
		if (exception == null) throw new ArgumentNullException(nameof(exception));
		if (exception is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
			return Convert(aggregate.InnerExceptions[0]);
		if (exception is OperationCanceledException || exception is ObjectDisposedException)
			return exception;
		return Wrap(exception);
	}
}
