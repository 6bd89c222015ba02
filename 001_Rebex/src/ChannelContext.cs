/// <summary>
/// Public state of a client session. The values match <see cref="SessionStatus"/>; a closed session is 0.
/// </summary>
public enum ChannelContext
{
	Closed = 0,
	Connected = 1,
	Negotiating = 2,
	Authenticating = 3,
	Established = 4,
	Disconnecting = 5,
}
