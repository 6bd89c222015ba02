using System;
using System.Globalization;

/// <summary>
/// Formats messages with the invariant culture, so they read the same on every machine.
/// </summary>
internal static partial class StringFormatter
{
	internal static string Format(string format, params object[] args)
		=> string.Format(CultureInfo.InvariantCulture, format, args);
}
