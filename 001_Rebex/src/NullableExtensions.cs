/*
 * Maps a nullable struct through a selector, keeping null as null.
 */
using System;

internal static class NullableExtensions
{
    public static O? SelectValue<T, O>(this T? value, Func<T, O> selector) where T : struct where O : struct
    {
        return value == null ? (O?)null : selector(value!.Value);
    }

}
