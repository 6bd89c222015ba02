using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Rebex;
using Rebex.Utils.Functional;

#nullable enable
    /// <summary>
    /// Protocol layer for handling TLS 1.3 conversation. 
    /// </summary>
    internal class Tls13Channel : IRecordChannel, IChannel, IAsyncReaderWriter, IAsyncReader, IDisposable, IAsyncDisposable, IAsyncWriter, ITimedReader, ISocketProvider, IJob
    {
        /// <summary>
        /// Channel type identifier.
        /// </summary>
        public string Label => "Tls13Channel";

        /// <summary>
        /// Gets channel identifier (number unique in the current process).
        /// </summary>
        public int Priority
        {
            get
            {
                ThrowIfDisposed();
                return id;
            }
        }

        /// <summary>
        /// Gets the lower layer of the channel.
        /// </summary>
        public Task<IChannel> PendingConnection
        {
            get
            {
                ThrowIfDisposed();
                return lowerLayerTask;
            }
        }

        /// <summary>
        /// Gets a task that completes when the handshake is done.
        /// </summary>
        public Task FlushAsync2
        {
            get
            {
                ThrowIfDisposed();
                return handshakeController.Completion;
            }
        }

        /// <summary>
        /// Gets a task reading the type of the next handshake message.
        /// </summary>
        public Task<HandshakeMessageType> ReadRecordTypeAsync
        {
            get
            {
                ThrowIfDisposed();
                return handshakeController.ReadTypeAsync();
            }
        }

        /// <summary>
        /// Returns the transport wrapper provided by the lower layer. 
        /// </summary>
        Optional<ISocketWrapper> ISocketProvider.StreamHandle2
        {
            get
            {
                ThrowIfDisposed();
                Optional<ISocketProvider> m = GetLowerSocketProvider();

                // The lower layer may not be a socket provider, or may have no wrapper, so the
                // nested optional is flattened to a single None in either case.
                return OptionalExtensions.Flatten(OptionalExtensions.Select(m, p => p.StreamHandle2));
            }
        }

        /// <summary>
        /// Gets socket associated with this object.
        /// </summary>
        Optional<Socket> ISocketProvider.SocketHandle2
        {
            get
            {
                ThrowIfDisposed();
                Optional<ISocketProvider> m = GetLowerSocketProvider();

                return OptionalExtensions.Flatten(OptionalExtensions.Select(m, p => p.SocketHandle2));
            }
        }

        /// <summary>
        /// Ensures that this object has not been disposed.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if (disposed)
                ExceptionHelper.ThrowDisposed(GetType());
        }

        /// <summary>
        /// Interlocked keeps ids unique across threads. The first channel in the process gets 1.
        /// </summary>
        private static int GetId() => Interlocked.Increment(ref idCounter);

        /// <summary>
        /// Initializes the instance. 
        /// </summary>
        private void InitSublayers(IChannel chan)
        {
            session = dataFlowEntryNodesFactory.CreateSession(chan, Priority, logger, channelSettings);

            sender = session.Sender;
            receiver = session.Receiver;
            handshakeController = session.HandshakeController;
        }

        private Optional<ISocketProvider> GetLowerSocketProvider()
        {
            // A lower layer that does not implement ISocketProvider yields None rather than an
            // error.
            if (this.lowerLayer is ISocketProvider c)
                return ListFactory.Some(c);

            return Optional<ISocketProvider>.None;
        }

        private IJob GetCurrentJob()
        {
            // Until the handshake completes, scheduled work goes to the lower layer's job. After
            // that it goes to the receiver's job. When the chosen layer is not an IJob,
            // NullJob.Instance stands in, so ExecuteAsync always has something to run.
            if (!FlushAsync2.IsCompleted)
                return lowerLayerJob().ValueOr(NullJob.Instance);

            return receiverJob().ValueOr(NullJob.Instance);
        }

        private Optional<IJob> GetLowerLayerJob()
        {
            if (this.lowerLayer is IJob c)
                return ListFactory.Some(c);

            return Optional<IJob>.None;
        }

        private Optional<IJob> GetReceiverJob()
        {
            if (this.receiver is IJob c)
                return ListFactory.Some(c);

            return Optional<IJob>.None;
        }

        /// <summary>
        /// Sends the handshake message.
        /// </summary>
        public virtual Task SendAsync(HandshakeOptions options)
        {
            ThrowIfDisposed();

            return handshakeController.SendAsync(options);
        }

        /// <summary>
        /// Waits for the handshake to complete and receives from the lower layer.
        /// </summary>
        public async Task<int> ReceiveAsync(SendOptions options)
        {
            ThrowIfDisposed();

            // Data calls wait for the handshake first, so no application data passes before the
            // handshake controller reports completion. A faulted handshake surfaces here as the
            // exception from this await.
            await handshakeController.Completion.ConfigureAwait(false);
            return await receiver.ReceiveAsync(options).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for the handshake to complete and receives from the lower layer.
        /// </summary>
        public async Task<int> ReceiveAsync(SendOptions options, TimeSpan timeout)
        {
            ThrowIfDisposed();

            await handshakeController.Completion.ConfigureAwait(false);
            return await receiver.ReceiveAsync(options, timeout).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for the handshake to complete and writes the given buffer.
        /// </summary>
        /// <param name="buffer">The data to send.</param>
        public virtual async Task<int> WriteAsync(ArraySegment<byte> buffer)
        {
            ThrowIfDisposed();

            await handshakeController.Completion.ConfigureAwait(false);

            return await receiver.WriteAsync(buffer).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for the handshake to complete and reads data into the provided buffer.
        /// </summary>
        public virtual async Task<int> ReadAsync(ArraySegment<byte> buffer)
        {
            ThrowIfDisposed();

            await handshakeController.Completion.ConfigureAwait(false);

            return await sender.ReadAsync(buffer).ConfigureAwait(false);
        }

        /// <summary>
        /// Shuts down the channel and the underlying connection.
        /// </summary>
        public virtual async Task FlushAsync()
        {
            ThrowIfDisposed();
            logger.Write(LogLevel.Verbose, "TLS", "Tls13Channel - shutting down.");

            // The sender is flushed before the lower layer is shut down, so the TLS layer gets its
            // last output out while the transport is still open. Either failure is guarded so the
            // other step still runs.
            await FuncUtils.WithTaskExceptionGuard(sender.FlushAsync).ConfigureAwait(false);
            await FuncUtils.WithTaskExceptionGuard(ShutdownLowerLayerAsync).ConfigureAwait(false);
        }

        /// <summary>
        /// The job executed is chosen on every call, so it switches to the receiver once the
        /// handshake completes.
        /// </summary>
        async Task<int> IJob.ExecuteAsync()
        {
            ThrowIfDisposed();

            return await GetCurrentJob().ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Disposes the object and underlying transport.
        /// </summary>
        public virtual void Dispose() => DisposeAsync().AsTask().Wait();

        /// <summary>
        /// Disposes the object and underlying transport.
        /// </summary>
        public virtual async ValueTask DisposeAsync()
        {
            // A repeated call is a no-op. This check comes before any ThrowIfDisposed-guarded
            // member is touched, because FlushAsync would throw on an already disposed instance.
            if (disposed)
                return;

            try
            {
                try
                {
                    // Each teardown step is guarded on its own, so a failure in the flush does not
                    // keep the session or the lower layer from being released. The order is flush,
                    // then session, then lower layer.
                    await FuncUtils.WithTaskExceptionGuard(FlushAsync).ConfigureAwait(false);
                    await FuncUtils.WithTaskExceptionGuard(session.DisposeAsync().AsTask).ConfigureAwait(false);
                    await FuncUtils.WithTaskExceptionGuard(DisposeLowerLayerAsync).ConfigureAwait(false);
                }
                catch (Exception underlyingLayerDisposeException)
                {
                    // Anything that escapes the guards is logged and swallowed, so disposal never
                    // throws to the caller.
                    LogWriter.WriteFormat(logger, LogLevel.Verbose, "TLS", "Tls13Channel - Exception while disposing LowerLayer: {0}", new object[] { underlyingLayerDisposeException });
                }
            }
            finally
            {
                // The flag is set in the finally block so that even a failed teardown marks the
                // channel disposed, and a second DisposeAsync call returns early instead of
                // repeating the shutdown.
                disposed = true;
            }
        }

        private async Task ShutdownLowerLayerAsync()
        {
            logger.Write(LogLevel.Verbose, "TLS", "Tls13Channel - shutting down lower layer.");

            // The lower channel is reached through PendingConnection, which throws once this
            // instance is disposed. That is why these helpers run before the disposed flag is set.
            IChannel lower = await PendingConnection.ConfigureAwait(false);
            await lower.FlushAsync().ConfigureAwait(false);
        }

        private async Task DisposeLowerLayerAsync()
        {
            logger.Write(LogLevel.Verbose, "TLS", "Tls13Channel - Disposing LowerLayer.");

            IChannel lower = await PendingConnection.ConfigureAwait(false);
            await lower.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Initializes the object with lower layer channel.
        /// </summary>
        public Tls13Channel(IChannel lowerLayer, EntryNodeFactory dataFlowEntryNodesFactory, ConnectionOptions channelSettings)
            : this(lowerLayer, dataFlowEntryNodesFactory, FlowModeValues.Default, channelSettings)
        {
        }

        /// <summary>
        /// Initializes the object with lower layer channel and logger.
        /// </summary>
        public Tls13Channel(IChannel lowerLayer, EntryNodeFactory dataFlowEntryNodesFactory, ILogWriter2? logger, ConnectionOptions channelSettings)
        {
            if (lowerLayer == null)
                throw new ArgumentNullException("lowerLayer");

            if (dataFlowEntryNodesFactory == null)
                throw new ArgumentNullException("dataFlowEntryNodesFactory");

            if (channelSettings == null)
                throw new ArgumentNullException("channelSettings");

            // The channel refuses settings whose allowed versions lack ProtocolVersion.Tls13,
            // before any state is built.
            if (!channelSettings.AllowedVersions.Any(v => v == ProtocolVersion.Tls13))
                throw new ArgumentException("TLS 1.3 is not allowed.", "channelSettings");

            this.id = GetId();
            this.lowerLayer = lowerLayer;
            this.dataFlowEntryNodesFactory = dataFlowEntryNodesFactory;
            this.channelSettings = channelSettings;
            // The lower layer already exists, so it is wrapped in a task. The shutdown and dispose
            // paths can then await PendingConnection uniformly.
            this.lowerLayerTask = TaskExtensions2.WrapInTask<IChannel>(lowerLayer);
            this.logger = logger ?? FlowModeValues.Default;

            this.lowerLayerJob = GetLowerLayerJob;
            this.lowerLayerJob = FuncUtils.Memoize(this.lowerLayerJob);
            this.receiverJob = GetReceiverJob;
            this.lowerLayerJob = FuncUtils.Memoize(this.lowerLayerJob);

            // The sublayers are built last, because CreateSession reads Priority, and Priority
            // depends on the id and the disposed flag assigned above.
            this.InitSublayers(lowerLayer);
            this.disposed = false;
        }

        private static int idCounter;
        private readonly EntryNodeFactory dataFlowEntryNodesFactory;
        private readonly ConnectionOptions channelSettings;

        private readonly int id;
        private readonly ILogWriter2 logger;
        private readonly IChannel lowerLayer;
        private readonly Task<IChannel> lowerLayerTask;
        private readonly Func<Optional<IJob>> lowerLayerJob;
        private readonly Func<Optional<IJob>> receiverJob;
        private bool disposed;

        private IHandshakeChannel handshakeController = default!;
        private ITimedReader receiver = default!;
        private IAsyncReaderWriter sender = default!;
        private ConnectionSession session = default!;
    }
