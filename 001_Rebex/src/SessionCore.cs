using System;
using System.Net;
using Rebex;

/// <summary>
/// A server session's transport as the session host and <see cref="ClientSession"/> see it.
/// </summary>
internal interface SessionCore : IDisposable
{
	int SessionId { get; }

	// The object that owns the session (its ClientSession).
	object UserData { get; set; }

	ILogWriter LogWriter { get; set; }

	string RemoteVersion { get; }

	EndPoint RemoteEndPoint { get; }

	ChannelBase3[] GetChannels();

	// The user the session is authenticated as, or null.
	object ServiceState { get; }

	SessionStatus Status { get; }

	DateTime StartTime { get; }

	// Raised once the session has closed, with the error that closed it or null.
	event EventHandler<ValueEventArgs<Exception>> Closed;

	void Start();

	void Disconnect();
}
