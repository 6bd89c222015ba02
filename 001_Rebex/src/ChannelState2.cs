using System;

/// <summary>
/// State flags of an SSH channel.
/// </summary>
[Flags]
internal enum ChannelState2
{
	// A handler has started.
	wwh = 1,
	// The session is gone; nothing more is sent or received.
	wwi = 2,
	// Our EOF was sent.
	wwj = 4,
	// Our CLOSE was sent.
	wwk = 8,
	// The peer's EOF arrived.
	wwl = 16,
	// The peer's CLOSE arrived.
	wwm = 32,
}
