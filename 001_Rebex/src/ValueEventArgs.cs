using System;

/// <summary>Event data that carries one value.</summary>
internal class ValueEventArgs<T> : EventArgs
{
    public ValueEventArgs(T value)
    {
        Value = value;
    }

    public T Value { get; }
}
