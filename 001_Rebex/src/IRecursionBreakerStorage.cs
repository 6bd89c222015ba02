using System;

/// <summary>
/// Keeps the recursion breakers of a file system by key (RecursionBreakerStorage).
/// </summary>
internal interface IRecursionBreakerStorage : IDisposable
{
    GuardResult<TOutput> GetBreaker<TOutput>(object breakerKey);

    void RemoveBreaker(object breakerKey);

    GuardResult<TOutput> GetOrCreateBreaker<TOutput>(object breakerKey, Func<TOutput> funcOnRecursion);

    GuardResult<TOutput> GetOrCreateBreakerForKey<TOutput>(object breakerKey);
}
