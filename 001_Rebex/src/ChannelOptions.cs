using System;

/// <summary>
/// How a channel that wraps a lazily made inner channel treats it. With DisposeOnClose, disposing
/// the wrapper disposes the inner channel even when it was never used (it is made for that);
/// without it, an unused inner channel is never made. The default is None.
/// </summary>
[Flags]
internal enum ChannelOptions
{
	None = 0,
	DisposeOnClose = 1,
	Default2 = None,
}
