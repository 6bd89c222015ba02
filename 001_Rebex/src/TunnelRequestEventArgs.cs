using System;

/// <summary>
/// Tunneling request event data.
/// </summary>
public class TunnelRequestEventArgs : EventArgs
{
	private string host;
	private int port;
	private ClientSession connection;
	private VirtualPathHost session;
	private bool cancel;

	/// <summary>
	/// Gets the target host.
	/// </summary>
	public string Host
	{
		get
		{
			return this.host;
		}
		private set
		{
			this.host = value;
		}
	}

	/// <summary>
	/// Gets the target port.
	/// </summary>
	public int Port
	{
		get
		{
			return this.port;
		}
		private set
		{
			this.port = value;
		}
	}

	/// <summary>
	/// Gets the client session.
	/// </summary>
	public ClientSession Connection
	{
		get
		{
			return this.connection;
		}
		private set
		{
			this.connection = value;
		}
	}

	/// <summary>
	/// Gets the server connection.
	/// </summary>
	public VirtualPathHost Session
	{
		get
		{
			return this.session;
		}
		private set
		{
			this.session = value;
		}
	}

	/// <summary>
	/// Gets or sets a value indicating whether the tunneling request will be allowed.
	/// </summary>
	public bool Cancel
	{
		get
		{
			return this.cancel;
		}
		set
		{
			this.cancel = value;
		}
	}

	/// <summary>
	/// Session is null when the user is not a VirtualPathHost.
	/// </summary>
	internal TunnelRequestEventArgs(ServerUser user, ClientSession clientSession, string targetHost, int targetPort)
	{
		this.session = (user as VirtualPathHost);
		this.connection = clientSession;
		this.host = targetHost;
		this.port = targetPort;
		// Cancel starts as true, and the handler reads true as permission. A subscriber that
		// leaves it untouched lets the tunnel open, and setting it to false rejects the request.
		cancel = true;
	}
}
