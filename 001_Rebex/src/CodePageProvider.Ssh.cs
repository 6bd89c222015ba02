using System.Text;

internal static partial class CodePageProvider
{
	/// <summary>
	/// The encoding of text without a configured one: UTF-8 without a byte order mark.
	/// </summary>
	internal static Encoding Default
	{
		get { return new UTF8Encoding(false); }
	}

	/// <summary>
	/// US-ASCII, the encoding of the TLS host names and protocol names.
	/// </summary>
	internal static Encoding Ascii
	{
		get { return Encoding.ASCII; }
	}

	internal static Encoding GetEncoding(string name)
	{
		return Encoding.GetEncoding(name);
	}

	internal static string GetString(Encoding encoding, byte[] bytes, int offset, int count)
	{
		return encoding.GetString(bytes, offset, count);
	}
}
