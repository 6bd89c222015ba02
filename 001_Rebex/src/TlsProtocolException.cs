using System;

/// <summary>
/// A peer broke a rule of the TLS protocol: a value not defined, a message or extension not allowed
/// where it stands, a length that does not fit.
/// </summary>
internal class TlsProtocolException : Rebex.Net.TlsException
{
	public TlsProtocolException(string message)
		: base(message)
	{
	}

	public TlsProtocolException(string message, Exception innerException)
		: base(message, innerException)
	{
	}
}
