/*
 * Wraps a lower channel in a TLS 1.3 session built by a factory, and sends reads, writes and
 * receives through that session's receiver and sender once its handshake has completed. The
 * constructor checks its arguments and then builds the session in SetupConnection. Every public
 * member except Name checks the disposed flag first. Shutdown closes the session sender before the
 * lower layer. Disposal runs shutdown, then session disposal, then lower-layer disposal, and marks
 * the channel disposed even when a step fails. Layer information comes from the lower layer until
 * the handshake finishes, and from the session receiver after that.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Utils.Functional;

internal class TlsChannel :
    ChannelBase2,
    ChannelBase,
    IChannelReader,
    IChannelLifetime,
    IDisposable,
    IAsyncDisposable,
    IAsyncDisposableChannel,
    IMessageReceiver,
    IEndpointProvider,
    ILayerProvider
{
    private const string channelName = "Tls13Channel";

    /// <summary>
    /// Shared by all instances and only changed through Interlocked.Increment, so concurrently
    /// created channels still get distinct ids: the first gets 1, the next 2.
    /// </summary>
    private static int instanceCount = 0;

    private readonly IDataFlowFactory entryNodesFactory;
    private readonly ChannelSettings settings;
    private readonly int instanceId;
    private readonly ILogSink logger;
    private readonly ChannelBase lowerLayer;
    /// <summary>
    /// A task wrapping the lower layer; LowerLayerTask exposes it, and the shutdown and dispose
    /// helpers await it before calling the lower channel.
    /// </summary>
    private readonly Task<ChannelBase> sharedLowerLayer;
    /// <summary>
    /// Because lowerLayer is readonly, memoizing this lookup gives the same answer on every call.
    /// </summary>
    private readonly Func<Optional<ILayerProvider>> lowerLayerProvider;
    private readonly Func<Optional<ILayerProvider>> receiverProvider;

    /// <summary>
    /// Set to true only at the end of DisposeAsync; ThrowIfDisposed reads it.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// This field and the three below come from the single session that SetupConnection creates.
    /// </summary>
    private DataFlowEntry handshake;
    private IMessageReceiver receiver;
    private IChannelReader sender;
    private ChannelSession currentSession;

    public TlsChannel(ChannelBase lowerLayer, IDataFlowFactory dataFlowEntryNodesFactory, ChannelSettings channelSettings)
        : this(lowerLayer, dataFlowEntryNodesFactory, LogDefaults.Null, channelSettings)
    {
    }

    public TlsChannel(ChannelBase lowerLayer, IDataFlowFactory dataFlowEntryNodesFactory, ILogSink channelLogger, ChannelSettings channelSettings)
    {
        if(lowerLayer == null)
            throw new ArgumentNullException(nameof(lowerLayer));
        if(dataFlowEntryNodesFactory == null)
            throw new ArgumentNullException(nameof(dataFlowEntryNodesFactory));
        if(channelSettings == null)
            throw new ArgumentNullException(nameof(channelSettings));
        // The only version rule checked here is that TLS 1.3 appears in the allowed list; other
        // versions may be listed as well.
        if(!channelSettings.AllowedProtocolVersions.Any(x => x == ProtocolVersion.Tls13))
            throw new ArgumentException("TLS 1.3 is not allowed.", nameof(channelSettings));

        // Allocated before SetupConnection, because session creation reads InstanceId.
        instanceId = AllocateInstanceId();
        this.lowerLayer = lowerLayer;
        entryNodesFactory = dataFlowEntryNodesFactory;
        settings = channelSettings;
        sharedLowerLayer = TaskExtensions2.WrapInTask<ChannelBase>(lowerLayer);
        logger = channelLogger ?? LogDefaults.Null;
        lowerLayerProvider = GetLowerLayerProvider;
        lowerLayerProvider = FuncUtils.Memoize(lowerLayerProvider);
        receiverProvider = GetReceiverProvider;
        lowerLayerProvider = FuncUtils.Memoize(lowerLayerProvider);
        // Must run after settings, logger and instanceId are assigned, since CreateSession
        // receives all three; disposed is already false by default, so the InstanceId getter does
        // not throw here.
        SetupConnection(lowerLayer);
        disposed = false;
    }

    public virtual Task SendMessage(ClientHandshakeSettings handshakeSettings)
    {
        ThrowIfDisposed();
        // Unlike the read and write members, this call does not wait for handshake completion,
        // because it feeds the handshake itself.
        return handshake.SendMessage(handshakeSettings);
    }

    public async Task<int> ReceiveAsync(HandshakeMode mode)
    {
        ThrowIfDisposed();
        // If the handshake task faults or is cancelled, the await rethrows and the receiver is
        // never called.
        await handshake.Completion.ConfigureAwait(false);
        return await receiver.ReceiveAsync(mode).ConfigureAwait(false);
    }

    public async Task<int> ReceiveAsync(HandshakeMode mode, TimeSpan timeout)
    {
        ThrowIfDisposed();
        await handshake.Completion.ConfigureAwait(false);
        return await receiver.ReceiveAsync(mode, timeout).ConfigureAwait(false);
    }

    public virtual async Task<int> ReadAsync(ArraySegment<byte> buffer)
    {
        ThrowIfDisposed();
        await handshake.Completion.ConfigureAwait(false);
        return await receiver.ReadAsync(buffer).ConfigureAwait(false);
    }

    public virtual async Task<int> WriteAsync(ArraySegment<byte> buffer)
    {
        ThrowIfDisposed();
        // Writes are held back until the handshake completes, so no application data reaches the
        // sender before then.
        await handshake.Completion.ConfigureAwait(false);
        return await sender.WriteAsync(buffer).ConfigureAwait(false);
    }

    public virtual async Task ShutdownAsync()
    {
        ThrowIfDisposed();
        logger.Write(LogLevel.Verbose, "TLS", "Tls13Channel - shutting down.");
        // The TLS sender is shut down before the transport beneath it, so its closing data can
        // still go out over an open lower layer.
        await Rebex.Utils.Functional.FuncUtils.WithTaskExceptionGuard(sender.ShutdownAsync).ConfigureAwait(false);
        await Rebex.Utils.Functional.FuncUtils.WithTaskExceptionGuard(ShutdownLowerLayerConnection).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks the calling thread until the asynchronous disposal finishes.
    /// </summary>
    public virtual void Dispose() => DisposeAsync().AsTask().Wait();

    public virtual async ValueTask DisposeAsync()
    {
        // Repeated disposal returns at once without touching the session or the lower layer again.
        if(disposed)
            return;

        try
        {
            // ShutdownAsync runs while disposed is still false, so its own ThrowIfDisposed check
            // passes.
            await Rebex.Utils.Functional.FuncUtils.WithTaskExceptionGuard(ShutdownAsync).ConfigureAwait(false);
            await Rebex.Utils.Functional.FuncUtils.WithTaskExceptionGuard(currentSession.DisposeAsync().AsTask).ConfigureAwait(false);
            await Rebex.Utils.Functional.FuncUtils.WithTaskExceptionGuard(DisposeLowerLayerConnection).ConfigureAwait(false);
        }
        catch(Exception ex)
        {
            // Only exceptions that escape the guarded steps reach this handler; they are logged
            // and not rethrown.
            LogHelper.WriteFormat(logger, LogLevel.Verbose, "TLS", "Tls13Channel - Exception while disposing LowerLayer: {0}", ex);
        }
        finally
        {
            // Set in finally, so even a failed disposal leaves the channel marked disposed, and
            // guarded members throw afterwards.
            disposed = true;
        }
    }

    async Task<int> ILayerProvider.GetLayerInfoAsync()
    {
        ThrowIfDisposed();
        return await GetLayerProvider().GetLayerInfoAsync().ConfigureAwait(false);
    }

    public string Name => channelName;

    public int InstanceId { get { ThrowIfDisposed(); return instanceId; } }

    public Task<ChannelBase> LowerLayerTask { get { ThrowIfDisposed(); return sharedLowerLayer; } }

    public Task DataFlowCompletion { get { ThrowIfDisposed(); return handshake.Completion; } }

    public Task<ConnectionInfo> DataFlowInfo { get { ThrowIfDisposed(); return handshake.GetConnectionInfoAsync(); } }

    Optional<Endpoint> IEndpointProvider.Endpoint
    {
        get
        {
            ThrowIfDisposed();
            // Yields an endpoint only when the lower layer implements IEndpointProvider and that
            // provider returns one; otherwise the result is empty.
            return Enumerables.Flatten<Endpoint>(
                Enumerables.Map<IEndpointProvider, Optional<Endpoint>>(GetEndpointProvider(), provider => provider.Endpoint));
        }
    }

    Optional<Socket> IEndpointProvider.Socket
    {
        get
        {
            ThrowIfDisposed();
            return Enumerables.Flatten<Socket>(
                Enumerables.Map<IEndpointProvider, Optional<Socket>>(GetEndpointProvider(), provider => provider.Socket));
        }
    }

    protected void ThrowIfDisposed()
    {
        if(disposed)
            ThrowHelper.ObjectDisposed(GetType());
    }

    private static int AllocateInstanceId() => Interlocked.Increment(ref instanceCount);

    private void SetupConnection(ChannelBase aLowerLayer)
    {
        currentSession = entryNodesFactory.CreateSession(aLowerLayer, InstanceId, logger, settings);
        sender = currentSession.Sender;
        receiver = currentSession.Receiver;
        handshake = currentSession.HandshakeController;
    }

    private Optional<IEndpointProvider> GetEndpointProvider()
    {
        // If the lower layer does not implement IEndpointProvider, the result is None, so Endpoint
        // and Socket both come back empty.
        var provider = lowerLayer as IEndpointProvider;

        if(provider != null)
            return MaybeFactory.Some<IEndpointProvider>(provider);

        return Optional<IEndpointProvider>.None;
    }

    private ILayerProvider GetLayerProvider()
    {
        // While the handshake is still pending, layer information comes from the lower layer; once
        // it has completed, it comes from the receiver. ValueOrThrow with LayerKind.Tls handles
        // the case where the chosen provider is absent.
        if(!DataFlowCompletion.IsCompleted)
            return lowerLayerProvider().ValueOrThrow(LayerKind.Tls);

        return receiverProvider().ValueOrThrow(LayerKind.Tls);
    }

    private Optional<ILayerProvider> GetLowerLayerProvider()
    {
        var provider = lowerLayer as ILayerProvider;

        if(provider != null)
            return MaybeFactory.Some<ILayerProvider>(provider);

        return Optional<ILayerProvider>.None;
    }

    private Optional<ILayerProvider> GetReceiverProvider()
    {
        // The receiver is set once in SetupConnection, so this check gives the same answer for the
        // whole life of the channel.
        var provider = receiver as ILayerProvider;

        if(provider != null)
            return MaybeFactory.Some<ILayerProvider>(provider);

        return Optional<ILayerProvider>.None;
    }

    private async Task ShutdownLowerLayerConnection()
    {
        logger.Write(LogLevel.Verbose, "TLS", "Tls13Channel - shutting down lower layer.");
        // Awaits the wrapped lower layer and then awaits that channel's own shutdown.
        await (await LowerLayerTask.ConfigureAwait(false)).ShutdownAsync().ConfigureAwait(false);
    }

    private async Task DisposeLowerLayerConnection()
    {
        logger.Write(LogLevel.Verbose, "TLS", "Tls13Channel - Disposing LowerLayer.");
        // Disposes the same lower-layer instance that was passed to the constructor and wrapped in
        // sharedLowerLayer.
        await (await LowerLayerTask.ConfigureAwait(false)).DisposeAsync().ConfigureAwait(false);
    }
}
