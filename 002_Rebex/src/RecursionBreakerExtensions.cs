using System;
using Rebex.Utils.Functional;

/// <summary>
/// Extensions for breaking recursion processing.
/// </summary>
internal static class RecursionBreakerExtensions
{
  /// <summary>
  /// Shared by every guard in the process; keys must be unique across callers to avoid sharing
  /// breakers.
  /// </summary>
  private static readonly BreakerRegistry storage = new BreakerRegistry(new RecursionBreakerFactory());

  public static BreakerRegistry DefaultStorage
  {
    get { return storage; }
  }

  /// <summary>
  /// Breaks recursion.
  /// </summary>
  /// <typeparam name="T">Object type to be processed.</typeparam>
  /// <param name="func">Function result to be cached.</param>
  /// <param name="storage">Cache.</param>
  /// <param name="breakerKey">Breaker key.</param>
  public static Func<IScopedSession<T>, T> ToBreakerFunc<T>(this Func<T> func, BreakerRegistry storage, object breakerKey)
  {
    if (func == null)
      throw new ArgumentNullException(nameof(func));

    if (storage == null)
      throw new ArgumentNullException(nameof(storage));

    if (breakerKey == null)
      throw new ArgumentNullException(nameof(breakerKey));

    return (breaker) =>
      {
        if (breaker == null)
          throw new ArgumentNullException(nameof(breaker));

        breaker.Enter();

        // Read before evaluating so the finally block knows whether this call is the outermost
        // one.
        var breakFromRecursion = breaker.IsRecursive();

        var result = breaker.Evaluate();
        // Flag true means recursion was detected and the fallback value replaces the real call.
        if (result.Flag)
        {
          breaker.Exit();
          return result.Value;
        }

        try
        {
          return func();
        }
        finally
        {
          breaker.Exit();

          // Removes the breaker unless recursion was detected here.
          if (!breakFromRecursion)
            storage.RemoveBreaker(breakerKey);
        }
      };
  }

  /// <summary>
  /// Breaks recursion returning the default value.
  /// </summary>
  /// <typeparam name="T">Object type to be processed.</typeparam>
  /// <param name="func">Function result to be cached.</param>
  /// <param name="breakerKey">Breaker key.</param>
  public static Func<T> WithRecursionGuard<T>(this Func<T> func, object breakerKey)
  {
    return WithRecursionHandler(func, breakerKey, () => default(T));
  }

  /// <summary>
  /// Breaks recursion using specified breaking handler. 
  /// </summary>
  /// <typeparam name="T">Object type to be processed.</typeparam>
  /// <param name="originalFunc">Function result to be cached.</param>
  /// <param name="breakerKey">Breaker key.</param>
  /// <param name="breakRecursionFunc">Handler.</param>
  public static Func<T> WithRecursionHandler<T>(
    this Func<T> originalFunc,
    object breakerKey,
    Func<T> breakRecursionFunc)
  {
    if (originalFunc == null)
      throw new ArgumentNullException(nameof(originalFunc));

    if (breakerKey == null)
      throw new ArgumentNullException(nameof(breakerKey));

    if (breakRecursionFunc == null)
      throw new ArgumentNullException(nameof(breakRecursionFunc));

    // The breaker is fetched on every call, so a top-level call after the previous one was
    // dropped gets a fresh breaker.
    return () => originalFunc.ToBreakerFunc(DefaultStorage, breakerKey)(storage.GetOrCreateBreaker(breakerKey, breakRecursionFunc));
  }

  /// <summary>
  /// Converts an instance <see cref="IDisposable"/> to an <see cref="Action"/> that
  /// supposed to be invoked for deffered disposing.
  /// </summary>
  /// <param name="disposable"></param>
  /// <returns></returns>
  public static Action ToDisposableAction(this IDisposable disposable)
  {
    if (disposable == null)
      throw new ArgumentNullException(nameof(disposable));

    // A fresh key per disposable keeps separate disposals from sharing one breaker.
    var guid = System.Guid.NewGuid().ToString();
    Action action = disposable.Dispose;

    // A recursive Dispose reentering through this action gets default instead of recursing.
    var disposer = FuncUtils.ToFunc(action).WithRecursionGuard(guid);

    return () => disposer.Invoke();
  }
}
