/*
 * Exposes an IChannel through a blocking, socket-like interface: Send, Receive, Write and Read,
 * plus the readiness checks Poll and WaitForRead. A readiness check with nothing buffered starts a
 * read-ahead into an internal 8192-byte buffer and keeps the task in pendingRead. The next Read
 * waits for that task, marks end of stream when it yields zero bytes, and hands out the buffered
 * bytes over as many calls as needed. With nothing pending or buffered, Read goes straight to the
 * channel using the caller's buffer. Blocking channel calls are bounded by Timeout when it is
 * positive, reconnecting always throws, and disposing the adapter disposes the channel.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;


internal class ChannelSocketAdapter : ISocketWrapper, IConnection, System.IDisposable
{
    
    private const string ReconnectErrorMessage = "ChannelToRebexSocketAdapter - could not reconnect socket.";
    
    private readonly IChannel channel;
    
    private readonly EndPoint localEndPoint;
    
    private readonly EndPoint remoteEndPoint;
    
    private bool disposed = false;
    
    /// <summary>
    /// Read-ahead started by WaitForRead; Read waits on it, clears it, and then serves the bytes it
    /// delivered from readBuffer.
    /// </summary>
    private Task<int> pendingRead = null;
    
    /// <summary>
    /// Stays default until the first read-ahead allocates it. Afterwards it holds the bytes not yet
    /// handed to a Read caller.
    /// </summary>
    private DataBuffer<byte> readBuffer = default(DataBuffer<byte>);
    
    /// <summary>
    /// Set once a read-ahead completes with zero bytes. From then on Read returns 0 and WaitForRead
    /// reports ready without touching the channel.
    /// </summary>
    private readonly AtomicFlag endOfStream;
    
    /// <summary>
    /// -1 means no limit; the Timeout setter folds every non-positive value into -1.
    /// </summary>
    private int timeout = -1;
    
    public ChannelSocketAdapter(IChannel channel, EndPoint localEndPoint, EndPoint remoteEndPoint)
    {
        if ((channel == null))
        {
            throw new System.ArgumentNullException("channel");
        }
        if ((localEndPoint == null))
        {
            throw new System.ArgumentNullException("localEndPoint");
        }
        if ((remoteEndPoint == null))
        {
            throw new System.ArgumentNullException("remoteEndPoint");
        }
        this.channel = channel;
        this.localEndPoint = localEndPoint;
        this.remoteEndPoint = remoteEndPoint;
        this.endOfStream = new AtomicFlag();
    }
    
    /// <summary>
    /// The flag is set only after the channel's Dispose returns, so if that call throws, a later
    /// Dispose tries again. A second successful call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }
        this.ReleaseChannel(true);
        this.disposed = true;
    }
    
    public bool Poll(int microSeconds)
    {
        return this.WaitForRead(microSeconds, ReadMode2.Read);
    }
    
    public int Receive(byte[] buffer, int offset, int count)
    {
        this.ThrowIfDisposed();
        return this.Read(buffer, offset, count, SocketFlags.None);
    }
    
    public int Send(byte[] buffer, int offset, int count)
    {
        this.ThrowIfDisposed();
        return this.Write(buffer, offset, count, SocketFlags.None);
    }
    
    public int Timeout
    {
        get
        {
            this.ThrowIfDisposed();
            return timeout;
        }
        
        set
        {
            this.ThrowIfDisposed();
            // Example: setting 0 or -20 stores -1, so ApplyTimeout leaves channel tasks unbounded;
            // setting 5000 bounds each blocking call to 5000 ms.
            timeout = ((value <= 0) ? -1 : value);
        }
    }
    
    public bool CanRead
    {
        get
        {
            this.ThrowIfDisposed();
            return true;
        }
    }
    
    public EndPoint LocalEndPoint
    {
        get
        {
            this.ThrowIfDisposed();
            return localEndPoint;
        }
    }
    
    public EndPoint RemoteEndPoint
    {
        get
        {
            this.ThrowIfDisposed();
            return remoteEndPoint;
        }
    }
    
    /// <summary>
    /// Returns true when a Read would not block on a new channel read: bytes are already buffered,
    /// the read-ahead has finished, or end of stream was reached. Otherwise it starts or waits for
    /// a read-ahead for up to microSeconds.
    /// </summary>
    public bool WaitForRead(int microSeconds, ReadMode2 mode)
    {
        this.ThrowIfDisposed();
        if (((this.pendingRead == null) 
                    && !(this.readBuffer.IsEmpty 
                    || (this.readBuffer.Count == 0))))
        {
            return true;
        }
        // With a read-ahead already running, it first checks without waiting and yields the thread
        // once if the task is unfinished, then waits for the given time.
        if ((this.pendingRead != null))
        {
            if ((this.WaitForPendingRead(0) == false))
            {
                System.Threading.Thread.Sleep(0);
            }
            return this.WaitForPendingRead(microSeconds);
        }
        if (this.endOfStream.IsSet)
        {
            return true;
        }
        // The 8192-byte array is created on first use and kept; later read-aheads refill the same
        // buffer.
        if (this.readBuffer.IsEmpty)
        {
            this.readBuffer = ArrayExtensions2.AsSegment<byte>(new byte[8192]);
        }
        this.pendingRead = this.channel.ReadAsync(this.readBuffer);
        return this.WaitForPendingRead(microSeconds);
    }
    
    /// <summary>
    /// The adapter wraps a channel that is already connected, so both Connect overloads throw
    /// InvalidOperationException, or ObjectDisposedException after disposal.
    /// </summary>
    public void Connect(EndPoint remoteEP)
    {
        this.ThrowIfDisposed();
        this.ThrowCannotReconnect();
    }
    
    public void Connect(string host, int port)
    {
        this.ThrowIfDisposed();
        this.ThrowCannotReconnect();
    }
    
    /// <summary>
    /// Result blocks the caller until the channel write finishes, or until the timeout wrapper ends
    /// it when Timeout is positive; the written count is the channel's own result.
    /// </summary>
    public int Write(byte[] buffer, int offset, int count, SocketFlags socketFlags)
    {
        this.ThrowIfDisposed();
        ArraySegment<byte> segment = new ArraySegment<byte>(buffer, offset, count);
        Task<int> writeTask = this.ApplyTimeout(this.channel.WriteAsync(segment));
        TaskExtensions2.ThrowFirstInnerException(writeTask);
        return writeTask.Result;
    }
    
    /// <summary>
    /// There are four paths: empty target or end of stream returns 0; bytes buffered with no
    /// read-ahead running are copied out; with neither, the channel reads straight into the
    /// caller's buffer; otherwise it waits for the read-ahead and serves from it.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count, SocketFlags socketFlags)
    {
        this.ThrowIfDisposed();
        DataBuffer<byte> target = ArrayExtensions2.Slice<byte>(buffer, offset, count);
        if (target.IsEmpty)
        {
            return 0;
        }
        if (this.endOfStream.IsSet)
        {
            return 0;
        }
        if (((this.pendingRead == null) 
                    && (this.readBuffer.Count != 0)))
        {
            return this.ConsumeBuffered(target);
        }
        if ((this.pendingRead == null))
        {
            Task<int> readTask = this.ApplyTimeout(this.channel.ReadAsync(target));
            TaskExtensions2.ThrowFirstInnerException(readTask);
            return readTask.Result;
        }
        Task<int> pendingTask = this.ApplyTimeout(this.pendingRead);
        TaskExtensions2.ThrowFirstInnerException(pendingTask);
        // Cleared before the buffer is sliced, so later calls see the bytes as buffered data
        // rather than as a running read.
        this.pendingRead = null;
        int bytesRead = pendingTask.Result;
        if ((bytesRead == 0))
        {
            this.endOfStream.TryAcquire();
        }
        // Trims the 8192-byte buffer to what arrived. Example: 300 bytes read leaves a 300-byte
        // slice, and a zero-byte read leaves an empty slice, so ConsumeBuffered returns 0.
        this.readBuffer = this.readBuffer.Slice(0, bytesRead);
        return this.ConsumeBuffered(target);
    }
    
    public void Shutdown(SocketShutdown how)
    {
        this.ThrowIfDisposed();
        // Shutting down only the receive side is a no-op. Send or Both blocks until the channel's
        // ShutdownAsync completes.
        if ((how == SocketShutdown.Receive))
        {
            return;
        }
        this.channel.ShutdownAsync().Wait();
    }
    
    public void Close()
    {
        this.Dispose();
    }
    
    protected void ReleaseChannel(bool disposing)
    {
        if (disposing)
        {
            this.channel.Dispose();
        }
    }
    
    private Task<int> ApplyTimeout(Task<int> task)
    {
        if ((this.timeout == -1))
        {
            return task;
        }
        return TaskExtensions2.WithMillisecondsTimeout<int>(task, timeout);
    }
    
    private void ThrowIfDisposed()
    {
        if (this.disposed)
        {
            throw new System.ObjectDisposedException(typeof(ChannelSocketAdapter).FullName);
        }
    }
    
    private void ThrowCannotReconnect()
    {
        throw new System.InvalidOperationException(ReconnectErrorMessage);
    }
    
    /// <summary>
    /// Converts microseconds to milliseconds by scaling and rounding. Example: 250000 µs waits 250
    /// ms. Zero or negative skips waiting and only reports whether the read-ahead has finished.
    /// </summary>
    private bool WaitForPendingRead(int microSeconds)
    {
        if ((microSeconds > 0))
        {
            int milliseconds = Convert.ToInt32((microSeconds * 0.001));
            this.pendingRead.Wait(milliseconds);
        }
        return this.pendingRead.IsCompleted;
    }
    
    /// <summary>
    /// Copies as many buffered bytes as fit. Example: 100 buffered and a 40-byte target copies 40
    /// and leaves a 60-byte slice. A later 100-byte target takes the remaining 60, and the buffer
    /// is then rebuilt over its whole backing array for the next read-ahead.
    /// </summary>
    private int ConsumeBuffered(DataBuffer<byte> target)
    {
        int n = Math.Min(target.Length, this.readBuffer.Length);
        DataBuffer<byte> o = this.readBuffer.Slice(0, n);
        o.CopyTo(target);
        this.readBuffer = ((n < this.readBuffer.Length) ? this.readBuffer.Slice(n) : BufferUtil2.Reset(ArrayExtensions2.AsSegment<byte>(this.readBuffer.Array)));
        return n;
    }
}
