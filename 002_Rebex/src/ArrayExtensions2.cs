using System;

#nullable enable

/// <summary>
/// Provides the extension methods for the <see cref="Array" /> class.
/// </summary>
internal static class ArrayExtensions2
{
    /// <summary>
    /// Resizes the specified array.
    /// </summary>
    /// <typeparam name="T">The type of the array elements.</typeparam>
    /// <param name="array">The array to resize.</param>
    /// <param name="newSize">The new size of the array.</param>
    public static void Resize<T>(ref T[] array, int newSize) => Array.Resize(ref array, newSize);

    /// <summary>
    /// Annotates a zero-based one-dimensional <see cref="Array" /> for efficient memory copying.
    /// </summary>
    /// <typeparam name="T">The element type of the array.</typeparam>
    /// <param name="array">The array being queried.</param>
    /// <param name="offset">The start offset.</param>
    /// <returns>An instance of <see cref="DataBuffer{T}" />.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="array" /> is <c>null</c>.</exception>
    public static DataBuffer<T> FromOffset<T>(this T[] array, int offset)
    {
        // Only the array is checked here. Validating the offset is left to the DataBuffer
        // constructor.
        if (array == null)
            throw new ArgumentNullException(nameof(array));

        return new DataBuffer<T>(array, offset);
    }

    /// <summary>
    /// Annotates a zero-based one-dimensional <see cref="Array" /> for efficient memory copying.
    /// </summary>
    /// <typeparam name="T">The element type of the array.</typeparam>
    /// <param name="array">The array being queried.</param>
    /// <returns>An instance of <see cref="DataBuffer{T}" />.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="array" /> is <c>null</c>.</exception>
    public static DataBuffer<T> AsSegment<T>(this T[] array)
    {
        if (array == null)
            throw new ArgumentNullException(nameof(array));

        return new DataBuffer<T>(array);
    }

    /// <summary>
    /// Annotates a zero-based one-dimensional <see cref="Array" /> for efficient memory copying.
    /// </summary>
    /// <typeparam name="T">The element type of the array.</typeparam>
    /// <param name="array">The array being queried.</param>
    /// <param name="offset">The start offset.</param>
    /// <param name="count">The length of the buffer.</param>
    /// <returns>An instance of <see cref="DataBuffer{T}" />.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="array" /> is <c>null</c>.</exception>
    public static DataBuffer<T> Slice<T>(this T[] array, int offset, int count)
    {
        // Offset and count are passed through unchecked, so their range rules are whatever
        // DataBuffer enforces.
        if (array == null)
            throw new ArgumentNullException(nameof(array));

        return new DataBuffer<T>(array, offset, count);
    }

    /// <summary>
    /// Searches the specified array for the first occurrence of any one of the specified values.
    /// </summary>
    /// <typeparam name="T">The element type of the array.</typeparam>
    /// <param name="array">The array being queried.</param>
    /// <param name="values">The array of arguments.</param>
    /// <returns>The zero-based index of the first match within the entire array, if found; otherwise, <c>-1</c>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="array" /> or <paramref name="values" /> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException"><paramref name="values" /> is empty.</exception>
    public static int IndexOfAny<T>(this T[] array, params T[] values)
    {
        if (array == null)
            throw new ArgumentNullException(nameof(array));

        // Searches the whole array, so a zero-length array returns -1 without reporting an error.
        // An empty values array still throws.
        return array.IndexOfAnyInRange(0, array.Length, values);
    }

    /// <summary>
    /// Searches a range of array elements for the first occurrence of any one of the specified values.
    /// </summary>
    /// <typeparam name="T">The element type of the array.</typeparam>
    /// <param name="array">The array being queried.</param>
    /// <param name="startIndex">The array index at which to begin the search.</param>
    /// <param name="length">The number of array elements to search.</param>
    /// <param name="values">The array of arguments.</param>
    /// <returns>The zero-based index of the first match within the specified range, if found; otherwise, <c>-1</c>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="array" /> or <paramref name="values" /> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException"><paramref name="values" /> is empty.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex" /> is out of range. -or- <paramref name="length" /> is out of range.</exception>
    public static int IndexOfAnyInRange<T>(this T[] array, int startIndex, int length, params T[] values)
    {
        if (array == null)
            throw new ArgumentNullException(nameof(array));

        if (values == null)
            throw new ArgumentNullException(nameof(values));

        // An empty set of values is rejected rather than treated as "no match", so callers must
        // always supply at least one value.
        if (values.Length == 0)
            throw new ArgumentException("At least one argument is required.", nameof(values));

        // Every value is tried, and the lowest matching index wins. For example, with array {5, 7}
        // and values {7, 5}, the result is 0.
        var best = -1;
        foreach (var value in values)
        {
            // Array.IndexOf throws ArgumentOutOfRangeException when startIndex or length falls
            // outside the array, and uses the element type's default equality comparison. Each
            // value costs a separate scan of the range, so the work grows with both the range
            // length and the number of values.
            var index = Array.IndexOf(array, value, startIndex, length);

            if (index >= 0 && (best < 0 || index < best))
                best = index;
        }

        // Stays -1 when no value occurs anywhere in the range, including when length is zero.
        return best;
    }
}
