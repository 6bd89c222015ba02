/*
 * Defines the shared base for protocol modules and for the session host that modules attach to.
 * ProtocolModule holds a required name, and by default it has no port and cannot create a session.
 * ModuleSession keeps the list of attached modules and takes connected sockets through
 * ISocketLogger.Bind or Attach, handing them to the subclass's HandleSocket. It also forwards log
 * messages to the manager and raises Closed when disposed. ChannelEnumerable exposes the manager's
 * sessions as an enumerable.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

internal class ChannelEnumerable : IEnumerable<SessionContext>
{
	private readonly Server3 manager;

	public ChannelEnumerable(Server3 manager)
	{
		this.manager = manager;
	}

	public IEnumerator<SessionContext> GetEnumerator()
	{
		// Calls GetSessions on the manager each time enumeration starts.
		return manager.GetSessions().GetEnumerator();
	}


	#region Explicit Members

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	#endregion
}

internal abstract class ProtocolModule
{
	public string Name { get; private set; }

	protected ProtocolModule(string name)
	{
		if (name == null)
			throw new ArgumentNullException("name");
		Name = name;
	}

	/// <summary>
	/// Gets the default port of this module.
	/// </summary>
	/// <value>The default port.</value>
	/// <exception cref="InvalidOperationException">This module does not have a default port.</exception>
	public virtual int GetDefaultPort()
	{
		throw new InvalidOperationException("This module does not have a default port.");
	}

	#region Host Independent Modules

	protected internal virtual ModuleSession CreateSession(Server3 manager)
	{
		throw new NotSupportedException("Host-less modules are not supported yet.");
	}

	#endregion
}

internal abstract class ModuleSession : ISocketLogger, IDisposable
{
	private readonly Server3 manager;
	private readonly List<ProtocolModule> modules;
	/// <summary>
	/// Backing delegate for Closed, which is changed only by compare-and-swap in the accessors
	/// below.
	/// </summary>
	private Action clientDisconnectedEvent;

	protected ModuleSession(Server3 manager)
	{
		this.manager = manager;
		this.modules = new List<ProtocolModule>();
	}

	protected internal virtual void AddModule(ProtocolModule module)
	{
		this.modules.Add(module);
	}

	protected internal virtual bool RemoveModule(ProtocolModule module)
	{
		return this.modules.Remove(module);
	}

	internal bool HasModules
	{
		get { return this.modules.Count > 0; }
	}

	internal abstract IEnumerable<SessionContext> GetChannels();

	internal abstract ChannelResult OpenSubsystem(ServerUser user, SessionContext session, string subsystemName, out string errorMessage);

	internal abstract bool TryOpenSubsystem(ServerUser user, SessionContext session, string subsystemName, int channelId, Action<ChannelResult> callback);

	internal event Action Closed
	{
		add
		{
			Action initialValue;
			Action oldValue = this.clientDisconnectedEvent;
			// Lock-free add: builds the combined delegate and retries if another thread replaced
			// the field in between; remove follows the same loop.
			do
			{
				initialValue = oldValue;
				Action newValue = (Action)Delegate.Combine(initialValue, value);
				oldValue = Interlocked.CompareExchange(ref this.clientDisconnectedEvent, newValue, initialValue);
			} while (oldValue != initialValue);
		}
		remove
		{
			Action initialValue;
			Action oldValue = this.clientDisconnectedEvent;
			do
			{
				initialValue = oldValue;
				Action newValue = (Action)Delegate.Remove(initialValue, value);
				oldValue = Interlocked.CompareExchange(ref this.clientDisconnectedEvent, newValue, initialValue);
			} while (oldValue != initialValue);
		}
	}

	protected internal abstract void HandleSocket(Socket socket);

	#region ISocketLogger Members

	void ISocketLogger.Bind(Socket socket)
	{
		HandleSocket(socket);
	}

	public void Attach(Socket socket)
	{
		if (socket == null)
			throw new ArgumentNullException("socket");
		if (!socket.Connected)
			throw new ArgumentException("Socket not connected.", "socket");
		// Attach switches the socket to blocking mode before HandleSocket, which Bind does not do.
		socket.Blocking = true;
		HandleSocket(socket);
	}

	void ISocketLogger.Log(Rebex.LogLevel logType, string message, Exception exception)
	{
		// Without an exception the message is logged as is; otherwise it is formatted as
		// "<message> Exception: <exception>".
		if (exception == null)
		{
			manager.LogSession(logType, GetType(), 0, message);
		}
		else
		{
			manager.LogSessionFormat(logType, GetType(), 0, "{0} Exception: {1}", new object[] { message, exception });
		}
	}

	#endregion

	#region IDisposable Members

	internal virtual void OnClosed()
	{
		// Reads the field once, so a concurrent unsubscribe cannot clear it between the null check
		// and the call.
		var handler = clientDisconnectedEvent;
		if (handler != null)
			handler.Invoke();
	}

	/// <summary>
	/// Performs the disposal logic for the <see cref="ModuleSession"/>.
	/// </summary>
	public void Dispose()
	{
		// Disposal only calls OnClosed, which by default raises Closed.
		OnClosed();
	}

	#endregion

}
