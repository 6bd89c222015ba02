using System;

/// <summary>
/// A licence does not allow what was asked for.
/// </summary>
internal class LicenseException : Exception
{
	public LicenseException(string message) : base(message)
	{
	}
}
