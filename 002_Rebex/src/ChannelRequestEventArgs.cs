/*
 * Passes a channel request to handlers and collects their verdict in a handled flag, which starts
 * out true. A request counts as handled unless a handler clears the flag or one of the flag tests
 * fails.
 */
using System;

class ChannelRequestEventArgs : EventArgs
{
	readonly SessionContext session;

	readonly VirtualRootLocation location;

	readonly ChannelInfo channelInfo;

	readonly ChannelFlags2 flags;

	readonly FileOperation operation;

	bool handled;

	public SessionContext Connection => session;

	public string Host => this.channelInfo.pff;

	public string Port => this.channelInfo.pfg;

	public VirtualRootLocation Channel => location;

	internal bool IsHandled => handled;

	public FileOperation Options => operation;

	public ChannelFlags2 Flags => flags;

	internal ChannelRequestEventArgs(
		SessionContext session,
		VirtualRootLocation location,
		ChannelInfo channelInfo,
		ChannelFlags2 flags,
		FileOperation operation)
	{
		this.session = session;
		this.location = location;
		this.channelInfo = channelInfo;
		this.flags = flags;
		this.operation = operation;
		this.handled = true;
	}

	public void SetHandled() => this.handled = true;

	/// <summary>
	/// Handled only if the request's flags have no bit outside allowed; e.g. flags 0b101 with
	/// allowed 0b001 leaves 0b100, so handled becomes false.
	/// </summary>
	public void SetHandledWhenNotIn(ChannelFlags2 allowed) => this.handled = ((~(long)allowed & (long)this.flags) == 0L);

	public void ClearHandled() => this.handled = false;

	/// <summary>
	/// Handled only if none of the denied bits is set in the request's flags.
	/// </summary>
	public void SetHandledWhenClear(ChannelFlags2 denied) => this.handled = ((denied & this.flags) == 0);
}
