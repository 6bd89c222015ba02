using System;
using System.Collections.Generic;
using System.Net;
using Rebex;
using Rebex.Net;

/// <summary>
/// Represents an SSH server.
/// </summary>
/// <remarks>
/// <para>
/// Use this class to create an SSH server. By binding modules to ports or endpoints,
/// you can create different types of SSH servers.
/// </para>
/// <para>
/// Use the <see cref="Keys"/> property to specify keys used by the server.
/// </para>
/// <para>
/// A single <see cref="SshServer"/> instance can handle multiple simultaneous connections.
/// </para>
/// </remarks>
public class SshServer : IDisposable
{
	// Server state synchronization object.
	private readonly object _syncRoot;

	// Instance ID of this server as used in log.
	private readonly int _instanceId;

	// Log writer.
	private ILogWriter _delegateLog;

	// Server settings.
	private ChannelSettings2 _settings;

	// Keys of this server.
	private readonly PrivateKeyCollection _keys;

	// Users of this server.
	private readonly Dictionary<string, ServerUser> _users;

	// Server context.
	private readonly ServerUserCollection _context;

	// Server modules.
	private readonly List<ProtocolBase> _modules;

	// Server bindings.
	private readonly Dictionary<IPEndPoint, Listener> _bindings;

	// Server bound modules.
	private readonly BindingCollection _boundModules;

	// Server hosts.
	private readonly List<SubsystemBase> _hosts;

	// Sessions of this server.
	private readonly IEnumerable<ClientSession> _sessions;

	// Set to true if the server has been started.
	private bool _started;

	// Set to true if the this object has been disposed of.
	private bool _disposed;

	/// <summary>
	/// Shared by all instances; each server takes the next value as its log id.
	/// </summary>
	private static int _lastInstanceId;

	/// <summary>
	/// Creates a server with default settings, no keys, no users and no bindings.
	/// </summary>
	public SshServer()
	{
		_syncRoot = new object();
		_instanceId = System.Threading.Interlocked.Increment(ref _lastInstanceId);
		_settings = new ChannelSettings2();
		_keys = new PrivateKeyCollection();
		_users = new Dictionary<string, ServerUser>();
		_context = new ServerUserCollection(_users);
		_modules = new List<ProtocolBase>();
		_bindings = new Dictionary<IPEndPoint, Listener>();
		_boundModules = new BindingCollection();
		_hosts = new List<SubsystemBase>();
		_sessions = GetSessions();
	}

	// Gets the instance ID of this server as used in log.
	internal int ServerId { get { return _instanceId; } }

	// Handles an exception that occured in a custom event handler.
	internal void ReportHandlerError(Exception exception)
	{
		WriteLogFormat(LogLevel.Error, "Error occurred in custom event handler: {0}", exception);
	}

	// Event raised when a client session is connecting.
	public event EventHandler<AuthenticationEventArgs> Connecting;

	// Fires a Connecting event.
	internal AuthenticationMethods RaiseConnecting(ClientSession session, string userName, out ServerUser user)
	{
		AuthenticationMethods methods = _settings.Mode;
		user = null;
		// The handler is copied to a local, so a subscriber removed between the null check and the
		// call cannot cause a NullReferenceException.
		EventHandler<AuthenticationEventArgs> handler = Connecting;
		if (handler != null)
		{
			var args = new AuthenticationEventArgs(userName, session, _context, methods);
			using (var handle = session.AttachToThread())
			{
				// A throwing handler rejects the connection with Failed; user stays null and
				// session.Tag is left unchanged.
				try { handler(this, args); }
				catch (Exception ex) { ReportHandlerError(ex); return AuthenticationMethods.Failed; }
			}
			// The handler may narrow or replace the allowed methods, give a user up front and
			// attach state to the session.
			methods = args.CurrentMethods;
			user = args.Response;
			session.Tag = args.State;
		}
		return methods;
	}

	// Event raised when a client is authenticating.
	public event EventHandler<CredentialEventArgs> Authenticating;

	// Fires an Authenticating event.
	internal ServerUser RaiseAuthenticating(ClientSession session, string userName, string password, SshPublicKey publicKey, ref bool isKeyAccepted)
	{
		ServerUser result = null;
		object sessionInfo = null;

		EventHandler<CredentialEventArgs> handler = Authenticating;
		if (handler != null)
		{
			var args = new CredentialEventArgs(userName, session, _context, password, publicKey, isKeyAccepted);
			using (var handle = session.AttachToThread())
			{
				try { handler(this, args); }
				catch (Exception ex) { ReportHandlerError(ex); return null; }
			}
			result = args.Response;
			sessionInfo = args.State;
			isKeyAccepted = args.IsKeyAccepted;
		}
		else
		{
			// Without a handler, only the stored accounts are used. An unknown name or a wrong
			// password gives null, and a public key is never accepted on this path.
			_users.TryGetValue(userName, out result);
			if (result != null && !result.VerifyPassword(password)) result = null;
			isKeyAccepted = false;
		}

		// The tag is written on every path that gets this far. Without a handler it is set to
		// null, which replaces any state left by the Connecting handler.
		session.Tag = sessionInfo;

		// A key accepted without a user counts as partial success: the key alone did not sign the
		// user in.
		if (result != null)
		{
			WriteSessionLogFormat(LogLevel.Info, GetType(), session.SessionId, "Authentication for '{0}' succeeded.", userName);
		}
		else if (isKeyAccepted)
		{
			WriteSessionLogFormat(LogLevel.Info, GetType(), session.SessionId, "Authentication for '{0}' succeeded partially.", userName);
		}
		else
		{
			WriteSessionLogFormat(LogLevel.Info, GetType(), session.SessionId, "Authentication for '{0}' failed.", userName);
		}

		return result;
	}

	// Event raised when a remote endpoint is about to be accepted.
	public event EventHandler<RemoteEndPointEventArgs> EndPointValidating;

	// Fires an EndPointValidating event. Returns true if the remote endpoint is allowed.
	internal bool RaiseEndPointValidating(EndPoint remoteEndPoint)
	{
		EventHandler<RemoteEndPointEventArgs> handler = EndPointValidating;
		if (handler == null) return true;

		var args = new RemoteEndPointEventArgs(remoteEndPoint);
		// There is no session yet, so no thread attach is done. A throwing handler denies the
		// endpoint.
		try { handler(this, args); }
		catch (Exception ex) { ReportHandlerError(ex); return false; }
		return args.IsAllowed;
	}

	// Event raised when a client session has disconnected.
	public event EventHandler<ConnectEventArgs> SessionDisconnected;

	// Fires a SessionDisconnected event.
	internal void RaiseSessionDisconnected(ClientSession session)
	{
		EventHandler<ConnectEventArgs> handler = SessionDisconnected;
		if (handler == null) return;

		using (var handle = session.AttachToThread())
		{
			var args = new ConnectEventArgs(session);
			try { handler(this, args); }
			catch (Exception ex) { ReportHandlerError(ex); return; }
		}
	}

	// Event raised when an error occurred in a session.
	public event EventHandler<FailureEventArgs> ErrorOccurred;

	// Logs the error and fires an ErrorOccurred event.
	internal void RaiseErrorOccurred(ClientSession session, Type source, Exception ex)
	{
		// Everything is swallowed, including failures of the log writer, so error reporting never
		// throws back into the session code.
		try
		{
			// log
			WriteSessionLogFormat(LogLevel.Error, source, session.SessionId, "Error: {0}", ex);

			EventHandler<FailureEventArgs> handler = ErrorOccurred;
			if (handler == null) return;

			using (var handle = session.AttachToThread())
			{
				var args = new FailureEventArgs(session, source, ex);
				try { handler(this, args); }
				catch (Exception innerEx) { ReportHandlerError(innerEx); return; }
			}
		}
		catch { }
	}

	// Logs a message with the specified log level.
	internal void WriteLog(LogLevel level, string text)
	{
		// The writer is read once into a local, and messages below the writer's level are dropped
		// before any formatting work is done.
		ILogWriter writer = _delegateLog;
		if (writer == null) return;
		// skip messages below the writer's level
		if (_delegateLog.Level > level) return;

		_delegateLog.Write(level, GetType(), _instanceId, "Server", text);
	}

	// Logs a formatted message with the specified log level.
	internal void WriteLogFormat(LogLevel level, string format, params object[] args)
	{
		ILogWriter writer = _delegateLog;
		if (writer == null) return;
		// skip messages below the writer's level
		if (_delegateLog.Level > level) return;

		// The level is checked here as well, so a dropped message is never formatted.
		WriteLog(level, StringFormatter.Format(format, args));
	}

	// Logs a session message with the specified log level.
	internal void WriteSessionLog(LogLevel level, Type source, int sessionId, string text)
	{
		ILogWriter writer = _delegateLog;
		if (writer == null) return;
		// skip messages below the writer's level
		if (_delegateLog.Level > level) return;

		// The session id goes in front of the text; session 5 with "Error: x" is written as
		// "Session 5: Error: x".
		_delegateLog.Write(level, source, _instanceId, "Server", StringFormatter.Format("Session {0}: {1}", new object[] { sessionId, text }));
	}

	// Logs a formatted session message with the specified log level.
	internal void WriteSessionLogFormat(LogLevel level, Type source, int sessionId, string format, params object[] args)
	{
		ILogWriter writer = _delegateLog;
		if (writer == null) return;
		// skip messages below the writer's level
		if (_delegateLog.Level > level) return;

		WriteSessionLog(level, source, sessionId, StringFormatter.Format(format, args));
	}

	// Logs a formatted message for the specified source object and area.
	internal void WriteSourceLog(LogLevel level, Type source, int objectId, string area, string format, params object[] args)
	{
		ILogWriter writer = _delegateLog;
		if (writer == null) return;
		// skip messages below the writer's level
		if (_delegateLog.Level > level) return;

		_delegateLog.Write(level, source, objectId, area, StringFormatter.Format(format, args));
	}

	// Gets or sets the log writer that is called when a log message needs to be logged.
	public ILogWriter LogWriter
	{
		get { return _delegateLog; }
		set { _delegateLog = value; }
	}

	// Adds a hosted SSH service to this server.
	internal virtual void AddHandler(SubsystemBase host) { _hosts.Add(host); }

	// Removes a hosted SSH service from this server.
	internal virtual void RemoveHandler(SubsystemBase host) { lock (_syncRoot) { _hosts.Remove(host); } }

	/// <summary>
	/// Gets a value that specifies whether the server is currently running.
	/// </summary>
	/// <remarks>
	/// Returns <strong>true</strong> if the server is currently running;
	/// otherwise <strong>false</strong>.
	/// </remarks>
	public bool IsStarted
	{
		get
		{
			lock (_syncRoot)
			{
				return _started;
			}
		}
	}

	/// <summary>
	/// Gets or sets the server settings.
	/// </summary>
	public ChannelSettings2 Settings
	{
		get { return _settings; }
		internal set
		{
			// Null is refused because many members read the settings without checking them first.
			if (value == null) throw new ArgumentNullException("value");
			_settings = value;
		}
	}

	/// <summary>
	/// Gets the server context.
	/// </summary>
	public ServerUserCollection Context { get { return _context; } }

	// Gets all users defined on this server.
	internal IDictionary<string, ServerUser> Users { get { return _users; } }

	/// <summary>
	/// Gets a collection of keys to be used in server authentication.
	/// </summary>
	/// <remarks>
	/// Use this collection to add, remove and enumerate keys. When server is started, this collection
	/// is set to read only.
	/// </remarks>
	public ICollection<SshPrivateKey> Keys { get { return _keys; } }

	/// <summary>
	/// Gets a collection of modules currently associated with this SSH server.
	/// </summary>
	public IEnumerable<ProtocolBase> Modules { get { return _modules; } }

	// Gets the bound modules object.
	public BindingCollection Bindings { get { return _boundModules; } }

	// Gets a collection of sessions.
	public IEnumerable<ClientSession> Sessions { get { return _sessions; } }

	/// <summary>
	/// Starts the server.
	/// </summary>
	/// <remarks>
	/// Call this function to start the server and begin listening on all bindings.
	/// </remarks>
	public void Start()
	{
		// The licence is checked before taking the lock and before the disposed check, so a failed
		// licence raises InvalidOperationException carrying only the message of the
		// LicenseException.
		try { LicenseChecker.Verify(FileServerInfo.Create()); }
		catch (LicenseException ex) { throw new InvalidOperationException(ex.Message); }

		lock (_syncRoot)
		{
			ThrowIfDisposed();
			if (_started) throw new InvalidOperationException("Server has already been started.");
			var started = false;
			try
			{
				// The flag and the read-only keys are set before the checks below, so any throw
				// from here on, including the two count checks, passes through the finally block
				// that puts both back.
				_started = true;
				_keys.IsReadOnly = true;

				if (_keys.Count == 0) throw new InvalidOperationException("No keys found in the Keys collection. Add some keys before starting the server.");
				if (_boundModules.Count == 0) throw new InvalidOperationException("No bindings found in the Bindings collection. Bind the server to an endpoint before starting.");

				WriteLog(LogLevel.Info, "Starting server.");
				foreach (Listener binding in _bindings.Values) StartBinding(binding);
				started = true;
				WriteLog(LogLevel.Info, "Server started.");
			}
			finally
			{
				// Rollback for any failure after the flag was set: listeners already started are
				// stopped, and the server returns to a stopped state with editable keys, so Start
				// can be called again.
				if (!started)
				{
					// stop listeners in case of an error
					foreach (Listener binding in _bindings.Values)
						if (binding.IsListening) StopBinding(binding);

					// mark server as stopped
					_started = false;
					_keys.IsReadOnly = false;
				}
			}
		}
	}

	/// <summary>
	/// Stops the server.
	/// </summary>
	/// <remarks>
	/// Call this function to stop listening on all bindings.
	/// </remarks>
	public void Stop()
	{
		lock (_syncRoot)
		{
			ThrowIfDisposed();
			if (!_started) throw new InvalidOperationException("Server is not running.");

			WriteLog(LogLevel.Info, "Stopping server.");
			foreach (Listener binding in _bindings.Values) StopBinding(binding);

			if (!_settings.Enabled)
			{
				foreach (ClientSession session in _sessions) session.AddReference();
			}

			_started = false;
			_keys.IsReadOnly = false;

			WriteLog(LogLevel.Info, "Server stopped.");
		}
	}

	private void StartBinding(Listener binding)
	{
		binding.StartListening();
		WriteLogFormat(LogLevel.Info, "Listening for connections at {0}.", binding.EndPoint);
	}

	private void StopBinding(Listener binding)
	{
		// Listeners that are not listening are skipped, so Stop and the Start rollback can run
		// over every binding.
		if (!binding.IsListening) return;
		binding.StopListening();
		WriteLogFormat(LogLevel.Info, "No longer listening for connections at {0}.", binding.EndPoint);
	}

	private void DisposeBinding(Listener binding)
	{
		// The state is read before Dispose, so the message is logged only for a listener that was
		// actually listening.
		bool listening = binding.IsListening;
		binding.Dispose();
		if (listening) WriteLogFormat(LogLevel.Info, "No longer listening for connections at {0}.", binding.EndPoint);
	}

	internal void ThrowIfDisposed()
	{
		if (!_disposed) return;
		throw new ObjectDisposedException("Server");
	}

	/// <summary>
	/// Closes all listeners and frees all associated resources.
	/// </summary>
	public void Dispose()
	{
		lock (_syncRoot)
		{
			// Repeated calls do nothing.
			if (_disposed) return;

			_disposed = true;
			_started = false;
			// Listeners are disposed directly, so no per-endpoint message is logged here.
			foreach (Listener binding in _bindings.Values) binding.Dispose();
			foreach (ClientSession session in _sessions) session.Release();
			_bindings.Clear();
			_hosts.Clear();
		}
	}

	/// <summary>
	/// Binds a module to its default port.
	/// </summary>
	/// <param name="module">Module to bind.</param>
	/// <exception cref="ArgumentNullException"><paramref name="module"/> is <strong>null</strong>.</exception>
	public void BindModule(ProtocolBase module)
	{
		if (module == null) throw new ArgumentNullException("module");
		// IPAddress.Any binds on all IPv4 interfaces.
		BindEndPoint(new IPEndPoint(IPAddress.Any, module.GetDefaultPort()), module);
	}

	/// <summary>
	/// Binds a module to a specific port.
	/// </summary>
	/// <param name="port">Port to bind the module to.</param>
	/// <param name="module">Module to bind.</param>
	/// <exception cref="ArgumentNullException"><paramref name="module"/> is <strong>null</strong>.</exception>
	public void BindPort(int port, ProtocolBase module)
	{
		if (module == null) throw new ArgumentNullException("module");
		BindEndPoint(new IPEndPoint(IPAddress.Any, port), module);
	}

	/// <summary>
	/// Binds a module to a specific local end point.
	/// </summary>
	/// <param name="localEndPoint"><see cref="IPEndPoint"/> to bind the module to.</param>
	/// <param name="module">Module to bind.</param>
	/// <exception cref="ArgumentNullException"><paramref name="module"/> is <strong>null</strong>.</exception>
	/// <exception cref="NotSupportedException"><paramref name="localEndPoint"/> is <strong>null</strong>.</exception>
	/// <remarks>
	/// If the end point is already bound, the module is added to its existing host; otherwise a new
	/// listener is created and, if the server is running, started.
	/// </remarks>
	public void BindEndPoint(IPEndPoint localEndPoint, ProtocolBase module)
	{
		if (module == null) throw new ArgumentNullException("module");
		var endpoint = localEndPoint;
		if (endpoint == null) throw new NotSupportedException("Unsupported endpoint.");

		lock (_syncRoot)
		{
			ThrowIfDisposed();

			Listener binding;
			SubsystemBase host;
			// One listener serves each endpoint, and later modules bound to the same endpoint join
			// its existing host.
			var exists = _bindings.TryGetValue(endpoint, out binding);
			if (!exists)
			{
				host = module.CreateSubsystem(this);
				host.AddModule(module);
				AddHandler(host);
				binding = new Listener(endpoint, null, host);
				// The limits are copied when the listener is created, so later changes to Settings
				// do not reach listeners that already exist.
				binding.ConcurrentChannels = Settings.ConcurrentChannels;
				binding.MaxPacketSize = Settings.MaxPacketSize;
				binding.MaxDataSize = Settings.MaxDataSize;
				_bindings.Add(endpoint, binding);
			}
			else
			{
				host = (SubsystemBase)binding.Host;
				host.AddModule(module);
			}

			if (!_modules.Contains(module)) _modules.Add(module);
			_boundModules.AddBinding(endpoint, module);

			// A new listener starts only after it is registered, and only while the server runs.
			// Otherwise Start picks it up later.
			if (!exists)
			{
				if (_started) StartBinding(binding);
			}
		}
	}

	/// <summary>
	/// Unbinds an already bound module from the server.
	/// </summary>
	/// <param name="module">Module to remove.</param>
	/// <exception cref="ArgumentNullException"><paramref name="module"/> is <strong>null</strong>.</exception>
	/// <exception cref="InvalidOperationException"><paramref name="module"/> is not bound.</exception>
	public void UnbindModule(ProtocolBase module)
	{
		if (module == null) throw new ArgumentNullException("module");
		BindingCollection bindings = _boundModules.Bind(module);
		// An empty result means the module has no binding, which is reported as an error rather
		// than ignored.
		if (bindings.Count == 0) throw new InvalidOperationException("Module is not bound.");
		DisposeBindings(bindings);
	}

	/// <summary>
	/// Unbinds an already bound endpoint from the server.
	/// </summary>
	/// <param name="localEndPoint">The endpoint to unbind.</param>
	/// <exception cref="ArgumentNullException"><paramref name="localEndPoint"/> is <strong>null</strong>.</exception>
	/// <exception cref="InvalidOperationException"><paramref name="localEndPoint"/> is not bound.</exception>
	public void UnbindEndPoint(IPEndPoint localEndPoint)
	{
		if (localEndPoint == null) throw new ArgumentNullException("endPoint");
		BindingCollection bindings = _boundModules.Bind(localEndPoint);
		if (bindings.Count == 0) throw new InvalidOperationException("Endpoint is not bound.");
		DisposeBindings(bindings);
	}

	/// <summary>
	/// Unbinds an already bound IP address from the server.
	/// </summary>
	/// <param name="address">The IP address to unbind.</param>
	/// <exception cref="ArgumentNullException"><paramref name="address"/> is <strong>null</strong>.</exception>
	/// <exception cref="InvalidOperationException"><paramref name="address"/> is not bound.</exception>
	public void UnbindAddress(IPAddress address)
	{
		if (address == null) throw new ArgumentNullException("address");
		BindingCollection bindings = _boundModules.Bind(address);
		if (bindings.Count == 0) throw new InvalidOperationException("Address is not bound.");
		DisposeBindings(bindings);
	}

	/// <summary>
	/// Unbinds an already bound port from the server.
	/// </summary>
	/// <param name="port">The port to unbind.</param>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="port"/> is not in allowed range.</exception>
	/// <exception cref="InvalidOperationException"><paramref name="port"/> is not bound.</exception>
	public void UnbindPort(int port)
	{
		// The valid range is 1 to 65535; port 0 is refused.
		if (port <= 0 || port > 65535) throw ArgumentChecks.ArgumentOutOfRange("port", port, "Invalid port.");
		BindingCollection bindings = _boundModules.Bind(port);
		if (bindings.Count == 0) throw new InvalidOperationException("Port is not bound.");
		DisposeBindings(bindings);
	}

	/// <summary>
	/// Removes all bindings from the server.
	/// </summary>
	public void UnbindAll()
	{
		// A copy is taken because DisposeBindings removes entries from the live collection while
		// it iterates.
		BindingCollection bindings = _boundModules.Clone();
		if (bindings.Count > 0) DisposeBindings(bindings);
	}

	private void DisposeBindings(BindingCollection bindings)
	{
		// Listeners and hosts to drop are collected under the lock and disposed after it is
		// released.
		var unboundBindings = new List<Listener>();
		var removeHosts = new List<SubsystemBase>();

		lock (_syncRoot)
		{
			ThrowIfDisposed();

			// Each entry is checked against the server's own maps. Entries already handled before
			// a throw stay removed.
			foreach (RemoteEndpoint binding in bindings)
			{
				// make sure whatever is bound was bound by us
				var endpoint = binding.EndPoint as IPEndPoint;
				if (endpoint == null) throw new InvalidOperationException("Unsupported endpoint.");
				Listener endpointBinding;
				if (!_bindings.TryGetValue(endpoint, out endpointBinding)) throw new InvalidOperationException("Binding not found.");
				var host = endpointBinding.Host as SubsystemBase;
				if (host == null) throw new InvalidOperationException("Unsupported host.");
				if (!host.RemoveModule(binding.Channel)) throw new InvalidOperationException("Module not found.");
				if (!_boundModules.RemoveBinding(binding)) throw new InvalidOperationException("Unable to remove binding.");
				if (_boundModules.Bind(binding.Channel).Count == 0) _modules.Remove(binding.Channel);
				// The listener and host are dropped only when the last module on the endpoint is
				// gone; other modules keep it listening.
				if (!host.HasModules)
				{
					_bindings.Remove(endpoint);
					unboundBindings.Add(endpointBinding);
					removeHosts.Add(host);
				}
			}
		}

		foreach (Listener endpointBinding in unboundBindings) DisposeBinding(endpointBinding);
		foreach (SubsystemBase host in removeHosts)
		{
			// The host's disposal is raised before it leaves the host list.
			host.RaiseDisposed();
			RemoveHandler(host);
		}
	}

	/// <summary>
	/// Gets all host objects currently registered on this server. Thread-safe.
	/// </summary>
	/// <returns>An enumerable object with snapshotted contents.</returns>
	internal IEnumerable<SubsystemBase> GetHandlers()
	{
		// A snapshot is taken, so callers can enumerate it while hosts are added or removed. Null
		// entries are skipped.
		var result = new List<SubsystemBase>();

		lock (_syncRoot)
		{
			foreach (SubsystemBase item in _hosts)
				if (item != null)
					result.Add(item);
		}

		return result;
	}

	/// <summary>
	/// Gets the sessions of all hosts that have a context.
	/// </summary>
	internal IEnumerable<ClientSession> GetSessions()
	{
		foreach (SubsystemBase host in GetHandlers())
		{
			foreach (ClientSession session in host.GetConnections())
			{
				// Sessions whose context is zero are left out.
				if (session.Context != 0)
					yield return session;
			}
		}
	}
}
