internal static partial class StringFormatter
{
	/// <summary>
	/// Lowers only the ASCII letters A to Z; every other character is returned as it is.
	/// </summary>
	internal static char ToLowerAscii(char c)
	{
		return c >= 'A' && c <= 'Z' ? (char)(c + ('a' - 'A')) : c;
	}

	/// <summary>
	/// The bytes as lower-case hexadecimal text, two digits a byte.
	/// </summary>
	internal static string ToHexStringLower(byte[] data)
	{
		return System.Convert.ToHexString(data).ToLowerInvariant();
	}

	internal static bool IsEmptyOrWhiteSpace(string value)
	{
		return value.Trim().Length == 0;
	}
}
