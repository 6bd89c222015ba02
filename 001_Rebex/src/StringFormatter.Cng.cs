using System.Globalization;

internal static partial class StringFormatter
{
	/// <summary>
	/// The parts joined without separators.
	/// </summary>
	internal static string Concat(string[] parts)
	{
		return string.Concat(parts);
	}

	/// <summary>
	/// The values' invariant-culture text joined without separators (e.g. "rsa" and 2048 give
	/// "rsa2048").
	/// </summary>
	internal static string ConcatInvariant(object[] values)
	{
		var parts = new string[values.Length];
		for (int i = 0; i < values.Length; i++)
			parts[i] = System.Convert.ToString(values[i], CultureInfo.InvariantCulture);
		return string.Concat(parts);
	}
}
