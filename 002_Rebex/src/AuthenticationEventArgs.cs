using System;
using System.Net;

/// <summary>
/// Base class of the authentication event arguments.
/// </summary>
internal abstract class AuthenticationEventArgs : EventArgs
{
	private readonly SessionContext request;
	private readonly string username;
	private readonly EndPoint remoteEndPoint;
	private readonly string serviceName;
	private readonly ServerUserCollection settings;

	/// <summary>
	/// Gets the session context.
	/// </summary>
	public SessionContext Request
	{
		get { return request; }
	}

	/// <summary>
	/// Gets the user name.
	/// </summary>
	public string Username
	{
		get { return username; }
	}

	/// <summary>
	/// Gets the remote endpoint.
	/// </summary>
	public EndPoint RemoteEndPoint
	{
		get { return remoteEndPoint; }
	}

	/// <summary>
	/// Gets the remote IP address.
	/// </summary>
	public IPAddress RemoteAddress
	{
		get { return (remoteEndPoint as IPEndPoint)?.Address; }
	}

	/// <summary>
	/// Gets the client's identification.
	/// </summary>
	public string ServiceName
	{
		get { return serviceName; }
	}

	/// <summary>
	/// Gets the users of the server.
	/// </summary>
	public ServerUserCollection Settings
	{
		get { return settings; }
	}

	internal AuthenticationEventArgs(string username, SessionContext request, ServerUserCollection settings)
	{
		this.username = username;
		this.request = request;
		// Dereferences request, so a null request throws NullReferenceException here.
		this.remoteEndPoint = request.RemoteEndPoint;
		// ServiceName holds the client's banner, not an SSH service name.
		this.serviceName = request.ClientBanner;
		this.settings = settings;
	}
}
