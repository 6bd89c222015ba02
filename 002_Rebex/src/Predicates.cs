/*
 * Caches one accept-everything filter delegate per input type T.
 */
using System;

internal static class Predicates
{
    public static class AlwaysTrue<T>
    {
        public static readonly Func<T, IFlowContext, bool> Predicate = (_, __) => true;
    }
}
