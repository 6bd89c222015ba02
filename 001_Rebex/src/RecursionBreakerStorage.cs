/*
 * Keeps one recursion breaker per key in a dictionary. The dictionary comes from a
 * ReentrancyCounter, which creates it through the given factory lambda. GetOrCreateBreaker returns
 * the breaker already stored for a key, or creates one through the factory and stores it.
 * RemoveBreaker drops the entry so that the next lookup starts with a new breaker. Every access
 * goes through the Storage property, which reads the counter's current value.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Rebex.IO.FileSystem;

/// <summary>
/// Holds recursion breakers per each breaker key.
/// </summary>
internal class RecursionBreakerStorage : IRecursionBreakerStorage, IDisposable
{
    private readonly ReentrancyCounter<Dictionary<object, IRecursionBreakerMarker>> storage;
    private readonly RecursionBreakerFactory recursionBreakerFactory;

    public RecursionBreakerStorage([NotNull] RecursionBreakerFactory recursionBreakerFactory)
    {
        if (recursionBreakerFactory == null) throw new ArgumentNullException(nameof(recursionBreakerFactory));
        this.recursionBreakerFactory = recursionBreakerFactory;

        storage = new ReentrancyCounter<Dictionary<object, IRecursionBreakerMarker>>(() => new Dictionary<object, IRecursionBreakerMarker>());
    }

    public GuardResult<TOutput> GetBreaker<TOutput>(object breakerKey)
    {
        Storage.TryGetValue(breakerKey, out var breaker);
        // If the key is missing, the null value casts to null. If the key holds a breaker of a
        // different result type, the cast throws InvalidCastException.
        return (GuardResult<TOutput>)breaker;
    }

    /// <summary>
    /// Removing a key that is not present does nothing.
    /// </summary>
    public void RemoveBreaker(object breakerKey) => Storage.Remove(breakerKey);

    public GuardResult<TOutput> GetOrCreateBreaker<TOutput>(object breakerKey, Func<TOutput> funcOnRecursion)
    {
        if (breakerKey == null) throw new ArgumentNullException(nameof(breakerKey));
        var recursionBreaker = GetBreaker<TOutput>(breakerKey);
        // When a breaker already exists, funcOnRecursion is ignored, so the first caller for a key
        // decides what happens on recursion.
        if (recursionBreaker != null) return recursionBreaker;

        var createdRecursionBreaker = recursionBreakerFactory.CreateBreaker(funcOnRecursion);
        // The cast succeeds for breakers from RecursionBreakerFactory, which implement
        // IRecursionBreakerMarker. Add cannot hit a duplicate key here because the lookup above
        // found none.
        Storage.Add(breakerKey, (IRecursionBreakerMarker)createdRecursionBreaker);
        return createdRecursionBreaker;
    }

    /// <summary>
    /// The breaker reports recursion by throwing, with the key's string form as the object id.
    /// </summary>
    public GuardResult<TOutput> GetOrCreateBreakerForKey<TOutput>(object breakerKey) =>
        GetOrCreateBreaker<TOutput>(breakerKey, () => throw new FileSystemUnboundedRecursiveCallException(breakerKey.ToString()));

    private Dictionary<object, IRecursionBreakerMarker> Storage => storage.Value;

    public void Dispose() => storage.Dispose();
}
