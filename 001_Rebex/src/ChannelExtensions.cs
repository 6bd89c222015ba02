using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Methods (extensions) for reading and writing buffers on a channel,
/// optionally bounded by a timeout or a cancellation token.
///
/// The variants that take a timeout and end in "ThenDispose" or contain
/// "Disposing" dispose the channel when the operation times out.
/// </summary>
internal static class ChannelExtensions
{
    /// <summary>
    /// Reads from the channel until the complete buffer has been filled.
    /// </summary>
    /// <param name="channel">The channel to read the data from</param>
    /// <param name="data">The buffer to be filled completely</param>
    /// <returns>A <see cref="Task"/> that completes when the buffer has been
    /// filled</returns>
    public static async Task ReadExactlyAsync(
        this IAsyncDisposableChannel channel,
        Segment<byte> data)
    {
        // Counts the bytes still missing; the next read starts at offset Count minus total. For a
        // 10-byte buffer after a 4-byte read, total is 6 and the read fills from offset 4.
        int total = data.Count;
        while (total > 0)
        {
            // A read that returns 0 means the stream ended early and throws. The loop
            // ends only when the whole buffer has been filled.
            int received = await channel.ReadAsync((ArraySegment<byte>)data.Subsegment(data.Count - total)).ConfigureAwait(false);
            if (received == 0)
            {
                throw new EndOfStreamException();
            }
            // No check guards against a count larger than requested. Such a count would make total
            // negative and end the loop.
            total -= received;
        }
    }

    /// <summary>
    /// Writes all data to the channel.
    ///
    /// In principle, all that this operation does is call WriteAsync repeatedly
    /// until all the data has been written.
    /// </summary>
    /// <param name="channel">The channel to write the data to</param>
    /// <param name="data">The data that is written in sequence to the
    /// underlying channel</param>
    /// <returns>A <see cref="Task"/> that completes when the data has been
    /// written</returns>
    public static Task WriteAllAsync(
        this IChannelReader channel,
        Segment<byte> data)
    {
        // Uses CancellationToken.None, so this write can only end by completing or failing.
        return WriteAllCoreAsync(channel, (ArraySegment<byte>)data, CancellationToken.None);
    }

    public static Task WriteAllDelayedMsAsync(
        this IChannelReader channel,
        Segment<byte> data,
        int timeout)
    {
        void AssertChannelArgument(object channel)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }
        }

        AssertChannelArgument(channel);

        // The timeout wraps the whole multi-write operation, not each single write. The channel is
        // not disposed when the timeout fires.
        return TaskExtensions2.WithTimeoutMilliseconds2(channel.WriteAllAsync(data), timeout);
    }

    public static Task WriteAllDelayedAsync(
        this IChannelReader channel,
        Segment<byte> data,
        TimeSpan timeout)
    {
        void AssertChannelArgument(object channel)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }
        }

        AssertChannelArgument(channel);

        // The channel is checked before WriteAllAsync runs, so a null channel throws here instead
        // of faulting the returned task.
        return TaskExtensions2.WithTimeout2(channel.WriteAllAsync(data), timeout);
    }

    /// <summary>
    /// Writes all data to the channel, observing the given cancellation token.
    /// </summary>
    /// <exception cref="ArgumentNullException">channel is null</exception>
    /// <exception cref="ArgumentException">The array of data is null</exception>
    public static Task WriteAllCoreAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        if (data.Array == null)
        {
            throw new ArgumentException("Array cannot be null.", nameof(data));
        }

        // The loop checks the token between writes. The outer wrapper also lets the returned task
        // end on cancellation while a single write is still pending.
        return TaskExtensions2.WithCancellation2(WriteAllLoopAsync(channel, (Segment<byte>)data, cancellationToken), cancellationToken);
    }

    public static Task WriteAllDelayedCancelableAsync(
        this IChannelReader channel,
        Segment<byte> data,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        void AssertChannelArgument(object channel)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }
        }

        AssertChannelArgument(channel);
        // Order matters: the timeout applies to the cancelable write, and cancellation wraps the
        // timeout. A cancelled token therefore ends the task even if the timeout has not yet
        // elapsed.
        return TaskExtensions2.WithCancellation2(
            TaskExtensions2.WithTimeout2(WriteAllCoreAsync(channel, (ArraySegment<byte>)data, cancellationToken), timeout),
            cancellationToken);
    }

    public static Task WriteAllDelayedMsCancelableAsync(
        this IChannelReader channel,
        Segment<byte> data,
        int timeout,
        CancellationToken cancellationToken)
    {
        void AssertChannelArgument(object channel)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }
        }

        AssertChannelArgument(channel);

        return TaskExtensions2.WithCancellation2(
            TaskExtensions2.WithTimeoutMilliseconds2(WriteAllCoreAsync(channel, (ArraySegment<byte>)data, cancellationToken), timeout),
            cancellationToken);
    }

    public static Task WriteAllDelayedMsThenDisposeAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        int timeout,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        // Here cancellation is applied inside the timeout, so the continuation sees either a
        // cancellation or a timeout fault. DisposeOnTimeout disposes only on the timeout fault.
        return TaskExtensions2.ContinueWithNoAttach(
            TaskExtensions2.WithTimeoutMilliseconds2(
                TaskExtensions2.WithCancellation2(WriteAllCoreAsync(channel, data, cancellationToken), cancellationToken),
                timeout),
            task => DisposeOnTimeout(channel, task));
    }

    public static Task WriteAllDelayedThenDisposeAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.ContinueWithNoAttach(
            TaskExtensions2.WithTimeout2(
                TaskExtensions2.WithCancellation2(WriteAllCoreAsync(channel, data, cancellationToken), cancellationToken),
                timeout),
            task => DisposeOnTimeout(channel, task));
    }

    public static Task WriteBufferDelayedThenDisposeAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        TimeSpan timeout)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        // The continuation disposes on timeout and rethrows. The returned task is the continuation,
        // so a timeout or write failure reaches the caller through this task.
        return TaskExtensions2.ContinueWithNoAttach(
            TaskExtensions2.WithTimeout2(WriteAllAsync(channel, (Segment<byte>)data), timeout),
            task => DisposeOnTimeout(channel, task));
    }

    public static Task WriteBufferDelayedMsThenDisposeAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        int timeout)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.ContinueWithNoAttach(
            TaskExtensions2.WithTimeoutMilliseconds2(WriteAllAsync(channel, (Segment<byte>)data), timeout),
            task => DisposeOnTimeout(channel, task));
    }

    /// <summary>
    /// Starts a task that will read up to the buffer length's bytes from the
    /// channel. It will be aborted by exception <see cref="TimeoutException"/>
    /// in case it has not completed before the given timeout elapses.
    /// </summary>
    /// <param name="channel">The channel to read from</param>
    /// <param name="data">The buffer to be filled with up to its length's data
    /// </param>
    /// <param name="timeout">The maximum interval of time (milliseconds) after
    /// which an exception should be thrown to abort the operation</param>
    /// <returns>A <see cref="Task"/> which should be continued or awaited to
    /// get the number of bytes read.</returns>
    public static Task<int> ReadWithMsTimeoutAsync(
        this IAsyncDisposableChannel channel,
        ArraySegment<byte> data,
        int timeout)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        // The read is not cancelled when the timeout fires. It may still complete later and
        // consume data from the channel.
        return TaskExtensions2.WithTimeoutMilliseconds(channel.ReadAsync(data), timeout);
    }

    public static Task<int> ReadWithTimeoutAsync(
        this IAsyncDisposableChannel channel,
        ArraySegment<byte> data,
        TimeSpan timeout)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.WithTimeout(channel.ReadAsync(data), timeout);
    }

    public static Task<int> ReadWithCancellationAsync(
        this IAsyncDisposableChannel channel,
        ArraySegment<byte> data,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.WithCancellation(channel.ReadAsync(data), cancellationToken);
    }

    public static Task<int> ReadWithMsTimeoutAndCancellationAsync(
        this IAsyncDisposableChannel channel,
        ArraySegment<byte> data,
        int timeout,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        // Cancellation is applied first and the timeout outside it, so either cancellation or the
        // timeout can end the returned task.
        return TaskExtensions2.WithTimeoutMilliseconds(TaskExtensions2.WithCancellation(channel.ReadAsync(data), cancellationToken), timeout);
    }

    public static Task<int> ReadWithTimeoutAndCancellationAsync(
        this IAsyncDisposableChannel channel,
        ArraySegment<byte> data,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.WithTimeout(TaskExtensions2.WithCancellation(channel.ReadAsync(data), cancellationToken), timeout);
    }

    /// <summary>
    /// Starts a task that will write the buffer's content. If it does not
    /// complete within the specified timeout interval, it will throw a
    /// <see cref="TimeoutException"/>.
    /// </summary>
    /// <param name="channel">The channel to write on</param>
    /// <param name="data">The buffer whose content should be written to the
    /// channel</param>
    /// <param name="timeout">The maximum time (milliseconds) after which an
    /// exception shall be thrown in case the task is not completed yet</param>
    /// <returns>The task which will return the number of bytes written
    /// in its result value</returns>
    public static Task<int> WriteWithMsTimeoutAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        int timeout)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.WithTimeoutMilliseconds(channel.WriteAsync(data), timeout);
    }

    public static Task<int> WriteWithTimeoutAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        TimeSpan timeout)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.WithTimeout(channel.WriteAsync(data), timeout);
    }

    public static Task<int> WriteWithCancellationAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.WithCancellation(channel.WriteAsync(data), cancellationToken);
    }

    public static Task<int> WriteWithTimeoutAndCancellationAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.WithTimeout(TaskExtensions2.WithCancellation(channel.WriteAsync(data), cancellationToken), timeout);
    }

    public static Task<int> WriteWithMsTimeoutAndCancellationAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        int timeout,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.WithTimeoutMilliseconds(TaskExtensions2.WithCancellation(channel.WriteAsync(data), cancellationToken), timeout);
    }

    public static Task<int> ReadDisposingMsCancelableAsync(
        this IAsyncDisposableChannel channel,
        ArraySegment<byte> data,
        int timeout,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        // The continuation disposes the channel on timeout and then rethrows the original failure
        // or returns the byte count. The caller still observes the TimeoutException.
        return TaskExtensions2.ContinueWithResultFunc<int, int>(
            TaskExtensions2.WithTimeoutMilliseconds(TaskExtensions2.WithCancellation(channel.ReadAsync(data), cancellationToken), timeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> ReadDisposingTimeoutCancelableAsync(
        this IAsyncDisposableChannel channel,
        ArraySegment<byte> data,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.ContinueWithResultFunc<int, int>(
            TaskExtensions2.WithTimeout(TaskExtensions2.WithCancellation(channel.ReadAsync(data), cancellationToken), timeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> ReadDisposingMsAsync(
        this IAsyncDisposableChannel channel,
        ArraySegment<byte> data,
        int timeout)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.ContinueWithResultFunc<int, int>(
            TaskExtensions2.WithTimeoutMilliseconds(channel.ReadAsync(data), timeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> ReadDisposingTimeoutAsync(
        this IAsyncDisposableChannel channel,
        ArraySegment<byte> data,
        TimeSpan timeout)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.ContinueWithResultFunc<int, int>(
            TaskExtensions2.WithTimeout(channel.ReadAsync(data), timeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> WriteDisposingMsCancelableAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        int timeout,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.ContinueWithResultFunc<int, int>(
            TaskExtensions2.WithTimeoutMilliseconds(TaskExtensions2.WithCancellation(channel.WriteAsync(data), cancellationToken), timeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> WriteDisposingTimeoutCancelableAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.ContinueWithResultFunc<int, int>(
            TaskExtensions2.WithTimeout(TaskExtensions2.WithCancellation(channel.WriteAsync(data), cancellationToken), timeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> WriteDisposingTimeoutAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        TimeSpan timeout)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.ContinueWithResultFunc<int, int>(
            TaskExtensions2.WithTimeout(channel.WriteAsync(data), timeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    public static Task<int> WriteDisposingMsAsync(
        this IChannelReader channel,
        ArraySegment<byte> data,
        int timeout)
    {
        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        return TaskExtensions2.ContinueWithResultFunc<int, int>(
            TaskExtensions2.WithTimeoutMilliseconds(channel.WriteAsync(data), timeout),
            task => DisposeOnTimeoutAndGetResult(channel, task));
    }

    /// <summary>
    /// Disposal happens before the rethrow so the channel is closed even though the caller sees an
    /// exception.
    /// </summary>
    private static int DisposeOnTimeoutAndGetResult(IDisposable channel, Task<int> task)
    {
        if (IsTimeout(task))
        {
            channel.Dispose();
        }

        // Rethrows the first inner exception of a faulted or cancelled task. For a completed task,
        // execution continues to the result.
        TaskExtensions2.WaitRethrowFirst(task);
        return task.Result;
    }

    private static void DisposeOnTimeout(IDisposable channel, Task task)
    {
        if (IsTimeout(task))
        {
            channel.Dispose();
        }

        TaskExtensions2.WaitRethrowFirst(task);
    }

    private static bool IsTimeout(Task task)
    {
        // Only a faulted task can count as a timeout. A cancelled task has no Exception and
        // returns false here, so cancellation never disposes the channel.
        if (!task.IsFaulted || task.Exception == null || task.Exception.InnerExceptions == null)
        {
            return false;
        }

        // Only the first inner exception is checked. A TimeoutException at any later position does
        // not count.
        return task.Exception.InnerExceptions.Count > 0
            && task.Exception.InnerExceptions[0] is TimeoutException;
    }

    private static async Task WriteAllLoopAsync(
        IChannelReader channel,
        Segment<byte> data,
        CancellationToken cancellationToken)
    {
        // An empty segment writes nothing and completes at once.
        while (!data.IsEmpty)
        {
            // The token is checked before every write, including the first, so an
            // already-cancelled token sends no bytes.
            cancellationToken.ThrowIfCancellationRequested();
            int sent = await channel.WriteAsync((ArraySegment<byte>)data).ConfigureAwait(false);
            // Advances past the bytes actually written. A partial write leaves the rest for the
            // next loop pass, and a 0-byte write repeats the same data.
            data = data.Subsegment(sent);
        }
    }
}
