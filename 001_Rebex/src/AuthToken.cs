using System;

/// <summary>
/// An authenticated user of a session; opens the channels that user asks for.
/// </summary>
internal interface AuthToken
{
	Subsystem OpenStream(string subsystemName, string command, out string error);

	bool Listen(string host, int port, Action<Subsystem> onSubsystemAvailable);

	object GetProviderState();
}
