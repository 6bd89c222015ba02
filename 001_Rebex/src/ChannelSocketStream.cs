/*
 * Adapts a ChannelBase to blocking, socket-style calls: Read, Write, Send and Receive wait on the
 * channel's asynchronous tasks, bounded by Timeout when one is set. Poll starts a channel read
 * into an internal buffer and reports whether it has finished, and the next Receive collects that
 * read and hands out its bytes before any new read goes to the channel. pendingRead, buffered and
 * endOfStream carry this state from Poll to Receive. Connect always throws, and disposing disposes
 * the channel.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

internal class ChannelSocketStream : Endpoint, ISelectable, IDisposable
{
    private const string ReconnectErrorMessage = "ChannelToRebexSocketAdapter - could not reconnect socket.";
    private const int ReadBufferSize = 8192;

    private readonly ChannelBase channel;
    private readonly EndPoint localEndPoint;
    private readonly EndPoint remoteEndPoint;
    private bool disposed;
    /// <summary>
    /// Read started by Poll and not yet collected; while it is set, Receive must finish it before
    /// serving any data.
    /// </summary>
    private Task<int> pendingRead;
    /// <summary>
    /// Bytes brought in by a polled read that Receive has not yet handed out.
    /// </summary>
    private Segment<byte> buffered;
    /// <summary>
    /// Latched once a polled read returns 0 bytes; from then on Poll reports readable and Receive
    /// returns 0 without calling the channel.
    /// </summary>
    private readonly AtomicLatch endOfStream;
    private int timeout;

    public ChannelSocketStream(ChannelBase channel, EndPoint localEndPoint, EndPoint remoteEndPoint)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        if (localEndPoint == null) throw new ArgumentNullException("localEndPoint");
        if (remoteEndPoint == null) throw new ArgumentNullException("remoteEndPoint");

        this.channel = channel;
        this.localEndPoint = localEndPoint;
        this.remoteEndPoint = remoteEndPoint;
        endOfStream = new AtomicLatch();
        timeout = -1;
    }

    public void Dispose()
    {
        if (disposed) return;
        ReleaseResources(true);
        disposed = true;
    }

    public bool Poll(int microSeconds) => Poll(microSeconds, PollMode.SelectRead);

    public int Read(byte[] buffer, int offset, int count)
    {
        CheckDisposed();
        return Receive(buffer, offset, count, SocketFlags.None);
    }

    public int Write(byte[] buffer, int offset, int count)
    {
        CheckDisposed();
        return Send(buffer, offset, count, SocketFlags.None);
    }

    public int Timeout
    {
        get
        {
            CheckDisposed();
            return timeout;
        }
        set
        {
            CheckDisposed();
            // Zero or a negative value turns the timeout off: setting 0 stores -1, so ApplyTimeout
            // returns tasks unchanged.
            timeout = value <= 0 ? -1 : value;
        }
    }

    public bool CanRead
    {
        get
        {
            CheckDisposed();
            return true;
        }
    }

    /// <summary>
    /// The channel is open when the adapter is made and cannot be reconnected, so it counts as
    /// connected until it is closed.
    /// </summary>
    public bool Connected => !disposed;

    public EndPoint LocalEndPoint
    {
        get
        {
            CheckDisposed();
            return localEndPoint;
        }
    }

    public EndPoint RemoteEndPoint
    {
        get
        {
            CheckDisposed();
            return remoteEndPoint;
        }
    }

    public bool Poll(int microSeconds, PollMode mode)
    {
        CheckDisposed();

        // Data left over from an earlier polled read is readable without waiting.
        if (pendingRead == null && !buffered.IsEmpty && buffered.Count != 0)
            return true;

        if (pendingRead != null)
        {
            // When the read is not done yet, Sleep(0) yields the thread once before the timed
            // wait, giving the read's completion a chance to run.
            if (!WaitForPendingRead(0))
                Thread.Sleep(0);
            return WaitForPendingRead(microSeconds);
        }

        if (endOfStream.IsLocked)
            return true;

        if (buffered.IsEmpty)
            buffered = ArrayExtensions2.AsSegment(new byte[ReadBufferSize]);

        // The read fills the internal buffer because no caller buffer exists yet; Receive copies
        // from it later.
        pendingRead = channel.ReadAsync((ArraySegment<byte>)buffered);
        return WaitForPendingRead(microSeconds);
    }

    public void Connect(EndPoint remoteEP)
    {
        CheckDisposed();
        ThrowReconnectNotSupported();
    }

    public void Connect(string host, int port)
    {
        CheckDisposed();
        ThrowReconnectNotSupported();
    }

    public int Send(byte[] buffer, int offset, int count, SocketFlags socketFlags)
    {
        CheckDisposed();
        var segment = new ArraySegment<byte>(buffer, offset, count);
        Task<int> task = ApplyTimeout(channel.WriteAsync(segment));
        TaskExtensions2.WaitRethrowFirst(task);
        return task.Result;
    }

    public int Receive(byte[] buffer, int offset, int count, SocketFlags socketFlags)
    {
        CheckDisposed();
        Segment<byte> target = ArrayExtensions2.AsSegment(buffer, offset, count);

        if (target.IsEmpty)
            return 0;

        if (endOfStream.IsLocked)
            return 0;

        // Leftover polled bytes are served first so they stay ahead of newer data.
        if (pendingRead == null && buffered.Count != 0)
            return CopyBuffered(target);

        if (pendingRead == null)
        {
            Task<int> readTask = ApplyTimeout(channel.ReadAsync((ArraySegment<byte>)target));
            TaskExtensions2.WaitRethrowFirst(readTask);
            return readTask.Result;
        }

        // pendingRead is cleared only after the wait succeeds, so a timeout or error leaves the
        // read pending for a later call.
        Task<int> pendingTask = ApplyTimeout(pendingRead);
        TaskExtensions2.WaitRethrowFirst(pendingTask);
        pendingRead = null;
        int bytesRead = pendingTask.Result;
        if (bytesRead == 0)
            endOfStream.TryAcquire();

        // Trims buffered to the bytes actually read: an 8192-byte buffer with 300 bytes read
        // leaves 300 to copy, and 0 read copies nothing and returns 0.
        buffered = buffered.Slice(0, bytesRead);
        return CopyBuffered(target);
    }

    public void Shutdown(SocketShutdown how)
    {
        CheckDisposed();
        // A receive-only shutdown is ignored; otherwise the call blocks until the channel's
        // shutdown task ends.
        if (how == SocketShutdown.Receive)
            return;
        channel.ShutdownAsync().Wait();
    }

    public void Close() => Dispose();

    protected void ReleaseResources(bool disposing)
    {
        if (disposing)
            channel.Dispose();
    }

    private Task<int> ApplyTimeout(Task<int> task)
    {
        if (timeout == -1)
            return task;
        return TaskExtensions2.WithTimeoutMilliseconds<int>(task, timeout);
    }

    private void CheckDisposed()
    {
        if (disposed)
            throw new ObjectDisposedException(typeof(ChannelSocketStream).FullName);
    }

    private void ThrowReconnectNotSupported() => throw new InvalidOperationException(ReconnectErrorMessage);

    private bool WaitForPendingRead(int microSeconds)
    {
        if (microSeconds > 0)
        {
            // Converts microseconds to milliseconds, so 1200 µs waits 1 ms; zero or less skips the
            // wait and only reports the current state.
            int milliseconds = Convert.ToInt32(microSeconds * 0.001);
            pendingRead.Wait(milliseconds);
        }
        return pendingRead.IsCompleted;
    }

    private int CopyBuffered(Segment<byte> target)
    {
        int count = Math.Min(target.Length, buffered.Length);
        Segment<byte> source = buffered.Slice(0, count);
        source.CopyTo(target);
        // With 300 bytes buffered, a 100-byte target copies 100 and keeps the last 200; when the
        // target takes everything, buffered becomes an empty segment over the same array.
        buffered = count < buffered.Length
            ? buffered.Slice(count)
            : SegmentExtensions.ToEmpty(ArrayExtensions2.AsSegment(buffered.Array));
        return count;
    }
}
