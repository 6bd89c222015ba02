/*
 * Defers building the real channel until a member is first used. Every method and the Outputs
 * property read the Lazy value, and ExecutionAndPublication lets one thread run the factory while
 * concurrent first callers wait. Afterwards all calls go straight to that single instance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Channel that creates the real dataflow channel on first use and forwards all calls to it.
/// </summary>
internal class LazyDataflowChannel : IVisitor, ChannelBase, IChannelReader, IChannelLifetime, IDisposable, IAsyncDisposable, IAsyncDisposableChannel, IMessageReceiver
{
    private readonly Lazy<IVisitor> sslDataflowWrapper;

    public LazyDataflowChannel(Func<IVisitor> realDataflowChannelCreator)
    {
        // Checked here so a missing factory fails at construction rather than on the first
        // forwarded call.
        if (realDataflowChannelCreator == null)
            throw new ArgumentNullException(nameof(realDataflowChannelCreator));

        // In this mode an exception thrown by the factory is cached, so every later access
        // rethrows it instead of retrying.
        sslDataflowWrapper = new Lazy<IVisitor>(
            realDataflowChannelCreator,
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Calling Dispose before any other member still creates the real channel just to dispose
        // it.
        sslDataflowWrapper.Value.Dispose();
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        return sslDataflowWrapper.Value.DisposeAsync();
    }

    public Task<int> ReadAsync(ArraySegment<byte> data)
    {
        return sslDataflowWrapper.Value.ReadAsync(data);
    }

    public Task<int> WriteAsync(ArraySegment<byte> source)
    {
        // Routed through the IChannelReader interface of the created object.
        return ((IChannelReader)sslDataflowWrapper.Value).WriteAsync(source);
    }

    public Task ShutdownAsync()
    {
        return sslDataflowWrapper.Value.ShutdownAsync();
    }

    public Task<int> ReceiveAsync(
        HandshakeMode mode)
    {
        // The explicit cast throws InvalidCastException if the created object does not implement
        // IMessageReceiver; the same holds for the overload with a timeout.
        return ((IMessageReceiver)sslDataflowWrapper.Value).ReceiveAsync(mode);
    }

    public Task<int> ReceiveAsync(
        HandshakeMode mode,
        TimeSpan timeout)
    {
        return ((IMessageReceiver)sslDataflowWrapper.Value).ReceiveAsync(mode, timeout);
    }

    public Task AcceptVisitor(IFlight flight)
    {
        return sslDataflowWrapper.Value.AcceptVisitor(flight);
    }

    public Task AcceptVisitor(IProtocolPeer peer)
    {
        return sslDataflowWrapper.Value.AcceptVisitor(peer);
    }

    public Task AcceptVisitor(IAsyncStep step)
    {
        return sslDataflowWrapper.Value.AcceptVisitor(step);
    }

    public Task<int> SendAsync(
        RecordPayload payload,
        Optional<ChannelStateBase> currentState,
        Optional<ChannelStateBase> nextState)
    {
        return sslDataflowWrapper.Value.SendAsync(payload, currentState, nextState);
    }

    public Task<int> SendAsync(
        RecordPayload payload,
        Optional<ChannelStateBase> currentState,
        Optional<ChannelStateBase> nextState,
        bool flush)
    {
        return sslDataflowWrapper.Value.SendAsync(payload, currentState, nextState, flush);
    }

    public Task<CallOptions> GetResultAsync()
    {
        return sslDataflowWrapper.Value.GetResultAsync();
    }

    public Hook<AsyncResult<IVisitable>> Outputs
    {
        get { return sslDataflowWrapper.Value.Outputs; }
    }

    public Task ProcessAsync(Optional<ChannelStateBase> state)
    {
        return sslDataflowWrapper.Value.ProcessAsync(state);
    }
}
