using System;

internal static partial class ArgumentChecks
{
	/// <summary>
	/// The exception for an argument outside its valid range, for the caller to throw.
	/// </summary>
	internal static ArgumentOutOfRangeException ArgumentOutOfRange(string paramName, object actualValue, string message)
	{
		return new ArgumentOutOfRangeException(paramName, actualValue, message);
	}

	internal static ArgumentOutOfRangeException OutOfRange(string paramName, object actualValue, string message) => ArgumentOutOfRange(paramName, actualValue, message);

	internal static ArgumentOutOfRangeException CreateOutOfRangeException(string paramName, object actualValue, string message) => ArgumentOutOfRange(paramName, actualValue, message);
}
