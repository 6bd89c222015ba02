/// <summary>
/// Receives the channel requests that ChannelRequestMessage.Dispatch knows.
/// </summary>
internal interface IChannelRequestHandler
{
	/// <summary>
	/// An "exit-status" request: the exit code of the remote command.
	/// </summary>
	void OnExitStatus(uint exitStatus);

	/// <summary>
	/// An "exit-signal" request: the signal that ended the remote command.
	/// </summary>
	void OnExitSignal(string signalName, bool coreDumped, string errorMessage);
}
