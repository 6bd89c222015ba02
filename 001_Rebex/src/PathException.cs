/*
 * Wraps an inner exception, reusing its message when no other message is supplied.
 */
using System;

internal class PathException : Exception
{
    public PathException(Exception inner)
        : this(inner.Message, inner)
    {
    }

    public PathException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
