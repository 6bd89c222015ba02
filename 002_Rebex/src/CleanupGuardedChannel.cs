using System;
using System.Threading.Tasks;
using ValueTask = System.Threading.Tasks.ValueTask;

/// <summary>
/// Channel wrapper that skips disposing and flushing the inner channel
/// while the suppress-cleanup switch is set.
/// </summary>
internal class CleanupGuardedChannel : IChannel, IAsyncReaderWriter, IAsyncReader, IDisposable, IAsyncDisposable, IAsyncWriter
{
    /// <summary>
    /// The wrapped channel.
    /// </summary>
    private readonly IChannel innerChannel;

    /// <summary>
    /// When set, cleanup of the wrapped channel is suppressed.
    /// </summary>
    private readonly AtomicFlag suppressCleanupSwitch;

    /// <summary>
    /// </summary>
    /// <param name="innerChannel">
    /// The channel to wrap.
    /// </param>
    /// <param name="suppressCleanupSwitch">
    /// The switch that suppresses cleanup of the wrapped channel.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// One of the arguments is null.
    /// </exception>
    public CleanupGuardedChannel(IChannel innerChannel, AtomicFlag suppressCleanupSwitch)
    {
        // Both references are required. The switch is read on every dispose and flush call, so it
        // cannot be null.
        if (innerChannel == null)
            throw new ArgumentNullException("innerChannel");
        if (suppressCleanupSwitch == null)
            throw new ArgumentNullException("suppressCleanupSwitch");

        this.innerChannel = innerChannel;
        this.suppressCleanupSwitch = suppressCleanupSwitch;
    }

    /// <summary>
    /// </summary>
    public void Dispose()
    {
        // The switch is read at dispose time, not at construction. Setting it any time before
        // disposal keeps the inner channel open, for example so it can be reused after this
        // wrapper is dropped.
        if (suppressCleanupSwitch.IsSet)
            return;

        innerChannel.Dispose();
    }

    /// <summary>
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // This returns the inner channel's task directly, so a fault in its disposal reaches the
        // caller. When the switch is set, no inner work starts.
        if (!suppressCleanupSwitch.IsSet)
            return innerChannel.DisposeAsync();
        else
            return CompletedTasks.CompletedValueTask;
    }

    /// <summary>
    /// </summary>
    /// <param name="buffer">
    /// The data to write.
    /// </param>
    public Task<int> WriteAsync(ArraySegment<byte> buffer) => innerChannel.WriteAsync(buffer);

    /// <summary>
    /// </summary>
    /// <param name="buffer">
    /// The buffer to read into.
    /// </param>
    public Task<int> ReadAsync(ArraySegment<byte> buffer) => innerChannel.ReadAsync(buffer);

    /// <summary>
    /// </summary>
    public Task FlushAsync()
    {
        // Flush is suppressed along with disposal, so nothing is pushed to the inner channel while
        // cleanup is off. Plain reads and writes are always forwarded.
        if (!suppressCleanupSwitch.IsSet)
            return innerChannel.FlushAsync();
        else
            return CompletedTasks.CompletedTask;
    }
}
