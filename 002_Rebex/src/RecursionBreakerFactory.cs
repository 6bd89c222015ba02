using System;
using Rebex.IO.FileSystem;
using Rebex.Utils.Functional;

internal class RecursionBreakerFactory
{
  /// <summary>
  /// Creates new <see cref="IScopedSession{A}"/> instance. 
  /// </summary>
  /// <typeparam name="A">Type of result.</typeparam>
  /// <param name="func">Function that implies recursion.</param>
  public IScopedSession<A> CreateBreaker<A>(Func<A> func)
  {
    // A null function yields a breaker whose recursive evaluation throws instead of returning a
    // fallback.
    return func == null
        ? CreateEmptyBreaker<A>()
        : new RecursionBreaker<A>(func);
  }

  /// <summary>
  /// Creates a new <see cref="IScopedSession{A}"/> instance without a recursion function.
  /// </summary>
  /// <typeparam name="A">Type of result.</typeparam>
  public IScopedSession<A> CreateEmptyBreaker<A>()
  {
    return new RecursionBreaker<A>();
  }

  /// <summary>
  /// Implements a breaker of recursion.
  /// </summary>
  /// <typeparam name="A">Type of result.</typeparam>
  private class RecursionBreaker<A> : IScopedSession<A>, ISessionScope, IDisposable
  {
    private readonly Func<FlaggedValue<A>> recrusiveFunc;
    private readonly Func<FlaggedValue<A>> fromCacheFunc;
    /// <summary>
    /// Not synchronized; each breaker is meant to be used by one thread through the per-thread
    /// registry.
    /// </summary>
    private int callCount;

    /// <summary>
    /// Creates a new instance of <see cref="RecursionBreaker{A}"/>.
    /// </summary>
    /// <param name="func">Recursion function.</param>
    public RecursionBreaker(Func<A> func)
        : this()
    {
      // Memoized, so the fallback runs at most once per breaker and later recursive calls reuse
      // its value; the flag true tells callers to use it.
      recrusiveFunc = FuncUtils.Memoize<FlaggedValue<A>>(() => new FlaggedValue<A>(true, func.Invoke()));
    }

    /// <summary>
    /// Creates a new instance of <see cref="RecursionBreaker{A}"/>.
    /// </summary>
    public RecursionBreaker()
    {
      callCount = 0;

      // Outside of recursion, a memoized value without a result is returned.
      // Without a recursion function, a recursive call throws.
      Func<FlaggedValue<A>> noResultFunction = () => new FlaggedValue<A>(false, default(A));

      // Memoized flag-false value: outside recursion callers are told to run the real function.
      fromCacheFunc = FuncUtils.Memoize<FlaggedValue<A>>(noResultFunction);
      recrusiveFunc = NullFunction;
    }

    /// <summary>
    /// Increments a number of function this breaker was called from.
    /// </summary>
    public void Enter()
    {
      callCount += 1;
    }

    /// <summary>
    /// Decrements a number of function this breaker was called from.
    /// </summary>
    public void Exit()
    {
      callCount -= 1;
    }

    /// <summary>
    /// Returns the current recursion level.
    /// </summary>
    public int GetDepth()
    {
      return callCount;
    }

    /// <summary>
    /// If <see cref="IsRecursive"/> returns true, returns a value from <see cref="recrusiveFunc"/>, 
    /// otherwise a valus from <see cref="fromCacheFunc"/>.
    /// </summary>
    /// <returns>A value from cache or a recrusive function.</returns>
    public FlaggedValue<A> Evaluate()
    {
      return IsRecursive()
          ? recrusiveFunc()
          : fromCacheFunc();
    }

    /// <summary>
    /// Throws if a recursion is detected.
    /// </summary>
    public void ThrowIfRecursive()
    {
      ThrowIfRecursive(string.Empty);
    }

    /// <summary>
    /// Throws <see cref="FileSystemUnboundedRecursiveCallException"/> if a recursion is detected.
    /// </summary>
    /// <param name="message">Exception message.</param>
    public void ThrowIfRecursive(string message)
    {
      message ??= string.Empty;
      var breakFromRecursion = IsRecursive();

      if (breakFromRecursion)
      {
        throw new FileSystemUnboundedRecursiveCallException(message);
      }
    }

    /// <summary>
    /// Is the recursive method result expected (true) or the cached value.
    /// </summary>
    public bool IsRecursive() => callCount > 1;

    public void Dispose()
    {
    }

    private FlaggedValue<A> NullFunction()
    {
      // Reached only while recursive, so this always throws and the null is never returned.
      ThrowIfRecursive();

      return null;
    }
  }
}
