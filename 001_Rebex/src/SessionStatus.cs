/// <summary>
/// Lifecycle of an SSH session; a closed session is 0.
/// </summary>
internal enum SessionStatus
{
	Closed = 0,
	Connected = 1,
	Negotiating = 2,
	Authenticating = 3,
	Established = 4,
	Disconnecting = 5,
}
