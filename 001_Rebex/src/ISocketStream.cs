/// <summary>
/// The state of a socket's connection as GetStream reports it: Readable while it is connected,
/// Idle when it is not.
/// </summary>
public enum ISocketStream
{
	Idle = 0,
	Readable = 1,
}
