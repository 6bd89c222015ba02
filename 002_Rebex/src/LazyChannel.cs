/*
 * Defers building the wrapped IChannel until first needed, then forwards calls to it. ReadAsync,
 * WriteAsync and EnsureCreated create it. FlushAsync never creates it, and disposal creates it
 * only when the Enabled option flag is set.
 */
using System;
using System.Threading.Tasks;

/// <summary>
/// A channel that creates its underlying channel on first use
/// </summary>
internal class LazyChannel : IChannel, IAsyncReaderWriter, IAsyncReader, IDisposable, IAsyncDisposable, IAsyncWriter
{
    private readonly OptionFlags _options;
    /// <summary>
    /// The default Lazy&lt;T&gt; constructor is thread-safe: the factory runs at most once. A
    /// factory exception is cached and rethrown on every later access.
    /// </summary>
    private readonly Lazy<IChannel> _channel;

    public LazyChannel(Func<IChannel> createChannelFunc) : this(createChannelFunc, OptionFlags.None3)
    {
    }

    public LazyChannel(Func<IChannel> createChannelFunc, OptionFlags options)
    {
        if (createChannelFunc == null) throw new ArgumentNullException("createChannelFunc");
        _channel = new Lazy<IChannel>(createChannelFunc);
        _options = options;
    }

    public bool IsChannelCreated
    {
        get { return _channel.IsValueCreated; }
    }

    /// <summary>
    /// With the Enabled flag set, disposing an unused instance first runs the factory and then
    /// disposes the result. Without it, disposal is a no-op.
    /// </summary>
    public void Dispose()
    {
        if (!_channel.IsValueCreated && !ShouldCreateOnDispose())
            return;

        _channel.Value.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        if (!_channel.IsValueCreated && !ShouldCreateOnDispose())
            return CompletedTasks.CompletedValueTask;

        return _channel.Value.DisposeAsync();
    }

    public Task<int> WriteAsync(ArraySegment<byte> data)
    {
        return _channel.Value.WriteAsync(data);
    }

    public Task<int> ReadAsync(ArraySegment<byte> data)
    {
        return _channel.Value.ReadAsync(data);
    }

    /// <summary>
    /// Flushing a channel that was never created has nothing to do, so it completes without running
    /// the factory.
    /// </summary>
    public Task FlushAsync()
    {
        if (!_channel.IsValueCreated)
            return CompletedTasks.Completed;

        return _channel.Value.FlushAsync();
    }

    public void EnsureCreated()
    {
        _ = _channel.Value;
    }

    private bool ShouldCreateOnDispose()
    {
        return (_options & OptionFlags.Enabled) != 0;
    }
}
