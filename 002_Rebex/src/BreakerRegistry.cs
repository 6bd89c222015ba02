using System;
using System.Collections.Generic;
using Rebex.IO.FileSystem;

internal class BreakerRegistry : IDisposable
{
  /// <summary>
  /// One dictionary per thread, so the same key on two threads maps to separate breakers.
  /// </summary>
  private readonly PerThreadValue<Dictionary<object, ISessionScope>> breakerDictionary;
  private readonly RecursionBreakerFactory recursionBreakerFactory;

  /// <summary>
  /// Creates a new instance of <see cref="BreakerRegistry"/>.
  /// </summary>
  public BreakerRegistry(RecursionBreakerFactory recursionBreakerFactory)
  {
    if (recursionBreakerFactory == null)
      throw new ArgumentNullException(nameof(recursionBreakerFactory));

    this.recursionBreakerFactory = recursionBreakerFactory;
    breakerDictionary = new PerThreadValue<Dictionary<object, ISessionScope>>(() => new Dictionary<object, ISessionScope>());
  }

  /// <summary>
  /// Tries to find breaker by key. If a breaker does no exist - returns null.
  /// </summary>
  /// <typeparam name="A"></typeparam>
  /// <param name="breakerKey">Breaker key.</param>
  /// <returns></returns>
  public IScopedSession<A> FindBreaker<A>(object breakerKey)
  {
    Dictionary.TryGetValue(breakerKey, out var result);
    // Throws InvalidCastException if the key was registered with another result type.
    return (IScopedSession<A>)result;
  }

  /// <summary>
  /// Removes a breaker by breaker key.
  /// </summary>
  /// <param name="breakerKey">Breaker key.</param>
  public void RemoveBreaker(object breakerKey)
  {
    Dictionary.Remove(breakerKey);
  }

  /// <summary>
  /// Returns an existing breaker or creates a new one.
  /// </summary>
  /// <typeparam name="A"></typeparam>
  /// <param name="breakerKey">Breaker key.</param>
  /// <param name="func">Func to break recursion.</param>
  public IScopedSession<A> GetOrCreateBreaker<A>(object breakerKey, Func<A> func)
  {
    if (breakerKey == null)
      throw new ArgumentNullException(nameof(breakerKey));

    var recursionBreaker = FindBreaker<A>(breakerKey);
    if (recursionBreaker != null)
      return recursionBreaker;

    var tmp = recursionBreakerFactory.CreateBreaker(func);
    // Add throws if the key is already present; the preceding lookup prevents that on the same
    // thread.
    Dictionary.Add(breakerKey, (ISessionScope)tmp);

    return tmp;
  }

  /// <summary>
  /// Returns an existing breaker or creates a new one that throws on recursion.
  /// </summary>
  /// <typeparam name="A">Result type.</typeparam>
  /// <param name="breakerKey">Breaker key.</param>
  public IScopedSession<A> GetOrThrowBreaker<A>(object breakerKey)
  {
    return GetOrCreateBreaker<A>(
        breakerKey,
        () => throw new FileSystemUnboundedRecursiveCallException(breakerKey.ToString()));
  }

  private Dictionary<object, ISessionScope> Dictionary => breakerDictionary.Value;

  public void Dispose()
  {
    breakerDictionary.Dispose();
  }
}
