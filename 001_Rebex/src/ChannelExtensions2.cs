/*
 * Extension methods that wrap a ChannelBase in a decorating channel: one in a BufferedChannel
 * seeded with already-buffered bytes, the other in a SuppressibleCleanupChannel tied to a latch;
 * both reject a null channel.
 */
using System;

internal static class ChannelExtensions2
{
	public static ChannelBase WithRecordProtection(this ChannelBase channel, Segment<byte> bufferedData, AlertLevel role)
	{
		if (channel == null)
			throw new ArgumentNullException(nameof(channel));

		BufferedChannel bufferedChannel = new BufferedChannel(channel, bufferedData);

		if (role == AlertLevel.Server)
			bufferedChannel.HasBufferedData();

		return bufferedChannel;
	}

	public static ChannelBase WithRecordEncoder(this ChannelBase channel, AtomicLatch latch)
	{
		if (channel == null)
			throw new ArgumentNullException(nameof(channel));

		return new SuppressibleCleanupChannel(channel, latch);
	}
}
