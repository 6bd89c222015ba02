using System;

/// <summary>
/// Disposable, so callers dispose it after reading GetResult's flagged value.
/// </summary>
internal interface GuardResult<T> : IRecursionBreakerMarker, IDisposable
{
    FlaggedValue<T> GetResult();
}
