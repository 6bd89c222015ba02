/*
 * Wraps a channel and serves reads from a byte segment held in memory until it runs out, and only
 * then reads from the wrapped channel. Writes, shutdown and disposal go to the wrapped channel. A
 * write is skipped, while still reporting its full length, whenever the latch check in
 * HasBufferedData succeeds.
 */
using System;

internal class BufferedChannel : ChannelBase, IChannelReader, IChannelLifetime, IDisposable, IAsyncDisposable, IAsyncDisposableChannel
{
  private readonly ChannelBase realChannel;

  [Sensitive]
  private Segment<byte> buffer;

  private readonly AtomicLatch latch;

  public BufferedChannel(ChannelBase realChannel, Segment<byte> buffer)
  {
    bool flag = realChannel == null;
    bool flag2 = flag;
    if (flag2)
      throw new ArgumentNullException("realChannel");
    this.realChannel = realChannel;
    this.buffer = buffer;
    latch = new AtomicLatch();
  }

  public void Dispose()
  {
    realChannel.Dispose();
  }

  public System.Threading.Tasks.ValueTask DisposeAsync()
  {
    return realChannel.DisposeAsync();
  }

  public bool HasBufferedData()
  {
    return latch.TryAcquire();
  }

  public System.Threading.Tasks.Task<int> ReadAsync(ArraySegment<byte> target)
  {
    // An empty target completes with zero at once, before the buffer or the wrapped channel is
    // touched.
    bool flag = target.Count == 0;
    if (flag)
      return CompletedTasks.Zero;
    bool flag2 = buffer.IsEmpty;
    if (flag2)
      return realChannel.ReadAsync(target);
    // Example: with 10 bytes held and a 4-byte target, 4 bytes are copied, 6 stay held and the
    // task completes with 4; a read that starts on held bytes never adds channel bytes in the same
    // call.
    int num = Math.Min(buffer.Count, target.Count);
    Segment<byte> chunk = buffer.Slice(0, num);
    chunk.CopyTo((Segment<byte>)target);
    buffer = buffer.Slice(num);
    return CompletedTasks.FromResult<int>(num);
  }

  public System.Threading.Tasks.Task<int> WriteAsync(ArraySegment<byte> data)
  {
    // When latch.TryAcquire succeeds, the data is reported as fully written without reaching the
    // wrapped channel; otherwise it is forwarded.
    bool flag = !this.HasBufferedData();
    bool flag2 = !flag;
    if (flag2)
      return CompletedTasks.FromResult<int>(data.Count);
    return realChannel.WriteAsync(data);
  }

  public System.Threading.Tasks.Task ShutdownAsync()
  {
    return realChannel.ShutdownAsync();
  }
}
