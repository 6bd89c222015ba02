/// <summary>
/// What a step queued on a TLS channel does: send data, receive data, or run a function.
/// </summary>
internal enum StepRole
{
	Send = 0,
	Receive = 1,
	Function = 2,
}
