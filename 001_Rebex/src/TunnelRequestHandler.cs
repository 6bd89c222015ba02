/*
 * Handles an SSH request to open a TCP tunnel to host:port and reports the result through a
 * callback. When the server is a FileServer, it first raises an event, and the request can be
 * rejected there. The target is parsed into an endpoint; if parsing yields none, a DNS lookup runs
 * asynchronously and the connect follows in OnHostResolved. All helper objects share one
 * TunnelState holding the callback, logging context and target. Failures inside asynchronous
 * callbacks pass null to the callback, while failures detected before any asynchronous step return
 * false.
 */
using Rebex;
using System;
using System.Net;
using System.Net.Sockets;

internal class TunnelRequestHandler
{
	/// <summary>
	/// Returns false on rejection or synchronous failure and never invokes the callback in that
	/// case. A true result means the outcome will arrive through the callback: a TcpTunnel on
	/// success, null on failure.
	/// </summary>
	public static bool TryOpenTunnel(SshServer server, ServerUser user, ClientSession session, int eventId, string host, int port, Action<Subsystem> callback)
	{
		TunnelState state = new TunnelState();
		state.ChannelCallback = callback;
		state.Server = server;
		state.EventId = eventId;
		state.HostName = host;
		state.PortNumber = port;
		state.SourceType = typeof(TunnelingProtocol);
		state.Category = "Tunnel";

		FileServer fileServer = state.Server as FileServer;
		if (fileServer != null)
		{
			var args = new TunnelRequestEventArgs(user, session, state.HostName, state.PortNumber);
			bool sshTunnelingRequest = fileServer.RaiseDisconnected(session, args);
			// The request proceeds only when args.Cancel is still true (its initial value) and the
			// raise call returns true; every other combination is logged and rejected.
			if (!args.Cancel || !sshTunnelingRequest)
			{
				state.Server.WriteSourceLog(LogLevel.Debug, state.SourceType, state.EventId, state.Category, "Rejected tunneling request to '{0}:{1}'.", new object[]
				{
					state.HostName,
					state.PortNumber
				});
				return false;
			}
		}
		try
		{
			TunnelConnector connector = new TunnelConnector();
			connector.State = state;
			connector.ResolvedEndPoint = EndPointResolver.ParseEndPoint(connector.State.HostName, connector.State.PortNumber);
			// Wraps the caller's callback so that any exception it throws is logged rather than
			// escaping from socket or DNS completion callbacks.
			connector.ChannelReady = new Action<Subsystem>(connector.State.InvokeChannelCallback);
			connector.ConnectOperation = new Func<bool>(connector.TryConnect);
			// A null endpoint means ParseEndPoint produced none. Work then continues in
			// OnHostResolved, and the true return only means the attempt is pending.
			if (connector.ResolvedEndPoint == null)
			{
				EndPointResolver.BeginGetHostEntry(connector.State.HostName, new AsyncCallback(connector.OnHostResolved));
				return true;
			}
			return connector.ConnectOperation();
		}
		catch (Exception exception)
		{
			// Setup exceptions are reported through the server's error event, and the callback is
			// not invoked here.
			state.Server.RaiseErrorOccurred(session, state.SourceType, exception);
			return false;
		}
	}

	/// <summary>
	/// Carries the endpoint across the asynchronous DNS step. ConnectOperation and ChannelReady are
	/// delegates bound to this instance and to State.
	/// </summary>
	private sealed class TunnelConnector
	{
		public IPEndPoint ResolvedEndPoint;

		public Action<Subsystem> ChannelReady;

		public Func<bool> ConnectOperation;

		public TunnelRequestHandler.TunnelState State;

		/// <summary>
		/// Returns true once BeginConnect is issued, and the connection result arrives later in
		/// ConnectAttempt.OnConnected. A false return is logged here, and each caller decides
		/// whether to notify the callback.
		/// </summary>
		internal bool TryConnect()
		{
			try
			{
				ConnectAttempt attempt = new ConnectAttempt();
				attempt.Connector = this;
				attempt.ClientSocket = new Socket(this.ResolvedEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				attempt.ClientSocket.BeginConnect(this.ResolvedEndPoint, new AsyncCallback(attempt.OnConnected), null);
			}
			catch (Exception exception)
			{
				this.State.Server.WriteSourceLog(LogLevel.Info, this.State.SourceType, this.State.EventId, this.State.Category, "Unable to connect to '{0}:{1}': {2}", new object[]
				{
					this.State.HostName,
					this.State.PortNumber,
					exception
				});
				return false;
			}
			return true;
		}

		/// <summary>
		/// Runs when DNS resolution completes. A resolution error, or a connect that cannot start,
		/// ends the request with ChannelReady(null), because no caller remains to see a false
		/// return.
		/// </summary>
		internal void OnHostResolved(IAsyncResult result)
		{
			try
			{
				IPHostEntry hostEntry = EndPointResolver.EndGetHostEntry(result);
				this.ResolvedEndPoint = EndPointResolver.SelectEndPoint(hostEntry, this.State.PortNumber);
			}
			catch (Exception exception)
			{
				this.State.Server.WriteSourceLog(LogLevel.Info, this.State.SourceType, this.State.EventId, this.State.Category, "Unable to resolve host name '{0}': {1}", new object[]
				{
					this.State.HostName,
					exception
				});
				this.ChannelReady(null);
				return;
			}
			if (this.ConnectOperation() == false)
			{
				this.ChannelReady(null);
			}
		}
	}

	/// <summary>
	/// Shared per-request context. StoppedHandler starts null and is created on the first
	/// successful connect.
	/// </summary>
	private sealed class TunnelState
	{
		public Action<Subsystem> ChannelCallback;

		public SshServer Server;

		public Type SourceType;

		public int EventId;

		public string Category;

		public string HostName;

		public int PortNumber;

		public EventHandler<ValueEventArgs<Exception>> StoppedHandler;

		internal void InvokeChannelCallback(Subsystem channel)
		{
			try
			{
				this.ChannelCallback(channel);
			}
			catch (Exception exception)
			{
				this.Server.WriteSourceLog(LogLevel.Info, this.SourceType, this.EventId, this.Category, "Error while processing channel request: {0}", new object[]
				{
					exception
				});
			}
		}

		/// <summary>
		/// Logs tunnel closure, including the exception when the tunnel stopped with one.
		/// </summary>
		internal void OnTunnelStopped(object sender, ValueEventArgs<Exception> e)
		{
			if (e.Value != null)
			{
				this.Server.WriteSourceLog(LogLevel.Debug, this.SourceType, this.EventId, this.Category, "Stopped tunnel to '{0}:{1}': {2}", new object[]
				{
					this.HostName,
					this.PortNumber,
					e.Value
				});
				return;
			}
			this.Server.WriteSourceLog(LogLevel.Debug, this.SourceType, this.EventId, this.Category, "Stopped tunnel to '{0}:{1}'.", new object[]
			{
				this.HostName,
				this.PortNumber
			});
		}
	}

	private sealed class ConnectAttempt
	{
		public Socket ClientSocket;

		public TunnelRequestHandler.TunnelConnector Connector;

		/// <summary>
		/// Completes the connect, wraps the socket in a TcpTunnel and subscribes the shared stopped
		/// handler. A failure in any of these steps passes null to the callback instead.
		/// </summary>
		internal void OnConnected(IAsyncResult result)
		{
			TcpTunnel tunnel;
			try
			{
				this.ClientSocket.EndConnect(result);
				tunnel = new TcpTunnel(this.ClientSocket, this.Connector.State.EventId, this.Connector.State.Server.LogWriter);
				EventHandler<ValueEventArgs<Exception>> eventHandler;
				// Reuses one cached handler delegate per TunnelState instead of creating one per
				// tunnel.
				if ((eventHandler = this.Connector.State.StoppedHandler) == null)
				{
					eventHandler = (this.Connector.State.StoppedHandler = new EventHandler<ValueEventArgs<Exception>>(this.Connector.State.OnTunnelStopped));
				}
				tunnel.Closed += eventHandler;
			}
			catch (Exception exception)
			{
				this.Connector.State.Server.WriteSourceLog(LogLevel.Info, this.Connector.State.SourceType, this.Connector.State.EventId, this.Connector.State.Category, "Unable to connect to '{0}:{1}': {2}", new object[]
				{
					this.Connector.State.HostName,
					this.Connector.State.PortNumber,
					exception
				});
				this.Connector.ChannelReady(null);
				return;
			}
			// The callback runs before the "Started tunnel" entry is logged.
			this.Connector.ChannelReady(tunnel);
			this.Connector.State.Server.WriteSourceLog(LogLevel.Debug, this.Connector.State.SourceType, this.Connector.State.EventId, this.Connector.State.Category, "Started tunnel to '{0}:{1}'.", new object[]
			{
				this.Connector.State.HostName,
				this.Connector.State.PortNumber
			});
		}
	}
}
