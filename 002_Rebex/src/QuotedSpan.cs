using System;

internal class QuotedSpan
{
    int _start;
    int _end;

    /// <summary>
    /// Returns null when no opening quote follows start. It throws when the opening quote has no
    /// closing quote.
    /// </summary>
    public static QuotedSpan Parse(string str, int start)
    {
        int idx;
        QuotedSpan ret;

        idx = FindQuote(str, start);
        if (idx < 0)
            return null;

        ret = new QuotedSpan();

        ret._start = idx;
        ret._end = FindQuote(str, idx + 1);

        // A missing closing quote makes FindQuote return -1, which is always below _start.
        if (ret._end <= ret._start)
            throw new StringFormatException("Provided data string is not in correct format, unclosed string quotes found.");

        return ret;
    }

    /// <summary>
    /// Returns the index of the next quote that is not backslash-escaped and not doubled, or -1.
    /// For a "x""y" b, a span opened at 2 ends at 7, because the pair at 4-5 is skipped. A bare ""
    /// is also skipped rather than opening an empty span.
    /// </summary>
    static int FindQuote(string str, int start)
    {
        int i = start;
        int l = str.Length; ;
        while (i < l)
        {
            int idx = str.IndexOf('\"', i);

            if (idx < 0)
                return idx;

            // A quote at index 0 always counts, even when it is doubled.
            if (idx == 0)
                return idx;

            if ((idx == str.Length - 1) && (false == IsEscaped(str, idx)))
                return idx;

            if (
                (false == IsEscaped(str, idx)) &&
                (false == IsFollowedByQuote(str, idx)))
                return idx;

            // skip this character
            if (true == IsEscaped(str, idx))
            {
                idx++;
                i = idx;
                continue;
            }

            if (IsFollowedByQuote(str, idx))
                idx += 2;
            else
                throw new StringFormatException("This is ");
            i = idx;
        }
        return -1;
    }

    /// <summary>
    /// Determines if character on specified position is an escape symbol
    /// (previous character is backslash).
    /// </summary>
    static bool IsEscaped(string str, int pos)
    {
        int i;

        i = pos - 1;
        if (i >= 0)
            return str[i] == '\\';
        return false;
    }

    static bool IsFollowedByQuote(string str, int pos)
    {
        int i;

        i = pos + 1;
        if (i < str.Length)
            return str[i] == '\"';
        return false;
    }

    /// <summary>
    /// Determines if the specified location "belongs" to the string in quotes.
    /// </summary>
    /// <param name="idx">Character position.</param>
    /// <returns>True if the specified location is part of the string in quotes.</returns>
    public bool Contains(int idx)
    {
        // Both quote positions count as inside the span.
        return _start <= idx && idx <= _end;
    }

    public bool EndsBefore(int idx)
    {
        return _end < idx;
    }

    public QuotedSpan ParseNext(string str)
    {
        // Searching resumes after the closing quote and returns null when no further span exists.
        return Parse(str, _end + 1);
    }
}
