/*
 * A lock-free flag stored as an int, 0 clear and 1 set, where only the matching transition
 * succeeds.
 */
using System.Threading;

internal sealed class AtomicFlag
{
    private int _lockingVariable;

    public AtomicFlag()
    {
        _lockingVariable = 0;
    }

    /// <summary>
    /// Compare-exchange with equal values acts as an atomic read.
    /// </summary>
    public bool IsSet => Interlocked.CompareExchange(ref this._lockingVariable, -1, -1) == 1;

    public bool IsClear => !IsSet;

    public bool TryAcquire()
    {
        return Interlocked.CompareExchange(ref _lockingVariable, 1, 0) == 0;
    }

    public bool TryRelease()
    {
        return Interlocked.CompareExchange(ref _lockingVariable, 0, 1) == 1;
    }
}
