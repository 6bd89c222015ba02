/*
 * Wraps any single value in a lazily produced one-element sequence.
 */
using System.Collections.Generic;

internal static class SingleItemExtensions
{
    public static IEnumerable<T> AsSequence<T>(this T thisAsEnumerable)
    {
        // A null argument still yields one element, which is null.
        yield return thisAsEnumerable;
    }
}
