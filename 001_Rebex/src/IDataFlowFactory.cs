/// <summary>
/// Builds the data flow of a TLS channel over a lower layer channel: its sender, receiver and
/// handshake controller (a ChannelSession).
/// </summary>
internal interface IDataFlowFactory
{
	ChannelSession BuildChannel(ChannelBase lowerLayerChannel, int channelId, ILogSink log, ChannelSettings channelSettings);

	ChannelSession CreateSession(ChannelBase lowerLayerChannel, int channelId, ILogSink log, ChannelSettings channelSettings) => BuildChannel(lowerLayerChannel, channelId, log, channelSettings);
}
