using System;

/// <summary>
/// The error side of an <see cref="AsyncResult{T}"/>: the TLS alert to report (if any), the
/// exception behind the error (if any), a message, and whether the error is final (it ends the
/// flow by itself, so no alert is sent for it). The static members make the errors of RFC 8446
/// section 6.2: a fatal alert with the given description and message.
/// </summary>
internal sealed class ErrorFactory
{
	public ErrorFactory(Optional<Alert> alert)
		: this(alert, Optional<Exception>.None, null, false)
	{
	}

	public ErrorFactory(Optional<Alert> alert, Optional<Exception> exception, bool isFinal)
		: this(alert, exception, null, isFinal)
	{
	}

	private ErrorFactory(Optional<Alert> alert, Optional<Exception> exception, string message, bool isFinal)
	{
		Alert = alert ?? Optional<Alert>.None;
		Exception = exception ?? Optional<Exception>.None;
		// Without a message of its own the error takes the exception's.
		Message = message ?? Exception.Match(e => e.Message, () => string.Empty);
		IsFinal = isFinal;
	}

	public Optional<Alert> Alert { get; }

	public Optional<Exception> Exception { get; }

	public string Message { get; }

	public bool IsFinal { get; }

	/// <summary>Data the failed step leaves behind (for example the bytes it did not use).</summary>
	public object Data { get; private set; }

	/// <summary>The same error carrying the given data.</summary>
	public ErrorFactory WithData(object data) => new ErrorFactory(Alert, Exception, Message, IsFinal) { Data = data };

	/// <summary>Whether the error still has to be reported (it is not final).</summary>
	public bool ShouldPropagate() => !IsFinal;

	public static ErrorFactory Create(Optional<Exception> exception) => new ErrorFactory(Optional<Alert>.None, exception, null, false);

	public static ErrorFactory FromException(Exception exception)
	{
		if (exception == null) throw new ArgumentNullException(nameof(exception));
		return Create(exception);
	}

	public static ErrorFactory InternalError(Optional<Exception> exception) => Fatal(AlertDescription3.InternalError, null, exception);

	public static ErrorFactory BadRecordMac(Exception exception) => Fatal(AlertDescription3.BadRecordMac, null, exception);

	public static ErrorFactory UnexpectedMessage(string message) => Fatal(AlertDescription3.UnexpectedMessage, message);

	public static ErrorFactory RecordOverflow(string message) => Fatal(AlertDescription3.RecordOverflow, message);

	public static ErrorFactory HandshakeFailure(string message) => Fatal(AlertDescription3.HandshakeFailure, message);

	public static ErrorFactory BadCertificate(string message) => Fatal(AlertDescription3.BadCertificate, message);

	public static ErrorFactory CertificateValidationFailed(string message) => Fatal(AlertDescription3.BadCertificate, message);

	/// <summary>A peer certificate was rejected: the alert its validation status maps to, with an exception carrying the details.</summary>
	public static ErrorFactory CertificateValidationFailed(string message, AlertDescription3 description, string details)
		=> Fatal(description, message, new TlsProtocolException(details ?? message));

	public static ErrorFactory IllegalParameter(string message) => Fatal(AlertDescription3.IllegalParameter, message);

	/// <summary>A handshake cryptographic check failed: a signature, a Finished message or a PSK binder.</summary>
	public static ErrorFactory DecryptError(string message) => Fatal(AlertDescription3.DecryptError, message);

	public static ErrorFactory MissingExtension(string message) => Fatal(AlertDescription3.MissingExtension, message);

	public static ErrorFactory UnsupportedExtension(string message) => Fatal(AlertDescription3.UnsupportedExtension, message);

	public static explicit operator ErrorFactory(Exception exception) => FromException(exception);

	public override string ToString() => StringFormatter.Format("Error - Alert: {0}, Exception: {1}, Message: {2}", new object[] { Alert, Exception, Message });

	private static ErrorFactory Fatal(AlertDescription3 description, string message, Optional<Exception> exception = null)
		=> new ErrorFactory(new Alert(AlertLevel2.Fatal, description), exception, message, false);
}
