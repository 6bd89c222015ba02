using System;

/// <summary>
/// Creates <see cref="OwnedSegment{T}"/> values over rented arrays.
/// </summary>
internal static class OwnedSegments
{
    /// <summary>
    /// The segment [offset, offset + count) of a rented array; disposing the result returns the
    /// whole array to the pool.
    /// </summary>
    public static OwnedSegment<ArraySegment<T>> Create<T>(T[] array, int offset, int count, ArrayPool<T> pool)
    {
        return new OwnedSegment<ArraySegment<T>>(new ArraySegment<T>(array, offset, count), () => pool.Return(array));
    }
}
