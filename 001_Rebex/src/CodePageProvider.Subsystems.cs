using System;
using System.Text;

internal static partial class CodePageProvider
{
	/// <summary>
	/// True for the encodings the protocols name on their own: UTF-8, US-ASCII and ISO-8859-1.
	/// </summary>
	internal static bool IsKnown(Encoding encoding)
	{
		return encoding is UTF8Encoding || encoding.CodePage == 20127 || encoding.CodePage == 28591;
	}

	/// <summary>
	/// True when this platform can create the encoding from its code page.
	/// </summary>
	internal static bool IsSupported(Encoding encoding)
	{
		try
		{
			return Encoding.GetEncoding(encoding.CodePage) != null;
		}
		catch (ArgumentException)
		{
			return false;
		}
		catch (NotSupportedException)
		{
			return false;
		}
	}
}
