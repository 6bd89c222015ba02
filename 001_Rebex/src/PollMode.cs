/// <summary>
/// What Endpoint.Poll waits for. Only readability is asked for: the TLS layer polls before it reads.
/// </summary>
public enum PollMode
{
	SelectRead = 0,
}
