using System;

/// <summary>
/// A channel as the session lists it.
/// </summary>
internal interface ChannelBase3
{
	string SubsystemName { get; }

	Subsystem Subsystem { get; }

	DateTime CreationTime { get; }

	long BytesReceived { get; }

	long BytesSent { get; }
}
