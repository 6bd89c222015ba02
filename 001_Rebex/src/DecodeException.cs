using System;

/// <summary>
/// Raised when the bytes of a TLS message or extension cannot be decoded (the decode_error alert of
/// RFC 8446 section 6.2).
/// </summary>
internal class DecodeException : Exception
{
	public DecodeException(string message) : base(message)
	{
	}

	public DecodeException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
