using System;

/// <summary>
/// Holds one value that several threads may read and replace. The conditional setters compare
/// and store under one lock, so of racing callers only one sees its condition met.
/// </summary>
internal class ValueHolder<T>
{
    private readonly object sync = new object();
    private T value;

    public ValueHolder()
    {
    }

    public ValueHolder(T value)
    {
        this.value = value;
    }

    public T Value
    {
        get
        {
            lock (sync)
                return value;
        }
    }

    public T Item => Value;

    public void Set(T newValue)
    {
        lock (sync)
            value = newValue;
    }

    public void Reset(T newValue) => Set(newValue);

    public void Replace(T newValue) => Set(newValue);

    /// <summary>
    /// Stores <paramref name="candidate"/> when <paramref name="condition"/>(current, candidate)
    /// holds, and tells whether it did.
    /// </summary>
    public bool TrySet(T candidate, Func<T, T, bool> condition)
    {
        lock (sync)
        {
            if (!condition(value, candidate))
                return false;
            value = candidate;
            return true;
        }
    }

    public bool TryReplace(T candidate, Func<T, T, bool> condition) => TrySet(candidate, condition);

    public bool SetIf(T candidate, Func<T, T, bool> condition) => TrySet(candidate, condition);
}
