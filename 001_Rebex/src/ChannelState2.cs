using System;

/// <summary>
/// State flags of an SSH channel.
/// </summary>
[Flags]
internal enum ChannelState2
{
	// A handler has started.
	Started = 1,
	// The session is gone; nothing more is sent or received.
	SessionClosed = 2,
	// Our EOF was sent.
	EofSent = 4,
	// Our CLOSE was sent.
	CloseSent = 8,
	// The peer's EOF arrived.
	EofReceived = 16,
	// The peer's CLOSE arrived.
	CloseReceived = 32,
}
