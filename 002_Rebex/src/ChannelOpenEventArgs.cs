/*
 * Carries the details of an incoming channel-open request to event handlers as read-only values:
 * the session, the channel location, the target host and port taken from the channel info, the
 * initial window size and whether a reply is wanted.
 */
using System;

class ChannelOpenEventArgs : EventArgs
{
	readonly SessionContext session;

	readonly VirtualRootLocation location;

	readonly ChannelInfo channelInfo;

	readonly long initialWindowSize;

	readonly bool wantReply;

	public SessionContext Connection => session;

	public string Host => channelInfo.pff;

	public string Port => channelInfo.pfg;

	public VirtualRootLocation Channel => this.location;

	public long InitialWindowSize => initialWindowSize;

	public bool WantReply => wantReply;

	internal ChannelOpenEventArgs(
		SessionContext session,
		VirtualRootLocation location,
		ChannelInfo channelInfo,
		long initialWindowSize,
		bool wantReply)
	{
		this.session = session;
		this.location = location;
		this.channelInfo = channelInfo;
		this.initialWindowSize = initialWindowSize;
		this.wantReply = wantReply;
	}
}
