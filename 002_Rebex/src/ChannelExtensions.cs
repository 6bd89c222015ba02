/*
 * Extension methods that run one channel call, or a loop over a whole buffer, through
 * TaskExtensions2 timeout and cancellation wrappers. Whole-buffer writes go WriteAsync →
 * WriteSegmentAsync → TransferAllAsync, which calls channel.ReadAsync repeatedly until the buffer
 * is consumed. ReadFullAsync instead loops over channel.WriteAsync. The single-call methods
 * forward exactly one channel call and return its count. The "ThenClose", "ReadCount…" and
 * "WriteCountThenRead…" variants chain DisposeOnTimeout or DisposeOnTimeoutAndGetResult. These
 * dispose the channel when the wrapped task faulted with a TimeoutException first, then rethrow
 * the fault. No state is kept; each call works only on the channel and buffer it is given.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Helpers that transfer whole buffers over channels, with optional timeouts and cancellation
/// </summary>
internal static class ChannelExtensions
{
    /// <summary>
    /// Loops channel.WriteAsync over the unprocessed tail until every byte of the buffer is
    /// handled. For example, with Count 10 a first call returning 4 leaves remaining 6, so the next
    /// call gets the slice starting at offset 4.
    /// </summary>
    public static async Task ReadFullAsync(this IAsyncWriter channel, DataBuffer<byte> buffer)
    {
        int remaining = buffer.Count;
        while (remaining > 0)
        {
            // The offset Count - remaining is how many bytes earlier calls already handled.
            // ConfigureAwait(false) keeps continuations off the caller's synchronization context.
            int count = await channel.WriteAsync((ArraySegment<byte>)buffer.Slice(buffer.Count - remaining)).ConfigureAwait(false);
            // A zero count means the channel can make no further progress, so the loop stops with
            // EndOfStreamException instead of spinning forever.
            if (count == 0)
                throw new EndOfStreamException();
            remaining -= count;
        }
    }

    /// <summary>
    /// Uses CancellationToken.None, so the only way to stop this transfer early is a fault from the
    /// channel itself.
    /// </summary>
    public static Task WriteAsync(this IAsyncReaderWriter channel, DataBuffer<byte> buffer)
    {
        return WriteSegmentAsync(channel, (ArraySegment<byte>)buffer, CancellationToken.None);
    }

    /// <summary>
    /// The timeout wraps the whole multi-call transfer, not each individual channel call. The
    /// channel is not disposed when the timeout fires.
    /// </summary>
    public static Task WriteWithTimeoutMs(this IAsyncReaderWriter channel, DataBuffer<byte> buffer, int millisecondsTimeout)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithMillisecondsTimeoutNonGeneric(WriteAsync(channel, buffer), millisecondsTimeout);
    }

    public static Task WriteWithTimeout(this IAsyncReaderWriter channel, DataBuffer<byte> buffer, TimeSpan timeout)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithTimeoutNonGeneric(WriteAsync(channel, buffer), timeout);
    }

    /// <summary>
    /// Checks its arguments synchronously, so a bad argument throws here rather than inside the
    /// returned task. The same token is used twice: TransferAllAsync checks it between calls, and
    /// the outer wrapper watches it for the whole task.
    /// </summary>
    public static Task WriteSegmentAsync(this IAsyncReaderWriter channel, ArraySegment<byte> data, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        // A default ArraySegment has a null Array; it is rejected before the conversion to
        // DataBuffer.
        if (data.Array == null) throw new ArgumentException("Array cannot be null.", "data");
        return TaskExtensions2.WithCancellationNonGeneric(TransferAllAsync(channel, (DataBuffer<byte>)data, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// The timeout is applied inside and the cancellation wrapper outside, so a cancellation
    /// observed by the outer wrapper covers the timed task as well.
    /// </summary>
    public static Task WriteFullWithTimeout(this IAsyncReaderWriter channel, DataBuffer<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithCancellationNonGeneric(
            TaskExtensions2.WithTimeoutNonGeneric(WriteSegmentAsync(channel, (ArraySegment<byte>)buffer, cancellationToken), timeout),
            cancellationToken);
    }

    /// <summary>
    /// Same layering as WriteFullWithTimeout, but the timeout is given in milliseconds.
    /// </summary>
    public static Task WriteFullWithDelay(this IAsyncReaderWriter channel, DataBuffer<byte> buffer, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithCancellationNonGeneric(
            TaskExtensions2.WithMillisecondsTimeoutNonGeneric(WriteSegmentAsync(channel, (ArraySegment<byte>)buffer, cancellationToken), millisecondsTimeout),
            cancellationToken);
    }

    /// <summary>
    /// Here the order is reversed: cancellation wraps the write and the timeout is outermost.
    /// ThenRun then passes the finished task to DisposeOnTimeout, which closes the channel only for
    /// a timeout, not for cancellation or other faults.
    /// </summary>
    public static Task WriteThenCloseWithDelay(this IAsyncReaderWriter channel, ArraySegment<byte> data, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.ThenRun(
            TaskExtensions2.WithMillisecondsTimeoutNonGeneric(
                TaskExtensions2.WithCancellationNonGeneric(WriteSegmentAsync(channel, data, cancellationToken), cancellationToken),
                millisecondsTimeout),
            task => DisposeOnTimeout(channel, task));
    }

    public static Task WriteThenCloseWithTimeoutToken(this IAsyncReaderWriter channel, ArraySegment<byte> data, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.ThenRun(
            TaskExtensions2.WithTimeoutNonGeneric(
                TaskExtensions2.WithCancellationNonGeneric(WriteSegmentAsync(channel, data, cancellationToken), cancellationToken),
                timeout),
            task => DisposeOnTimeout(channel, task));
    }

    /// <summary>
    /// No cancellation token is involved. Only the timeout can end the write early, and reaching it
    /// disposes the channel.
    /// </summary>
    public static Task WriteThenCloseWithTimeout(this IAsyncReaderWriter channel, ArraySegment<byte> data, TimeSpan timeout)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.ThenRun(
            TaskExtensions2.WithTimeoutNonGeneric(WriteAsync(channel, (DataBuffer<byte>)data), timeout),
            task => DisposeOnTimeout(channel, task));
    }

    public static Task WriteThenCloseAfterDelay(this IAsyncReaderWriter channel, ArraySegment<byte> data, int millisecondsTimeout)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.ThenRun(
            TaskExtensions2.WithMillisecondsTimeoutNonGeneric(WriteAsync(channel, (DataBuffer<byte>)data), millisecondsTimeout),
            task => DisposeOnTimeout(channel, task));
    }

    public static Task<int> ReadWithDelay(this IAsyncWriter channel, ArraySegment<byte> data, int millisecondsTimeout)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithMillisecondsTimeout(channel.WriteAsync(data), millisecondsTimeout);
    }

    public static Task<int> ReadWithTimeout(this IAsyncWriter channel, ArraySegment<byte> data, TimeSpan timeout)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithTimeout(channel.WriteAsync(data), timeout);
    }

    public static Task<int> ReadCancelable(this IAsyncWriter channel, ArraySegment<byte> data, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithCancellation(channel.WriteAsync(data), cancellationToken);
    }

    /// <summary>
    /// Cancellation is applied directly to the channel task and the timeout wraps that, so
    /// whichever fires first ends the returned task.
    /// </summary>
    public static Task<int> ReadWithDelayCancelable(this IAsyncWriter channel, ArraySegment<byte> data, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithMillisecondsTimeout(TaskExtensions2.WithCancellation(channel.WriteAsync(data), cancellationToken), millisecondsTimeout);
    }

    public static Task<int> ReadWithTimeoutCancelable(this IAsyncWriter channel, ArraySegment<byte> data, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithTimeout(TaskExtensions2.WithCancellation(channel.WriteAsync(data), cancellationToken), timeout);
    }

    /// <summary>
    /// Makes one channel.ReadAsync call and returns its count. A partial count is passed back as
    /// is; there is no loop to fill the segment.
    /// </summary>
    public static Task<int> WriteCountWithDelay(this IAsyncReaderWriter channel, ArraySegment<byte> data, int millisecondsTimeout)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithMillisecondsTimeout(channel.ReadAsync(data), millisecondsTimeout);
    }

    public static Task<int> WriteCountWithTimeout(this IAsyncReaderWriter channel, ArraySegment<byte> data, TimeSpan timeout)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithTimeout(channel.ReadAsync(data), timeout);
    }

    public static Task<int> WriteCountCancelable(this IAsyncReaderWriter channel, ArraySegment<byte> data, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithCancellation(channel.ReadAsync(data), cancellationToken);
    }

    public static Task<int> WriteCountWithTimeoutCancelable(this IAsyncReaderWriter channel, ArraySegment<byte> data, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithTimeout(TaskExtensions2.WithCancellation(channel.ReadAsync(data), cancellationToken), timeout);
    }

    public static Task<int> WriteCountWithDelayCancelable(this IAsyncReaderWriter channel, ArraySegment<byte> data, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.WithMillisecondsTimeout(TaskExtensions2.WithCancellation(channel.ReadAsync(data), cancellationToken), millisecondsTimeout);
    }

    /// <summary>
    /// Same wrapping as ReadWithDelayCancelable, except that ThenSelectResult routes the outcome
    /// through DisposeOnTimeoutAndGetResult. A timeout therefore disposes the channel before the
    /// fault is rethrown, and a success passes the count through.
    /// </summary>
    public static Task<int> ReadCountWithDelayCancelable(this IAsyncWriter channel, ArraySegment<byte> data, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.ThenSelectResult<int, int>(
            TaskExtensions2.WithMillisecondsTimeout(TaskExtensions2.WithCancellation(channel.WriteAsync(data), cancellationToken), millisecondsTimeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> ReadCountWithTimeoutCancelable(this IAsyncWriter channel, ArraySegment<byte> data, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.ThenSelectResult<int, int>(
            TaskExtensions2.WithTimeout(TaskExtensions2.WithCancellation(channel.WriteAsync(data), cancellationToken), timeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> ReadCountWithDelay(this IAsyncWriter channel, ArraySegment<byte> data, int millisecondsTimeout)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.ThenSelectResult<int, int>(
            TaskExtensions2.WithMillisecondsTimeout(channel.WriteAsync(data), millisecondsTimeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> ReadCountWithTimeout(this IAsyncWriter channel, ArraySegment<byte> data, TimeSpan timeout)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.ThenSelectResult<int, int>(
            TaskExtensions2.WithTimeout(channel.WriteAsync(data), timeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    /// <summary>
    /// ReadAsync counterpart of ReadCountWithDelayCancelable: cancellation inside, millisecond
    /// timeout outside, and the channel is disposed only when the timeout was the first inner
    /// exception.
    /// </summary>
    public static Task<int> WriteCountThenReadWithDelay(this IAsyncReaderWriter channel, ArraySegment<byte> data, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.ThenSelectResult<int, int>(
            TaskExtensions2.WithMillisecondsTimeout(TaskExtensions2.WithCancellation(channel.ReadAsync(data), cancellationToken), millisecondsTimeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> WriteCountThenReadWithTimeout(this IAsyncReaderWriter channel, ArraySegment<byte> data, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.ThenSelectResult<int, int>(
            TaskExtensions2.WithTimeout(TaskExtensions2.WithCancellation(channel.ReadAsync(data), cancellationToken), timeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> WriteCountThenRead(this IAsyncReaderWriter channel, ArraySegment<byte> data, TimeSpan timeout)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.ThenSelectResult<int, int>(
            TaskExtensions2.WithTimeout(channel.ReadAsync(data), timeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> WriteCountThenReadDelay(this IAsyncReaderWriter channel, ArraySegment<byte> data, int millisecondsTimeout)
    {
        if (channel == null) throw new ArgumentNullException("channel");
        return TaskExtensions2.ThenSelectResult<int, int>(
            TaskExtensions2.WithMillisecondsTimeout(channel.ReadAsync(data), millisecondsTimeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    /// <summary>
    /// Disposes before rethrowing, so the channel is already closed by the time the caller observes
    /// the timeout. task.Result is read only after ThrowFirstInnerException has had the chance to
    /// throw for a faulted task.
    /// </summary>
    private static int DisposeOnTimeoutAndGetResult(IDisposable disposable, Task<int> task)
    {
        if (IsTimedOut(task))
            disposable.Dispose();

        TaskExtensions2.ThrowFirstInnerException(task);
        return task.Result;
    }

    /// <summary>
    /// Non-generic twin of DisposeOnTimeoutAndGetResult, used by the WriteThenClose… methods, which
    /// have no count to return.
    /// </summary>
    private static void DisposeOnTimeout(IDisposable disposable, Task task)
    {
        if (IsTimedOut(task))
            disposable.Dispose();

        TaskExtensions2.ThrowFirstInnerException(task);
    }

    /// <summary>
    /// A canceled task is not faulted, so cancellation never counts as a timeout here. The same
    /// holds for a successful task.
    /// </summary>
    private static bool IsTimedOut(Task task)
    {
        if (!task.IsFaulted)
            return false;

        if (task.Exception == null)
            return false;

        if (task.Exception.InnerExceptions == null)
            return false;

        // Only the first inner exception is checked. A TimeoutException that appears later in the
        // list does not trigger disposal.
        if (task.Exception.InnerExceptions.Count > 0)
            return task.Exception.InnerExceptions[0] is TimeoutException;

        return false;
    }

    /// <summary>
    /// The token is checked before each channel call rather than during one, so cancellation takes
    /// effect at the next iteration.
    /// </summary>
    private static async Task TransferAllAsync(IAsyncReaderWriter channel, DataBuffer<byte> buffer, CancellationToken cancellationToken)
    {
        while (!buffer.IsEmpty)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int count = await channel.ReadAsync((ArraySegment<byte>)buffer).ConfigureAwait(false);
            // Drops the bytes the call reported. For example, a 10-byte buffer with calls
            // returning 4 then 6 becomes 6 bytes, then empty, which ends the loop.
            buffer = buffer.Slice(count);
        }
    }
}
