/*
 * Wraps a caught exception as a scan error, keeping its cause.
 */
using System;

internal class ScanException : System.Exception
{
	/// <summary>
	/// Reuses the inner message, so inner must not be null.
	/// </summary>
	public ScanException(System.Exception inner) : this(inner.Message, inner)
	{
	}

	public ScanException(string message, System.Exception inner) : base(message, inner)
	{
	}
}
