/*
 * Exposes a session context to connection event handlers. The remote endpoint is captured once at
 * construction, while the connected user is read through the context on each access.
 */
using System;
using System.Net;

/// <summary>
/// Event arguments of an established connection.
/// </summary>
internal class ConnectionEventArgs : EventArgs
{
	private readonly SessionContext request;
	private readonly EndPoint remoteEndPoint;

	public SessionContext Request
	{
		get { return request; }
	}

	public ServerUser Session
	{
		get { return request != null ? request.User : null; }
	}

	public IPAddress RemoteAddress
	{
		// An endpoint that is not an IP endpoint yields IPAddress.None instead of null.
		get { return (remoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None; }
	}

	public EndPoint RemoteEndPoint
	{
		get { return remoteEndPoint; }
	}

	internal ConnectionEventArgs(SessionContext request)
	{
		this.remoteEndPoint = request.RemoteEndPoint;
		this.request = request;
	}
}
