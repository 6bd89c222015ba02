/*
 * Extension methods that wrap a function over VfsNode so that each call runs under a recursion
 * breaker. The breaker is keyed by the node's path and a key chosen by the caller, and it holds a
 * fallback result.
 */
using System;

internal static class RecursionGuards
{
    private const string RecursionKeyFormat = "RecursionKey:{0} - {1}";

    internal static readonly RecursionBreakerStorage DefaultRecursionGate = new RecursionBreakerStorage(new RecursionBreakerFactory());

    internal static Func<VfsNode, TResult> WithRecursionGuard<TResult>(this Func<VfsNode, TResult> function, string key, Func<TResult> fallback, RecursionBreakerStorage storage)
    {
        // A null storage falls back to the shared DefaultRecursionGate, so guards without their
        // own storage share breakers with each other.
        RecursionBreakerStorage gate = storage != null ? storage : DefaultRecursionGate;
        return delegate(VfsNode node)
        {
            // Combining path and key means the same function on two different nodes, or two keys
            // on one node, use separate breakers.
            string recursionKey = StringFormatter.Format(RecursionKeyFormat, (object)node.Path, (object)key);
            GuardResult<TResult> breaker = gate.GetOrCreateBreaker<TResult>(recursionKey, fallback);
            return RecursionBreakerExtensions.WithRecursionStorage<TResult>(() => function(node), gate, recursionKey).Invoke(breaker);
        };
    }

    internal static Func<VfsNode, TResult> WithRecursionGuardKey<TResult>(this Func<VfsNode, TResult> function, string key)
    {
        // Passes a null fallback and null storage, so the shared gate is used.
        return function.WithRecursionGuard(key, null, null);
    }

    internal static Func<VfsNode, TResult> WithRecursionGuardFallback<TResult>(this Func<VfsNode, TResult> function, string key, Func<TResult> fallback)
    {
        return function.WithRecursionGuard(key, fallback, null);
    }
}
