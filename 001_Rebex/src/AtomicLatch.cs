using System.Threading;

/// <summary>
/// An atomic boolean class, which uses CompareExchange instead of the
/// bool type and assignment operator.
/// </summary>
internal sealed class AtomicLatch
{
    int __flag;

    public AtomicLatch()
    {
        __flag = 0;
    }

    public bool IsLocked
    {
        // Comparing against -1 never matches the stored 0 or 1, so this reads the value atomically
        // without changing it.
        get { return Interlocked.CompareExchange(ref __flag, -1, -1) == 1; }
    }

    public bool IsUnlocked
    {
        get { return !IsLocked; }
    }

    /// <summary>
    /// Atomically sets the value of this flag if it is currently off.
    /// </summary>
    /// <returns><c>true</c> if this flag was set, <c>false</c> otherwise.</returns>
    public bool TryAcquire() => Interlocked.CompareExchange(ref __flag, 1, 0) == 0;

    /// <summary>
    /// Atomically clears the value of this flag if it is currently on.
    /// </summary>
    /// <returns><c>true</c> if this flag was cleared, <c>false</c> otherwise.</returns>
    public bool TryRelease() => Interlocked.CompareExchange(ref __flag, 0, 1) == 1;
}
