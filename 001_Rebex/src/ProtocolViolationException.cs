using System;

/// <summary>
/// The peer broke the order or framing of the protocol; carries the alert to send back, if any.
/// </summary>
internal class ProtocolViolationException : TlsProtocolException
{
	private readonly Optional<Alert> alert;

	public ProtocolViolationException(string message)
		: this(message, Optional<Alert>.None)
	{
	}

	public ProtocolViolationException(string message, Optional<Alert> alert)
		: base(message)
	{
		this.alert = alert ?? Optional<Alert>.None;
	}

	public ProtocolViolationException(string message, Exception innerException)
		: base(message, innerException)
	{
		alert = Optional<Alert>.None;
	}

	/// <summary>A failure of the given kind (a timeout...).</summary>
	public ProtocolViolationException(string message, Exception innerException, ErrorKind kind)
		: this(message, innerException)
	{
		Kind = kind;
	}

	public Optional<Alert> Alert => alert;

	public ErrorKind Kind { get; }
}
