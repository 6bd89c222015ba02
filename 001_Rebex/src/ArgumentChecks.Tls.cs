using System;

internal static partial class ArgumentChecks
{
	/// <summary>
	/// The exception for an argument outside its valid range, for the caller to throw (the names
	/// that the TLS, ZIP and buffer classes use).
	/// </summary>
	internal static ArgumentOutOfRangeException CreateArgumentOutOfRangeException(string paramName, object actualValue, string message)
		=> new ArgumentOutOfRangeException(paramName, actualValue, message);
}
