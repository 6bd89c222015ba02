using System.Globalization;

internal static partial class StringFormatter
{
	/// <summary>
	/// The invariant culture keeps numbers formatted the same under every locale.
	/// </summary>
	internal static string Invariant(string format, params object[] args)
		=> string.Format(CultureInfo.InvariantCulture, format, args);

	internal static string FormatString(string format, params object[] args)
		=> string.Format(CultureInfo.InvariantCulture, format, args);
}
