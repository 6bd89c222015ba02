/*
 * Two extension methods that wrap a non-null channel in a decorator: a BufferingChannel over a
 * supplied buffer, or a CleanupGuardedChannel tied to an atomic flag.
 */
using System;

internal static class ChannelExtensions2
{
  public static IChannel StartHandshake(this IChannel channel, DataBuffer<byte> buffer, ReadPhase phase)
  {
    if (channel == null) throw new ArgumentNullException(nameof(channel));

    var bufferingChannel = new BufferingChannel(channel, buffer);
    if (phase == ReadPhase.Body)
    {
      // The returned value is ignored, so only the call's effect on the new wrapper matters here.
      bufferingChannel.HasBufferedData();
    }

    return bufferingChannel;
  }

  public static IChannel WrapChannel(this IChannel channel, AtomicFlag flag)
  {
    if (channel == null) throw new ArgumentNullException(nameof(channel));
    return new CleanupGuardedChannel(channel, flag);
  }
}
