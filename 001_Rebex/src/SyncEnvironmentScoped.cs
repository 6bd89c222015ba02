using System;
using System.Threading;

/// <summary>
/// Class represents application specific environment values, delivered per thread.
/// Allows usage directly in <tt>using</tt> statement to extend synchronization environment value to upper scop.
/// </summary>
internal struct SyncEnvironmentScoped<T> : IDisposable
{
    private readonly ThreadLocal<T> _local; 
    public SyncEnvironmentScoped(T value, ThreadLocal<T> local)
    {
        _local = local;
        local.Value = value;
    }

    /// <summary>
    /// Explicit implementation: disposing a boxed copy or using a using statement resets the same
    /// ThreadLocal, since the struct only holds a reference.
    /// </summary>
    void IDisposable.Dispose() => _local.Value = default(T);
}
