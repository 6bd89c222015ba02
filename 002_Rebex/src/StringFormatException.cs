/*
 * Exception that QuotedSpan throws when a data string has malformed quotes, such as unclosed ones.
 */
using System;

internal class StringFormatException : Exception
{
    public StringFormatException(string message)
        : base(message)
    {
    }

    public StringFormatException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
