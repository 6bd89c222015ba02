using System;

/// <summary>
/// Provides extension methods that simplify work with single-dimensional arrays.
/// </summary>
internal static class ArrayExtensions2
{
    /// <summary>
    /// <para>Sets the total number of elements in the <paramref name="array"/>.</para>
    /// <para>This method calls <see cref="Array.Resize{T}(ref T[],int)"/>.</para>
    /// </summary>
    /// <typeparam name="T">The array element type.</typeparam>
    /// <param name="array">The array.</param>
    /// <param name="newSize">The new array size (number of elements).</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The <paramref name="newSize"/> is negative.
    /// </exception>
    public static void Resize<T>(ref T[] array, int newSize) => Array.Resize(ref array, newSize);

    /// <summary>
    /// <para>Provides a view of array elements starting from the given <paramref name="offset"/>.</para>
    /// <para>This method can be used to begin iteration over an array element range.</para>
    /// </summary>
    /// <typeparam name="T">The array element type.</typeparam>
    /// <param name="array">The source array.</param>
    /// <param name="offset">An index of the first element.</param>
    /// <returns>
    /// A <see cref="Segment{T}"/> containing elements from the source <paramref name="array"/>,
    /// starting with the element at the given <paramref name="offset"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="array"/> is <see langword="null"/>.
    /// </exception>
    public static Segment<T> AsSegment<T>(this T[] array, int offset)
    {
        // Checked here so a null array gets an ArgumentNullException naming the array, whatever
        // Segment itself would do.
        if (array == null)
        {
            throw new ArgumentNullException("array");
        }

        return new Segment<T>(array, offset);
    }

    /// <summary>
    /// <para>Provides a view of all the array elements.</para>
    /// <para>This method can be used to begin iteration over an array element range.</para>
    /// </summary>
    /// <typeparam name="T">The array element type.</typeparam>
    /// <param name="array">The source array.</param>
    /// <returns>A <see cref="Segment{T}"/> containing all the elements from the source <paramref name="array"/>.</returns>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="array"/> is <see langword="null"/>.
    /// </exception>
    public static Segment<T> AsSegment<T>(this T[] array)
    {
        if (array == null)
        {
            throw new ArgumentNullException("array");
        }

        return new Segment<T>(array);
    }

    /// <summary>
    /// <para>Provides a view of array elements starting from the given <paramref name="offset"/>.</para>
    /// <para>This method can be used to begin iteration over an array element range.</para>
    /// </summary>
    /// <typeparam name="T">The array element type.</typeparam>
    /// <param name="array">The source array.</param>
    /// <param name="offset">An index of the first element.</param>
    /// <param name="count">Number of elements.</param>
    /// <returns>
    /// A <see cref="Segment{T}"/> containing elements (of the given <paramref name="count"/>) from the source <paramref name="array"/>,
    /// starting with the element at the given <paramref name="offset"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="array"/> is <see langword="null"/>.
    /// </exception>
    public static Segment<T> AsSegment<T>(this T[] array, int offset, int count)
    {
        if (array == null)
        {
            throw new ArgumentNullException("array");
        }

        return new Segment<T>(array, offset, count);
    }

    /// <summary>
    /// <para>Searches for values in the entire one-dimensional <see cref="Array"/>
    /// and returns the index of the first occurence of the first value that is found.</para>
    /// <para>The values are tried in order, each using <see cref="Array.IndexOf{T}(T[],T,int,int)"/>.</para>
    /// </summary>
    /// <typeparam name="T">The type of the elements of values.</typeparam>
    /// <param name="array">The one-dimensional <see cref="Array"/> to search.</param>
    /// <param name="values">Objects to search for.</param>
    /// <returns>
    /// <para>The index of the first occurence of the first found value in <paramref name="array"/>,
    /// if any of the <paramref name="values"/> was found;</para>
    /// <para>otherwise, -1.</para>
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="array"/> or <paramref name="values"/> is <see langword="null"/>.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// The <paramref name="values"/> is empty.
    /// </exception>
    public static int IndexOfAny<T>(this T[] array, params T[] values)
    {
        // Must be checked before array.Length is read below, or a null array would raise
        // NullReferenceException.
        if (array == null)
        {
            throw new ArgumentNullException("array");
        }

        // This covers the whole array, so an empty array gives count 0 and returns -1 when values
        // is not empty.
        return IndexOfAny(array, 0, array.Length, values);
    }

    /// <summary>
    /// <para>Searches for values in the given range of the <see cref="Array"/>
    /// and returns the index of the first occurence of the first value that is found.</para>
    /// <para>The values are tried in order, each using <see cref="Array.IndexOf{T}(T[],T,int,int)"/>.</para>
    /// </summary>
    /// <typeparam name="T">The type of the elements of values.</typeparam>
    /// <param name="array">The one-dimensional <see cref="Array"/> to search.</param>
    /// <param name="index">The base index of the range to search.</param>
    /// <param name="count">The number of elements in the range to search.</param>
    /// <param name="values">Objects to search for.</param>
    /// <returns>
    /// <para>The index of the first occurence of the first found value in the specified range of <paramref name="array"/>,
    /// if any of the <paramref name="values"/> was found;</para>
    /// <para>otherwise, -1.</para>
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="array"/> or <paramref name="values"/> is <see langword="null"/>.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The <paramref name="index"/> is negative,
    /// <paramref name="count"/> is negative or
    /// <paramref name="index"/> and <paramref name="count"/> do not specify a valid range in <paramref name="array"/>.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// The <paramref name="values"/> is empty.
    /// </exception>
    public static int IndexOfAny<T>(this T[] array, int index, int count, params T[] values)
    {
        // The values are checked in their given order, not by position in the array. For array {5,
        // 7, 9} and values (9, 7), the result is 2, because 9 is tried first even though 7 occurs
        // earlier.
        int resultIndex;
        if (array == null)
        {
            throw new ArgumentNullException("array");
        }
        else
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }
            else
            {
                // An empty values list is rejected rather than returning -1.
                if (values.Length == 0)
                {
                    throw new ArgumentException("At least one argument is required.", "values");
                }
            }
        }

        foreach (var item in values)
        {
            // The loop body runs exactly once for each value: it either returns or breaks.
            while (true)
            {
                // Array.IndexOf validates index and count on every call and throws
                // ArgumentOutOfRangeException for a bad range. Matching uses the default equality
                // of T, so a null value can match a null element. The returned index is relative
                // to the whole array, not to the range.
                resultIndex = Array.IndexOf(array, item, index, count);
                if (resultIndex >= 0)
                {
                    return resultIndex;
                }
                else
                {
                    break;
                }
            }
        }

        // Reached only when no value occurs anywhere in the range.
        return -1;
    }
}
