using System;
using System.Threading;

/// <summary>
/// A value that owns the pooled array behind it: Dispose hands the array back to the pool it was
/// rented from, once. The value must not be used after Dispose.
/// </summary>
internal sealed class OwnedSegment<T> : IDisposable
{
    private Action _release;

    public OwnedSegment(T value, Action release)
    {
        Value = value;
        _release = release;
    }

    public T Value { get; }

    public void Dispose()
    {
        var release = Interlocked.Exchange(ref _release, null);
        if (release != null)
            release();
    }
}
