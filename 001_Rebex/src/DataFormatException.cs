/*
 * Defines an exception for malformed data and a span type that finds double-quoted regions in a
 * string, treating a quote preceded by a backslash or followed by another quote as part of the
 * text. FindQuotedSpan locates an opening quote and then its closing quote, and NextSpan resumes
 * the search just past the current closing quote.
 */
using System;

internal class DataFormatException : Exception
{
	public DataFormatException(string message) : base(message)
	{
	}

	public DataFormatException(string message, Exception innerException) : base(message, innerException)
	{
	}
}

internal class TextSpan
{
	int start;
	int end;

	public static TextSpan FindQuotedSpan(string data, int position)
	{
		var index = FindQuote(data, position);
		if (index < 0)
			return null;

		var span = new TextSpan();
		span.start = index;
		span.end = FindQuote(data, index + 1);
		// With no closing quote, FindQuote returns -1, so this test fails and the method throws.
		if (span.end > span.start)
			return span;

		throw new DataFormatException("Provided data string is not in correct format, unclosed string quotes found.");
	}

	private static int FindQuote(string value, int index)
	{
		if (index >= value.Length)
			return -1;

		var i = index;
		do
		{
			i = value.IndexOf('"', i);
			// A quote at index 0 is accepted without the escape or doubling checks.
			if (i < 0 || i == 0)
				return i;

			if (i == value.Length - 1 && !IsEscaped(value, i))
				return i;

			if (!IsDoubledQuote(value, i) && !IsEscaped(value, i))
				return i;

			// An escaped quote is skipped by one character and a doubled pair by two, so in a""b
			// found at index 1 the search resumes at index 3.
			if (IsEscaped(value, i))
				i++;
			else if (IsDoubledQuote(value, i))
				i += 2;
			else
				throw new DataFormatException("This is ");
		}
		while (i < value.Length);

		return -1;
	}

	private static bool IsEscaped(string value, int position)
	{
		var index = position - 1;
		if (index >= 0)
			return value[index] == '\\';

		return false;
	}

	private static bool IsDoubledQuote(string value, int position)
	{
		var index = position + 1;
		if (index < value.Length)
			return value[index] == '"';

		return false;
	}

	public bool Contains(int position)
	{
		// Both ends are inclusive, so the two quote characters count as inside the span.
		if (start <= position)
			return position <= end;

		return false;
	}

	public bool EndsBefore(int position) => end < position;

	public TextSpan NextSpan(string data) => FindQuotedSpan(data, end + 1);
}
