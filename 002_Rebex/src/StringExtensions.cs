/// <summary>
/// Maps null or empty strings, or also whitespace-only ones, to null, and returns other strings
/// unchanged.
/// </summary>
internal static class StringExtensions
{
	public static string NullIfEmpty(this string s)
	{
		return string.IsNullOrEmpty(s) ? null : s;
	}

	public static string NullIfWhiteSpace(this string s)
	{
		return string.IsNullOrWhiteSpace(s) ? null : s;
	}
}
