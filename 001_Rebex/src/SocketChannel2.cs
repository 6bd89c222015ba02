using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Represents a channel that provides access to the data transmitted over an underlying endpoint.
/// </summary>
internal sealed class SocketChannel2 : ChannelBase, IChannelReader, IChannelLifetime, IDisposable, IAsyncDisposable, IAsyncDisposableChannel, IEndpointProvider
{
    /// <summary>
    /// Synchronizes the calls to this instance in case of shared use.
    /// </summary>
    private readonly OperationGate<SocketChannel2> _semaphore;

    /// <summary>
    /// The underlying <see cref="Endpoint"/> instance.
    /// </summary>
    private Endpoint _socket;

    /// <summary>
    /// Initializes a new instance of the <see cref="SocketChannel2"/> class.
    /// </summary>
    /// <param name="socket">The underlying <see cref="Endpoint"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="socket"/> is <see langword="null"/>.</exception>
    public SocketChannel2(Endpoint socket)
    {
        if (socket is null)
        {
            throw new ArgumentNullException(nameof(socket));
        }

        _socket = socket;

        // disable the timeout so that send and receive operations block until they complete
        socket.Timeout = -1;

        _semaphore = new OperationGate<SocketChannel2>();
    }

    public void Dispose()
    {
        // Blocks the caller until the asynchronous dispose finishes, so the socket is released
        // before this returns.
        DisposeAsync().AsTask().Wait();
    }

    public ValueTask DisposeAsync()
    {
        return DisposeCoreAsync();
    }

    public Task<int> WriteAsync(ArraySegment<byte> buffer)
    {
        _semaphore.ThrowIfDisposed();
        _semaphore.ThrowIfShutdown();
        // The write slot is taken before the task is built, so a concurrent or post-shutdown send
        // fails at the call rather than inside the task.
        _semaphore.BeginWrite();

        return CompletedTasks.FromFunc<int>(() =>
        {
            try
            {
                return _socket.Send(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None);
            }
            finally
            {
                // Released in finally so a failed send does not leave the write slot held.
                _semaphore.EndWrite();
            }
        });
    }

    public Task<int> ReadAsync(ArraySegment<byte> bufferSegment)
    {
        _semaphore.ThrowIfDisposed();
        // There is no shutdown check here because shutdown closes only the sending side, so reads
        // remain valid afterwards.
        _semaphore.BeginRead();

        return CompletedTasks.FromFunc<int>(() =>
        {
            try
            {
                return _socket.Receive(bufferSegment.Array, bufferSegment.Offset, bufferSegment.Count, SocketFlags.None);
            }
            catch (SocketException ex)
            {
                var errorCode = EndPointResolver.GetErrorCode(ex);

                // These error codes are reported as zero bytes read, which callers see as end of
                // data instead of an exception.
                switch (errorCode)
                {
                    case (int)SocketError.Interrupted:
                    case 995:
                    case (int)SocketError.WouldBlock:
                        return 0;
                    default:
                        throw;
                }
            }
            catch (ObjectDisposedException)
            {
                // A socket disposed during the read also counts as end of data.
                return 0;
            }
            finally
            {
                // Released on every path, including a rethrown socket error.
                _semaphore.EndRead();
            }
        });
    }

    public Task ShutdownAsync()
    {
        _semaphore.ThrowIfDisposed();

        return ShutdownCoreAsync();
    }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override string ToString()
    {
        _semaphore.ThrowIfDisposed();
        return StringFormatter.Format("Channel Info: {0}", new object[] { _semaphore });
    }

    private async ValueTask DisposeCoreAsync()
    {
        try
        {
            // Shutdown runs before dispose so the send side is closed before the socket is
            // released.
            try
            {
                await ShutdownCoreAsync().ConfigureAwait(false);
            }
            finally
            {
                await _semaphore.RunDispose(DisposeSocketAsync).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // we're closing the socket on dispose, just eat up any exception that may be thrown when closing the socket
        }
    }

    private Task ShutdownCoreAsync()
    {
        return _semaphore.RunShutdown(ShutdownSocketAsync);
    }

    public Optional<Endpoint> Endpoint => MaybeFactory.From<Endpoint>(_socket);

    public Optional<Socket> Socket => Optional<Socket>.None;

    private Task DisposeSocketAsync()
    {
        // The field is swapped to null first, so only one caller ever disposes or closes the
        // socket.
        var s = Interlocked.Exchange<Endpoint>(ref _socket, null);
        if (s is null)
        {
            return CompletedTasks.Completed;
        }

        if (s is IDisposable d)
        {
            d.Dispose();
        }
        else
        {
            s.Close();
        }

        return CompletedTasks.Completed;
    }

    private Task ShutdownSocketAsync()
    {
        // Only sending is shut down, so data still arriving from the peer can be read.
        _socket.Shutdown(SocketShutdown.Send);
        return CompletedTasks.Completed;
    }
}
