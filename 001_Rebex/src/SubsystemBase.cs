using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using Rebex;

/// <summary>
/// Represents a subsystem that serves connections of its modules.
/// </summary>
public abstract class SubsystemBase : ISocketService, IDisposable
{
	// fields
	private readonly SshServer host;
	/// <summary>
	/// A subsystem can serve several modules; it is considered empty when this list has no entries.
	/// </summary>
	private readonly List<ProtocolBase> modules;
	private Action closed;

	// methods
	internal abstract IEnumerable<ClientSession> GetConnections();
	protected internal abstract void ServeCore(Socket socket);
	internal abstract Subsystem OpenChannel(ServerUser user, ClientSession session, string command, out string invalidCommandError);
	internal abstract bool TryOpenChannel(ServerUser user, ClientSession session, string command, int exitCode, Action<Subsystem> callback);

	// events
	internal event Action Disposed
	{
		add
		{
			// Lock-free add: retry until no other thread replaced the delegate between the read
			// and the swap, so concurrent subscriptions are never lost.
			Action initial, latest;
			latest = closed;
			do
			{
				initial = latest;
				Action modified = (Action)Delegate.Combine(initial, value);
				latest = Interlocked.CompareExchange(ref closed, modified, initial);
			}
			while (latest != initial);
		}
		remove
		{
			// Same lock-free retry as in add, so a concurrent add or remove is not overwritten.
			Action initial, latest;
			latest = closed;
			do
			{
				initial = latest;
				Action modified = (Action)Delegate.Remove(initial, value);
				latest = Interlocked.CompareExchange(ref closed, modified, initial);
			}
			while (latest != initial);
		}
	}
	
	// constructors
	/// <summary>
	/// Initializes a new instance of the <see cref="SubsystemBase"/> class.
	/// </summary>
	/// <param name="host">A <see cref="SshServer"/> that created the <see cref="SubsystemBase"/>.</param>
	protected SubsystemBase(SshServer host)
	{
		this.host = host;
		this.modules = new List<ProtocolBase>();
	}

	// properties
	internal bool HasModules
	{
		get { return this.modules.Count > 0; }
	}
	
	// methods
	protected internal virtual void AddModule(ProtocolBase module)
		=> this.modules.Add(module);

	protected internal virtual bool RemoveModule(ProtocolBase module)
		=> this.modules.Remove(module);

	// ISocketService explicit implementation
	void ISocketService.Run(Socket socket) => this.ServeCore(socket);

	/// <summary>
	/// Serves the specified connected socket.
	/// </summary>
	/// <param name="socket">
	/// A <see cref="Socket"/> to use to communicate with the client.
	/// </param>
	public void Serve(Socket socket)
	{
		if (socket == null) throw new ArgumentNullException("socket");
		// Serving requires an already connected socket; the subsystem never connects on its own.
		if (socket.Connected == false) throw new ArgumentException("Socket not connected.", "socket");

		// set the blocking mode
		socket.Blocking = true;
		
		// start the server..
		this.ServeCore(socket);
	}

	/// <summary>
	/// Exceptions are appended to the message so the session log keeps both; the session id is zero
	/// because this log is not tied to one session.
	/// </summary>
	void ISocketService.Log(LogLevel level, string message, Exception ex)
	{
		if (ex != null)
			this.host.WriteSessionLogFormat(level, this.GetType(), 0, "{0} Exception: {1}", new object[] { message, ex });
		else
			this.host.WriteSessionLog(level, this.GetType(), 0, message);
	}

	internal virtual void RaiseDisposed()
	{
		// Copy the delegate first so a concurrent unsubscribe cannot null it between the check and
		// the call.
		Action handler = this.closed;
		if (handler != null)
			handler();
	}

	// IDisposable methods
	/// <summary>
	/// Releases the resources used by the <see cref="SubsystemBase"/> instance.
	/// </summary>
	public void Dispose() => RaiseDisposed();
}
