using System;
using System.IO;

/// <summary>
/// Writes binary data as the Base64 lines of a PEM body (RFC 7468): 64 characters a line.
/// </summary>
internal static class Base64Writer
{
	private const int LineLength = 64;

	public static void WriteLines(TextWriter writer, byte[] data)
	{
		string text = Convert.ToBase64String(data);
		for (int i = 0; i < text.Length; i += LineLength)
			writer.WriteLine(text.Substring(i, Math.Min(LineLength, text.Length - i)));
	}
}
