/*
 * Exposes a Socket as an asynchronous channel by turning SocketAsyncEventArgs operations into
 * tasks. ReadAsync and WriteAsync each put a fresh TaskCompletionSource into their direction's
 * event args and start the socket operation, and OnOperationCompleted, reached from the Completed
 * event or called directly when the socket finishes synchronously, resolves that source from the
 * args' result. Shutdown and close run through the OperationGate. Disposing shuts down the send
 * side, then closes, which disposes the socket and both event args and cancels the tasks still
 * recorded as pending.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex.Utils.Functional;

internal class SocketChannel : ChannelBase, IChannelReader, IChannelLifetime, IDisposable, IAsyncDisposable, IAsyncDisposableChannel, IEndpointProvider
{
    /// <summary>
    /// Cached delegates let StartOperation run the same start-and-complete path for receive and
    /// send.
    /// </summary>
    private static readonly Func<Socket, SocketAsyncEventArgs, bool> ReceiveOperation = StartReceive;
    private static readonly Func<Socket, SocketAsyncEventArgs, bool> SendOperation = StartSend;

    private readonly OperationGate<SocketChannel> gate;
    private bool disposed;
    private Socket socket;
    /// <summary>
    /// One args object per direction is reused for every call, so at most one read and one write
    /// may be in flight at once.
    /// </summary>
    private SocketAsyncEventArgs receiveArgs;
    private SocketAsyncEventArgs sendArgs;
    /// <summary>
    /// Latest read and write sources, kept so CancelPending can cancel them on close.
    /// </summary>
    private TaskCompletionSource<int> readCompletion;
    private TaskCompletionSource<int> writeCompletion;

    public SocketChannel(Socket socket)
    {
        if (socket == null) throw new ArgumentNullException("socket");

        this.socket = socket;
        gate = new OperationGate<SocketChannel>();
        receiveArgs = CreateEventArgs();
        sendArgs = CreateEventArgs();
        disposed = false;
        readCompletion = null;
        writeCompletion = null;
    }

    public virtual Task<int> ReadAsync(ArraySegment<byte> buffer)
    {
        gate.ThrowIfDisposed();
        var completion = new TaskCompletionSource<int>();
        readCompletion = completion;
        StartOperation(completion, buffer, ReceiveOperation, receiveArgs);
        return completion.Task;
    }

    public virtual Task<int> WriteAsync(ArraySegment<byte> buffer)
    {
        gate.ThrowIfDisposed();
        // Unlike ReadAsync, writes also check the gate's shutdown state, so reading can go on
        // after ShutdownAsync ends the send side.
        gate.ThrowIfShutdown();
        var completion = new TaskCompletionSource<int>();
        writeCompletion = completion;
        StartOperation(writeCompletion, buffer, SendOperation, sendArgs);
        return completion.Task;
    }

    public virtual Task ShutdownAsync()
    {
        gate.ThrowIfDisposed();
        return ShutdownCore();
    }

    /// <summary>
    /// Blocks the calling thread until the asynchronous shutdown and close finish.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().Wait();

    public ValueTask DisposeAsync() => DisposeCoreAsync();

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
            return;

        // Each disposal step is guarded separately so a failure in one still lets the later ones
        // run, and pending tasks are canceled last.
        FuncUtils.WithExceptionGuard(DisposeSocket);
        FuncUtils.WithExceptionGuard(DisposeReceiveArgs);
        FuncUtils.WithExceptionGuard(DisposeSendArgs);
        CancelPending();
    }

    protected virtual Task ShutdownSocket()
    {
        try
        {
            socket.Shutdown(SocketShutdown.Send);
        }
        catch (SocketException ex)
        {
            int errorCode = EndPointResolver.GetErrorCode(ex);
            // connection aborted, connection reset or not a socket
            if (errorCode != 10053 && errorCode != 10054 && errorCode != 10038)
                throw;
        }
        return CompletedTasks.Completed;
    }

    private SocketAsyncEventArgs CreateEventArgs()
    {
        var args = new SocketAsyncEventArgs { UserToken = null };
        args.Completed += OnOperationCompleted;
        return args;
    }

    private void StartOperation(TaskCompletionSource<int> completion, ArraySegment<byte> buffer, Func<Socket, SocketAsyncEventArgs, bool> operation, SocketAsyncEventArgs args)
    {
        args.SetBuffer(buffer.Array, buffer.Offset, buffer.Count);
        args.UserToken = completion;
        // ReceiveAsync and SendAsync return false when the operation completed synchronously, and
        // then Completed is not raised, so the handler is called directly.
        if (!operation(socket, args))
            OnOperationCompleted(args, args);
    }

    private static void OnOperationCompleted(object sender, SocketAsyncEventArgs args)
    {
        TaskCompletionSource<int> completion = null;
        Exception error = null;
        int? bytesTransferred = null;
        bool canceled = false;

        try
        {
            // The source travels in UserToken, which lets one static handler serve both
            // directions.
            completion = (TaskCompletionSource<int>)args.UserToken;
            if (args.SocketError != SocketError.Success)
                error = new SocketException((int)args.SocketError);
            else
                bytesTransferred = args.BytesTransferred;
        }
        catch (ObjectDisposedException)
        {
            // An ObjectDisposedException while reading the args, as when they were disposed during
            // close, cancels the task instead of faulting it.
            canceled = true;
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            try
            {
                // Clearing UserToken before resolving leaves the args holding no finished source
                // when the task's continuations run.
                args.UserToken = null;
                if (canceled)
                    completion.TrySetCanceled();
                else if (error != null)
                    completion.TrySetException(error);
                else
                    completion.TrySetResult(bytesTransferred.Value);
            }
            catch (Exception ex)
            {
                // If resolving fails, that error faults the task so the caller does not wait on a
                // source that never completes.
                completion.TrySetException(ex);
            }
        }
    }

    private void DisposeOnce()
    {
        // A repeated close only cancels recorded pending tasks; the socket and args are disposed
        // once, and disposed is set only after Dispose(true) returns.
        if (disposed)
        {
            CancelPending();
            return;
        }

        Dispose(true);
        disposed = true;
    }

    private Task ShutdownCore() => gate.RunShutdownAsync(ShutdownSocket);

    private async ValueTask DisposeCoreAsync()
    {
        try
        {
            // Shutdown runs before close so the send side is ended before the socket is disposed;
            // failures of either step are swallowed so disposal does not throw.
            await FuncUtils.WithTaskExceptionGuard(ShutdownCore).ConfigureAwait(false);
            await FuncUtils.WithTaskExceptionGuard(CloseCore).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    private void CancelPending()
    {
        TaskCompletionSource<int> read = readCompletion;
        if (read != null)
            read.TrySetCanceled();

        TaskCompletionSource<int> write = writeCompletion;
        if (write != null)
            write.TrySetCanceled();
    }

    public override string ToString()
    {
        gate.ThrowIfDisposed();
        return StringFormatter.Format("Channel Info: {0}", new object[] { gate });
    }

    private static bool StartReceive(Socket socket, SocketAsyncEventArgs args) => socket.ReceiveAsync(args);

    private static bool StartSend(Socket socket, SocketAsyncEventArgs args) => socket.SendAsync(args);

    Optional<Endpoint> IEndpointProvider.Endpoint
    {
        get => Optional<Endpoint>.None;
    }

    Optional<Socket> IEndpointProvider.Socket
    {
        get => (Optional<Socket>)socket;
    }

    private void DisposeSocket()
    {
        ((IDisposable)socket).Dispose();
        socket = null;
    }

    private void DisposeReceiveArgs()
    {
        receiveArgs.Dispose();
        receiveArgs = null;
    }

    private void DisposeSendArgs()
    {
        sendArgs.Dispose();
        sendArgs = null;
    }

    private Task CloseCore() => gate.RunCloseAsync(CloseInternal);

    private Task CloseInternal()
    {
        DisposeOnce();
        return CompletedTasks.Completed;
    }
}
