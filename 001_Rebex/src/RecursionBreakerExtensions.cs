using System;
using JetBrains.Annotations;
using Rebex.Utils.Functional;

internal static class RecursionBreakerExtensions
{
    private static readonly RecursionBreakerStorage storage = new RecursionBreakerStorage(new RecursionBreakerFactory());

    public static RecursionBreakerStorage DefaultStorage => storage;

    /// <summary>
    /// Wraps function with recursion guard by breaker-key.
    /// When recursion invocation is detected, then the recursion breaker supplies the result instead of the function.
    /// </summary>
    /// <param name="func">Function.</param>
    /// <param name="storage">Breaker-key indexed recursion breaker storage.</param>
    /// <param name="breakerKey">Key.</param>
    /// <returns>Delegate performing the recursion-protected operation with a given breaker.</returns>
    [NotNull]
    public static Func<GuardResult<TR>, TR> WithRecursionStorage<TR>([NotNull]this Func<TR> func, [NotNull]RecursionBreakerStorage storage, [NotNull]object breakerKey)
    {
        if (func == null) throw new ArgumentNullException(nameof(func));
        if (storage == null) throw new ArgumentNullException(nameof(storage));
        if (breakerKey == null) throw new ArgumentNullException(nameof(breakerKey));
        // The returned delegate does no work until a breaker is passed in.
        return breaker =>
               {
                   if (breaker == null) throw new ArgumentNullException(nameof(breaker));
                   breaker.Enter();
                   // Captured before running func so the finally block knows whether this was the
                   // outermost call.
                   var breakRecursion = breaker.IsRecursive();
                   var recursionResult = breaker.GetResult();
                   // On a nested entry the fallback value is returned without calling func.
                   if (recursionResult.Success) return recursionResult.Value;
                   try
                   {
                       return func();
                   }
                   finally
                   {
                       // Only the outermost call drops the breaker, so the next top-level call
                       // starts from a fresh count.
                       if (!breakRecursion) storage.RemoveBreaker(breakerKey);
                   }
               };
    }

    /// <summary>
    /// Useful for static functions without state.
    /// </summary>
    /// <param name="func">Function.</param>
    /// <param name="breakerKey">Key.</param>
    /// <returns><see cref="Func{TR}"/> delegate effectively performing the recursion-protected operation.</returns>
    [NotNull]
    public static Func<TR> WithBreakerKey<TR>([NotNull]this Func<TR> func, [NotNull]object breakerKey) => func.WithBreaker(breakerKey, () => default(TR));

    /// <summary>
    /// Splits the execution at specified check-point to detect nested entry.
    /// </summary>
    /// <param name="originalFunc">Function.</param>
    /// <param name="breakerKey">Key.</param>
    /// <param name="breakRecursionFunc">Function delegate supplying the result on nested entry.</param>
    /// <returns><see cref="Func{TR}"/> delegate effectively performing the recursion-protected operation.</returns>
    [NotNull]
    public static Func<TR> WithBreaker<TR>(
        [NotNull]this Func<TR> originalFunc,
        [NotNull]object breakerKey,
        [NotNull]Func<TR> breakRecursionFunc
    )
    {
        if (originalFunc == null) throw new ArgumentNullException(nameof(originalFunc));
        if (breakerKey == null) throw new ArgumentNullException(nameof(breakerKey));
        if (breakRecursionFunc == null) throw new ArgumentNullException(nameof(breakRecursionFunc));
        // The breaker is resolved on every call, so a top-level call after the previous one
        // was dropped gets a fresh breaker.
        return () => originalFunc.WithRecursionStorage(DefaultStorage, breakerKey)(storage.GetOrCreateBreaker(breakerKey, breakRecursionFunc));
    }

    /// <summary>
    /// Wraps disposal of the object into an action that does not dispose on nested entry.
    /// </summary>
    /// <param name="disposable">Object to dispose.</param>
    /// <returns><see cref="Action"/> delegate effectively performing the recursion-protected disposal.</returns>
    [NotNull]
    public static Action ToDisposeAction([NotNull]this IDisposable disposable)
    {
        if (disposable == null) throw new ArgumentNullException(nameof(disposable));
        // A fresh GUID key gives every disposable its own breaker, so unrelated disposals never
        // block each other.
        var breakerKey = Guid.NewGuid().ToString();
        Action dispose = disposable.Dispose;
        Func<Unit> func = FuncUtils.ToFunc(dispose);
        var recursionBreakerFunc = func.WithBreakerKey<Unit>(breakerKey);
        // A nested call into Dispose during disposal returns immediately instead of disposing
        // twice.
        return () => recursionBreakerFunc();
    }
}
