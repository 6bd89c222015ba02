using System;
using System.Net;

/// <summary>
/// Event arguments of an incoming connection that can be accepted or rejected.
/// </summary>
internal class ConnectionRequestEventArgs : EventArgs
{
	private readonly EndPoint remoteEndPoint;
	private bool accepted;

	public IPAddress RemoteAddress
	{
		get { return (remoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None; }
	}

	public EndPoint RemoteEndPoint
	{
		get { return remoteEndPoint; }
	}

	public bool Accepted
	{
		get { return accepted; }
		set { accepted = value; }
	}

	internal ConnectionRequestEventArgs(EndPoint remoteEndPoint)
	{
		this.remoteEndPoint = remoteEndPoint;
		// Connections are accepted unless a handler sets Accepted to false.
		this.accepted = true;
	}
}
