using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Rebex;
using Rebex.Net;

/// <summary>
/// Represents a thread safe server that binds protocol modules to endpoints and handles their sessions.
/// </summary>
/// <remarks>
/// <para>A module can be bound to multiple endpoints, and a single endpoint can have multiple modules bound to
/// it.</para>
/// </remarks>
internal class Server3 : IDisposable
{
    // Thread synchronization tools.
    private readonly object _syncRoot;

    // Server management.
    private readonly int _id;
    private ILogWriter _logWriter;

    // Server settings.
    private SshOptions _config;

    // Keys.
    private readonly PrivateKeyCollection _keys;

    // Users.
    private readonly Dictionary<string, ServerUser> _users;
    private readonly ServerUserCollection _context;

    // Modules.
    private readonly List<ProtocolModule> _modules;
    /// <summary>
    /// Keyed by endpoint value. Entries are added and removed only while _syncRoot is held.
    /// </summary>
    private readonly Dictionary<IPEndPoint, Listener> _listeners;
    private readonly BindingCollection _bindings;

    // Bound hosts.
    private readonly List<ModuleSession> _hosts;
    private readonly IEnumerable<SessionContext> _sessions;

    // Server state.
    private bool _running;
    /// <summary>
    /// Only Dispose sets this, and it never becomes false again.
    /// </summary>
    private bool _disposed;

    // Event handlers.
    private EventHandler<PartialAuthEventArgs> _connecting;
    private EventHandler<CredentialEventArgs> _authenticating;
    private EventHandler<ConnectionRequestEventArgs> _validating;
    private EventHandler<ConnectionEventArgs> _sessionEstablished;
    private EventHandler<FailureEventArgs> _errorOccurred;

    private static int _counter;

    /// <summary>
    /// Gets the identification number of the server.
    /// </summary>
    internal int Id
    {
        get { return _id; }
    }

    // Writes an exception thrown by a custom event handler to log.
    internal void HandleEventException(Exception exception)
    {
        // Handler failures are only logged here. Each Raise method then falls back to its own
        // refusal value: no methods, no user, or a rejected connection.
        LogFormat(LogLevel.Error, "Error occurred in custom event handler: {0}", exception);
    }

    #region Authentication

    /// <summary>
    /// Occurs when a user connects and the authentication methods are to be determined.
    /// </summary>
    public event EventHandler<PartialAuthEventArgs> Connecting
    {
        // Do not log the modifications to prevent recursion.
        add
        {
            EventHandler<PartialAuthEventArgs> original, combined;

            // Use a loop with an interlocked exchange to make the operation thread safe.
            do
            {
                // Delegates are immutable, so each attempt builds a new combined instance. The
                // exchange stores it only if no other thread replaced the field since it was read;
                // otherwise the loop reads again and retries.
                original = _connecting;
                combined = original;
                // Combining with a null original returns value itself, so the first subscriber
                // needs no special case.
                combined = (EventHandler<PartialAuthEventArgs>)Delegate.Combine(combined, value);
            }
            while (Interlocked.CompareExchange(ref _connecting, combined, original) != original);
        }

        remove
        {
            EventHandler<PartialAuthEventArgs> original, combined;

            // Use a loop with an interlocked exchange to make the operation thread safe.
            do
            {
                // Removing a delegate that was never added leaves the list unchanged. Removing the
                // last one yields null, which the Raise methods treat as no handler.
                original = _connecting;
                combined = original;
                combined = (EventHandler<PartialAuthEventArgs>)Delegate.Remove(combined, value);
            }
            while (Interlocked.CompareExchange(ref _connecting, combined, original) != original);
        }
    }

    /// <summary>
    /// Determines the authentication methods for the specified <paramref name="userName"/>.
    /// </summary>
    /// <returns>
    /// The authentication methods determined by the event handler, or the configured default if the
    /// <see cref="Connecting"/> event is not handled.
    /// </returns>
    internal AuthMethods2 RaiseConnecting(SessionContext session, string userName, out ServerUser user)
    {
        // Set the default result.
        AuthMethods2 result = _config.ProtocolMode;
        // Without a handler, callers get a null user and the configured ProtocolMode.
        user = null;

        // The delegate is copied to a local first, so a concurrent unsubscribe that sets the field
        // to null cannot cause a null call.
        EventHandler<PartialAuthEventArgs> handler = _connecting;
        if (handler != null)
        {
            PartialAuthEventArgs args;
            IDisposable attachment;

            // Invoke the Connecting event.
            args = new PartialAuthEventArgs(userName, session, _context, result);
            // The attachment is disposed in the finally block, so it ends even when the handler
            // throws and the catch returns early.
            attachment = session.Attach();

            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                // Custom event handlers should catch exceptions.
                // Swallow them and write the message to log.
                HandleEventException(ex);
                // A throwing handler offers no authentication methods. In that case user stays
                // null and session.Tag is left as it was.
                return AuthMethods2.None;
            }
            finally
            {
                attachment?.Dispose();
            }

            // The result is determined by the event handler.
            result = args.RemainingMethods;
            // The handler's State replaces any earlier Tag. RaiseAuthenticating later overwrites
            // it again.
            session.Tag = args.State;

            // Return the user info.
            user = args.Session;
        }

        return result;
    }

    /// <summary>
    /// Occurs when a user attempts to authenticate.
    /// </summary>
    public event EventHandler<CredentialEventArgs> Authenticating
    {
        // Do not log the modifications to prevent recursion.
        add
        {
            EventHandler<CredentialEventArgs> original, combined;

            // Use a loop with an interlocked exchange to make the operation thread safe.
            do
            {
                original = _authenticating;
                combined = original;
                combined = (EventHandler<CredentialEventArgs>)Delegate.Combine(combined, value);
            }
            while (Interlocked.CompareExchange(ref _authenticating, combined, original) != original);
        }

        remove
        {
            EventHandler<CredentialEventArgs> original, combined;

            // Use a loop with an interlocked exchange to make the operation thread safe.
            do
            {
                original = _authenticating;
                combined = original;
                combined = (EventHandler<CredentialEventArgs>)Delegate.Remove(combined, value);
            }
            while (Interlocked.CompareExchange(ref _authenticating, combined, original) != original);
        }
    }

    /// <summary>
    /// Validates the given user name, password and <see cref="SshPublicKey"/>.
    /// </summary>
    /// <returns>
    /// The authenticated user, or <b>null</b> if authentication failed or succeeded only partially.
    /// </returns>
    /// <remarks>
    /// If the <see cref="Authenticating"/> event is not handled, the user is looked up in the <see cref="Users"/>
    /// collection and the password is verified.
    /// </remarks>
    internal ServerUser RaiseAuthenticating(SessionContext session, string userName, string password, SshPublicKey publicKey, ref bool partialSuccess)
    {
        object state = null;
        ServerUser user = null;
        EventHandler<CredentialEventArgs> handler = _authenticating;
        // On this path userName must not be null, because Dictionary.TryGetValue throws
        // ArgumentNullException for a null key.
        if (handler == null)
        {
            // Use the built-in user list.
            _users.TryGetValue(userName, out user);
            // An unknown user and a wrong password both give null and log the same failure
            // message.
            if (user != null && !user.VerifyPassword(password))
                user = null;
            // The built-in list has no partial authentication, so any incoming true is cleared.
            partialSuccess = false;
        }
        else
        {
            CredentialEventArgs args;
            IDisposable attachment;

            // Invoke the Authenticating event.
            args = new CredentialEventArgs(userName, session, _context, password, publicKey, partialSuccess);
            attachment = session.Attach();

            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                // Custom event handlers should catch exceptions.
                // Swallow them and write the message to log.
                HandleEventException(ex);
                // This returns before the Tag is set and before the outcome is logged.
                // partialSuccess keeps the value the caller passed in.
                return null;
            }
            finally
            {
                attachment?.Dispose();
            }

            // The result is determined by the event handler.
            user = args.Session;
            state = args.State;
            partialSuccess = args.HasPublicKey;
        }

        // On the built-in path state is still null here, so any Tag set by the Connecting handler
        // is cleared.
        session.Tag = state;

        // Authentication succeeded.
        if (user != null)
        {
            // A non-null user counts as success even when partialSuccess is true.
            LogSessionFormat(LogLevel.Info, GetType(), session.Timeout,
                "Authentication for '{0}' succeeded.", userName);
        }
        // Authentication succeeded partially.
        else if (partialSuccess)
        {
            LogSessionFormat(LogLevel.Info, GetType(), session.Timeout,
                "Authentication for '{0}' succeeded partially.", userName);
        }
        // Authentication failed.
        else
        {
            LogSessionFormat(LogLevel.Info, GetType(), session.Timeout,
                "Authentication for '{0}' failed.", userName);
        }

        return user;
    }

    #endregion // Authentication

    /// <summary>
    /// Occurs when a client attempts to connect to the server.
    /// </summary>
    public event EventHandler<ConnectionRequestEventArgs> Validating
    {
        // Do not log the modifications to prevent recursion.
        add
        {
            EventHandler<ConnectionRequestEventArgs> original, combined;

            // Use a loop with an interlocked exchange to make the operation thread safe.
            do
            {
                original = _validating;
                combined = original;
                combined = (EventHandler<ConnectionRequestEventArgs>)Delegate.Combine(combined, value);
            }
            while (Interlocked.CompareExchange(ref _validating, combined, original) != original);
        }

        remove
        {
            EventHandler<ConnectionRequestEventArgs> original, combined;

            // Use a loop with an interlocked exchange to make the operation thread safe.
            do
            {
                original = _validating;
                combined = original;
                combined = (EventHandler<ConnectionRequestEventArgs>)Delegate.Remove(combined, value);
            }
            while (Interlocked.CompareExchange(ref _validating, combined, original) != original);
        }
    }

    /// <summary>
    /// Determines whether to allow a connection from the specified endpoint.
    /// </summary>
    /// <returns>
    /// <b>true</b> if the connection is allowed; otherwise, <b>false</b>.
    /// </returns>
    internal bool RaiseValidating(EndPoint remoteEndPoint)
    {
        EventHandler<ConnectionRequestEventArgs> handler = _validating;
        if (handler == null)
        {
            // Without a handler, every remote endpoint is accepted.
            return true;
        }

        // Create event arguments.
        ConnectionRequestEventArgs args = new ConnectionRequestEventArgs(remoteEndPoint);

        // Invoke the Validating event.
        try
        {
            handler(this, args);
        }
        catch (Exception ex)
        {
            // Custom event handlers should catch exceptions.
            // Swallow them and write the message to log.
            HandleEventException(ex);
            // A throwing handler rejects the connection.
            return false;
        }

        return args.Accepted;
    }

    /// <summary>
    /// Occurs when a session has been established.
    /// </summary>
    public event EventHandler<ConnectionEventArgs> SessionEstablished
    {
        // Do not log the modifications to prevent recursion.
        add
        {
            EventHandler<ConnectionEventArgs> original, combined;

            // Use a loop with an interlocked exchange to make the operation thread safe.
            do
            {
                original = _sessionEstablished;
                combined = original;
                combined = (EventHandler<ConnectionEventArgs>)Delegate.Combine(combined, value);
            }
            while (Interlocked.CompareExchange(ref _sessionEstablished, combined, original) != original);
        }

        remove
        {
            EventHandler<ConnectionEventArgs> original, combined;

            // Use a loop with an interlocked exchange to make the operation thread safe.
            do
            {
                original = _sessionEstablished;
                combined = original;
                combined = (EventHandler<ConnectionEventArgs>)Delegate.Remove(combined, value);
            }
            while (Interlocked.CompareExchange(ref _sessionEstablished, combined, original) != original);
        }
    }

    /// <summary>
    /// Invokes the <see cref="SessionEstablished"/> event.
    /// </summary>
    internal void RaiseSessionEstablished(SessionContext session)
    {
        EventHandler<ConnectionEventArgs> handler = _sessionEstablished;

        // Without a handler, the session is never attached.
        if (handler == null)
        {
            return;
        }

        // Invoke the SessionEstablished event.
        ConnectionEventArgs args = new ConnectionEventArgs(session);
        IDisposable attachment = session.Attach();
        try
        {
            handler(this, args);
        }
        catch (Exception ex)
        {
            // Custom event handlers should catch exceptions.
            // Swallow them and write the message to log.
            HandleEventException(ex);
            return;
        }
        finally
        {
            attachment?.Dispose();
        }
    }

    /// <summary>
    /// Occurs when an unhandled exception is thrown during event handling or command processing.
    /// </summary>
    public event EventHandler<FailureEventArgs> ErrorOccurred
    {
        // Do not log the modifications to prevent recursion.
        add
        {
            EventHandler<FailureEventArgs> original, combined;

            // Use a loop with an interlocked exchange to make the operation thread safe.
            do
            {
                original = _errorOccurred;
                combined = original;
                combined = (EventHandler<FailureEventArgs>)Delegate.Combine(combined, value);
            }
            while (Interlocked.CompareExchange(ref _errorOccurred, combined, original) != original);
        }

        remove
        {
            EventHandler<FailureEventArgs> original, combined;

            // Use a loop with an interlocked exchange to make the operation thread safe.
            do
            {
                original = _errorOccurred;
                combined = original;
                combined = (EventHandler<FailureEventArgs>)Delegate.Remove(combined, value);
            }
            while (Interlocked.CompareExchange(ref _errorOccurred, combined, original) != original);
        }
    }

    /// <summary>
    /// Writes the exception to log and invokes the <see cref="ErrorOccurred"/> event.
    /// </summary>
    internal void RaiseError(SessionContext session, Type sourceType, Exception exception)
    {
        // The empty outer catch also covers failures of the log writer and of reading
        // session.Timeout. Error reporting therefore never throws back into the code that reported
        // the error.
        IDisposable attachment = null;

        // Do not allow to throw exceptions from logging.
        try
        {
            LogSessionFormat(LogLevel.Error, sourceType, session.Timeout,
                "Error: {0}", exception);

            EventHandler<FailureEventArgs> handler = _errorOccurred;
            if (handler == null)
            {
                return;
            }

            // Invoke the ErrorOccurred event.
            FailureEventArgs args = new FailureEventArgs(session, sourceType, exception);
            attachment = session.Attach();

            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                // Custom event handlers should catch exceptions.
                // Swallow them and write the message to log.
                HandleEventException(ex);
                return;
            }
            finally
            {
                attachment?.Dispose();
            }
        }
        catch
        {
        }
    }

    #region Logging

    /// <summary>
    /// Writes the specified message to log.
    /// </summary>
    internal void Log(LogLevel level, string message)
    {
        // Level is a threshold. A message is written when its level is equal to or above the
        // writer's Level and skipped when the writer's Level is higher.
        ILogWriter writer = _logWriter;

        // Check the logging conditions.
        if (writer == null || _logWriter.Level > level)
        {
            return;
        }

        _logWriter.Write(level, GetType(), _id, "Server", message);
    }

    /// <summary>
    /// Writes the specified formatted message to log.
    /// </summary>
    internal void LogFormat(LogLevel level, string format, params object[] args)
    {
        // This check runs before StringFormatter.Format, so disabled levels skip the formatting
        // cost; Log checks again.
        ILogWriter writer = _logWriter;

        // Check the logging conditions.
        if (writer == null || _logWriter.Level > level)
        {
            return;
        }

        Log(level, StringFormatter.Format(format, args));
    }

    /// <summary>
    /// Writes the specified <paramref name="message"/> of a session to log.
    /// </summary>
    /// <param name="message">
    /// A string to write to log.
    /// </param>
    internal void LogSession(LogLevel level, Type sourceType, int sessionId, string message)
    {
        ILogWriter writer = _logWriter;

        // Check the logging conditions.
        if (writer == null || _logWriter.Level > level)
        {
            return;
        }

        // For example, sessionId 5 and message "closed" are written as "Session 5: closed".
        _logWriter.Write(level, sourceType, _id, "Server",
            StringFormatter.Format("Session {0}: {1}", sessionId, message));
    }

    /// <summary>
    /// Writes the specified formatted message of a session to log.
    /// </summary>
    internal void LogSessionFormat(LogLevel level, Type sourceType, int sessionId, string format, params object[] args)
    {
        ILogWriter writer = _logWriter;

        // Check the logging conditions.
        if (writer == null || _logWriter.Level > level)
        {
            return;
        }

        LogSession(level, sourceType, sessionId, StringFormatter.Format(format, args));
    }

    /// <summary>
    /// Writes the specified formatted message to log on behalf of the specified source.
    /// </summary>
    internal void LogSource(LogLevel level, Type sourceType, int objectId, string area, string format, params object[] args)
    {
        ILogWriter writer = _logWriter;

        // Check the logging conditions.
        if (writer == null || _logWriter.Level > level)
        {
            return;
        }

        // Unlike the other log methods, this passes the caller's objectId and area rather than _id
        // and "Server".
        _logWriter.Write(level, sourceType, objectId, area, StringFormatter.Format(format, args));
    }

    /// <summary>
    /// Gets or sets the object to which to write the log.
    /// </summary>
    public ILogWriter LogWriter
    {
        get { return _logWriter; }
        // Setting null turns all logging off, because every log method returns early without a
        // writer.
        set { _logWriter = value; }
    }

    #endregion // Logging

    // Bound hosts.
    /// <summary>
    /// Adds a bound host.
    /// </summary>
    internal virtual void AddHost(ModuleSession host)
    {
        // No lock is taken here. The shown caller, AddModuleOnEndPoint, already holds _syncRoot
        // when it calls this.
        _hosts.Add(host);
    }

    /// <summary>
    /// Removes a bound host.
    /// </summary>
    internal virtual void RemoveHost(ModuleSession host)
    {
        lock (_syncRoot)
        {
            // This takes the lock itself because RemoveBindings calls it after leaving its
            // critical section.
            _hosts.Remove(host);
        }
    }

    /// <summary>
    /// Gets a value indicating whether the server runs.
    /// </summary>
    /// <value>
    /// <b>true</b> if the server is running; otherwise, <b>false</b>.
    /// </value>
    public bool IsRunning
    {
        get
        {
            bool lockTaken = false;
            try
            {
                // The lock makes this read see the value that Start, Stop and Dispose write under
                // the same lock.
                Monitor.Enter(_syncRoot, ref lockTaken);
                return _running;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(_syncRoot);
            }
        }
    }

    /// <summary>
    /// Gets or sets the server settings.
    /// </summary>
    /// <value>
    /// A <see cref="SshOptions"/> object that represents the server settings.
    /// </value>
    public SshOptions Config
    {
        get { return _config; }
        internal set
        {
            // Null is rejected because Start, Stop, RaiseConnecting and AddModuleOnEndPoint read
            // _config members without a null check.
            if (value == null)
                throw new ArgumentNullException("value");
            _config = value;
        }
    }

    /// <summary>
    /// Gets the user context passed to the authentication events.
    /// </summary>
    public ServerUserCollection Context
    {
        get { return _context; }
    }

    /// <summary>
    /// Gets the user information collection.
    /// </summary>
    /// <value>
    /// An <see cref="IDictionary{String, ServerUser}"/> object that represents the collection of user
    /// information accessible by user names.
    /// </value>
    internal IDictionary<string, ServerUser> Users
    {
        get { return _users; }
    }

    /// <summary>
    /// Gets the collection of private keys.
    /// </summary>
    /// <value>
    /// An <see cref="ICollection{SshPrivateKey}"/> object that represents the collection of private keys.
    /// </value>
    /// <remarks>
    /// <para>The server cannot be started while the collection is empty.</para>
    /// <para>The collection is read-only while the server runs.</para>
    /// </remarks>
    public ICollection<SshPrivateKey> Keys
    {
        get { return _keys; }
    }

    /// <summary>
    /// Gets the collection of modules attached to the server.
    /// </summary>
    /// <value>
    /// An <see cref="IEnumerable{ProtocolModule}"/> of modules which are attached to the server.
    /// </value>
    /// <seealso cref="AddModule"/>
    /// <seealso cref="UnbindModule"/>
    public IEnumerable<ProtocolModule> Modules
    {
        get { return _modules; }
    }

    /// <summary>
    /// Gets the collection of bindings that describes the relationships between the endpoints and the modules
    /// the server handles.
    /// </summary>
    /// <value>
    /// A <see cref="BindingCollection"/> object that represents the binding collection.
    /// </value>
    /// <remarks>
    /// Use <see cref="AddModule"/>, <see cref="AddModuleOnPort"/> or <see cref="AddModuleOnEndPoint"/> to add
    /// bindings.
    /// </remarks>
    public BindingCollection Bindings
    {
        get { return _bindings; }
    }

    /// <summary>
    /// Gets the collection of sessions that are bound to the server.
    /// </summary>
    /// <value>
    /// An <see cref="IEnumerable{SessionContext}"/> of sessions which are bound to the server.
    /// </value>
    public IEnumerable<SessionContext> Sessions
    {
        get { return _sessions; }
    }

    // Server control.

    /// <summary>
    /// Starts the server.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">
    /// The server has already been started, no keys or bindings were found, or the product could not be
    /// initialized.
    /// </exception>
    /// <exception cref="System.Net.Sockets.SocketException">
    /// Unable to create a socket or bind to the specified endpoint because one is already bound.
    /// </exception>
    /// <exception cref="ObjectDisposedException">
    /// The instance has already been disposed.
    /// </exception>
    public void Start()
    {
        // Check whether allowed to use this component.
        try
        {
            // The product check runs before the lock and before the disposal check. A disposed
            // server whose check fails therefore reports InvalidOperationException, not
            // ObjectDisposedException.
            AlgorithmResolver.Check(FileServerProduct.GetInfo());
        }
        catch (InitializationException exception)
        {
            // Rewrapped so that callers only need to handle the InvalidOperationException named in
            // the documentation.
            throw new InvalidOperationException(exception.Message);
        }

        // Use a critical section to prevent a race condition.
        object syncRoot = _syncRoot;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(syncRoot, ref lockTaken);

            // Check for disposal.
            ThrowIfDisposed();

            // Check whether the server is running.
            if (_running)
            {
                throw new InvalidOperationException("Server has already been started.");
            }

            // This is set only after every listener has started. Any throw before that point,
            // including the key and binding checks, runs the rollback below. This is why _running
            // and the read-only flag are set before the checks.
            bool started = false;
            try
            {
                // Mark as running.
                _running = true;

                // Mark the collection as read-only.
                _keys.IsReadOnly = true;

                // Check keys.
                if (_keys.Count == 0)
                {
                    throw new InvalidOperationException(
                        "No keys found in the Keys collection. Add some keys before starting the server.");
                }
                // Check bindings.
                if (_bindings.Count == 0)
                {
                    throw new InvalidOperationException(
                        "No bindings found in the Bindings collection. Bind the server to an endpoint before starting.");
                }

                // Log.
                Log(LogLevel.Info, "Starting server.");

                // Start listening.
                foreach (Listener listener in _listeners.Values)
                {
                    StartListening(listener);
                }

                started = true;
                Log(LogLevel.Info, "Server started.");
            }
            finally
            {
                // On failure, stop listening and restore the previous state.
                if (!started)
                {
                    // Listeners started before a failing one are stopped again; ones the loop
                    // never reached are skipped by the IsListening test.
                    foreach (Listener listener in _listeners.Values)
                    {
                        if (listener.IsListening) StopListening(listener);
                    }

                    // Mark as not running.
                    _running = false;

                    // Mark the collection as mutable.
                    _keys.IsReadOnly = false;
                }
            }
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(syncRoot);
        }
    }

    /// <summary>
    /// Stops the server.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">
    /// Server is not running.
    /// </exception>
    /// <exception cref="ObjectDisposedException">
    /// The instance has already been disposed.
    /// </exception>
    public void Stop()
    {
        // Use a critical section to prevent a race condition.
        object syncRoot = _syncRoot;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(syncRoot, ref lockTaken);
            // Check for disposal.
            ThrowIfDisposed();

            // Check whether running.
            if (!_running)
            {
                // Stop on a server that is already stopped throws, so a second Stop call is not a
                // no-op.
                throw new InvalidOperationException("Server is not running.");
            }

            // Log.
            Log(LogLevel.Info, "Stopping server.");

            // Stop listening.
            foreach (Listener listener in _listeners.Values)
            {
                StopListening(listener);
            }

            // Disconnect all sessions.
            if (!_config.EnableCompression)
            {
                foreach (SessionContext session in _sessions) session.Disconnect();
            }

            // Mark as not running.
            _running = false;

            // Mark the collection as mutable.
            _keys.IsReadOnly = false;

            // Log.
            Log(LogLevel.Info, "Server stopped.");
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(syncRoot);
        }
    }

    // Starts listening at the specified listener.
    private void StartListening(Listener listener)
    {
        // Start listening.
        listener.Start();

        // Log.
        LogFormat(LogLevel.Info, "Listening for connections at {0}.", listener.EndPoint);
    }

    // Stops listening at the specified listener.
    private void StopListening(Listener listener)
    {
        // Nothing to do if the listener is already inactive.
        if (!listener.IsListening) return;

        // Stop listening.
        listener.Stop();

        // Log.
        LogFormat(LogLevel.Info, "No longer listening for connections at {0}.", listener.EndPoint);
    }

    // Releases the specified listener.
    private void ReleaseListener(Listener listener)
    {
        bool listening = listener.IsListening;

        // Stop listening.
        listener.Dispose();

        // Log.
        if (listening) LogFormat(LogLevel.Info, "No longer listening for connections at {0}.", listener.EndPoint);
    }

    // Throws if the server is disposed.
    internal void ThrowIfDisposed()
    {
        // Check if the component is disposed.
        if (_disposed) throw new ObjectDisposedException("Server");
    }

    /// <summary>
    /// Releases all resources used by this <see cref="Server3"/> class.
    /// </summary>
    /// <remarks>
    /// The <b>Dispose</b> method releases all listeners and sessions bound to the server.
    /// </remarks>
    public void Dispose()
    {
        // Use a critical section to prevent a race condition.
        object syncRoot = _syncRoot;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(syncRoot, ref lockTaken);
            // Prevent more disposals.
            if (_disposed)
                return;
            // Set before anything is released, so a second Dispose returns at once and never
            // throws.
            _disposed = true;

            // Mark as not running.
            _running = false;

            // Release all endpoints.
            foreach (Listener listener in _listeners.Values)
                listener.Dispose();
            // Listeners are disposed first, so no new connection arrives while the existing
            // sessions are released.
            foreach (SessionContext session in _sessions) session.Release();

            // Clear the listener collection.
            _listeners.Clear();

            // Clear the list of bound hosts.
            _hosts.Clear();
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(syncRoot);
        }
    }

    #region Binding

    /// <summary>
    /// Binds the <paramref name="module"/> to all IPv4 addresses on the module's default port.
    /// </summary>
    /// <param name="module">
    /// A <see cref="ProtocolModule"/> object to bind.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="module"/> is <b>null</b>.
    /// </exception>
    /// <exception cref="ObjectDisposedException">
    /// The instance has already been disposed.
    /// </exception>
    /// <seealso cref="AddModuleOnPort(int, ProtocolModule)"/>
    /// <seealso cref="AddModuleOnEndPoint(IPEndPoint, ProtocolModule)"/>
    public void AddModule(ProtocolModule module)
    {
        // Check parameters.
        if (module == null)
            throw new ArgumentNullException("module");

        // IPAddress.Any covers IPv4 only; an IPv6 binding needs AddModuleOnEndPoint with
        // IPAddress.IPv6Any. The port comes from the module.
        AddModuleOnEndPoint(new IPEndPoint(IPAddress.Any, module.GetDefaultPort()), module);
    }

    /// <summary>
    /// Binds the <paramref name="module"/> to all IPv4 addresses on the specified <paramref name="port"/>.
    /// </summary>
    /// <param name="port">
    /// The port to bind to.
    /// </param>
    /// <param name="module">
    /// A <see cref="ProtocolModule"/> object to bind.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="module"/> is <b>null</b>.
    /// </exception>
    /// <exception cref="ObjectDisposedException">
    /// The instance has already been disposed.
    /// </exception>
    public void AddModuleOnPort(int port, ProtocolModule module)
    {
        // Check parameters.
        if (module == null)
            throw new ArgumentNullException("module");

        // The port is range-checked only by the IPEndPoint constructor, which throws
        // ArgumentOutOfRangeException outside 0 to 65535.
        AddModuleOnEndPoint(new IPEndPoint(IPAddress.Any, port), module);
    }

    /// <summary>
    /// Binds the <paramref name="module"/> to the specified <paramref name="endPoint"/>.
    /// </summary>
    /// <param name="endPoint">
    /// The endpoint to bind to.
    /// </param>
    /// <param name="module">
    /// A <see cref="ProtocolModule"/> object to bind.
    /// </param>
    /// <remarks>
    /// <para>The <paramref name="module"/> can be bound to multiple endpoints, and multiple
    /// modules may be bound to a single endpoint.</para>
    /// <para>Bind to port 77 using all IPv4 addresses.
    /// <code>
    /// server.AddModuleOnEndPoint(new IPEndPoint(IPAddress.Any, 77), module);</code></para>
    /// <para>Bind using all IPv6 addresses on port 77.
    /// <code>
    /// server.AddModuleOnEndPoint(new IPEndPoint(IPAddress.IPv6Any, 77), module);</code></para>
    /// <para>Bind to IPv4 address 203.0.113.1 on port 77.
    /// <code>
    /// server.AddModuleOnEndPoint(new IPEndPoint(IPAddress.Parse("203.0.113.1"), 77), module);</code></para>
    /// </remarks>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="module"/> is <b>null</b>.
    /// </exception>
    /// <exception cref="NotSupportedException">
    /// The <paramref name="endPoint"/> is <b>null</b>.
    /// </exception>
    /// <exception cref="ObjectDisposedException">
    /// The instance has already been disposed.
    /// </exception>
    /// <exception cref="System.Net.Sockets.SocketException">
    /// Unable to create a socket or bind to the specified endpoint because one is already bound.
    /// </exception>
    public void AddModuleOnEndPoint(IPEndPoint endPoint, ProtocolModule module)
    {
        // Check parameters.
        if (module == null)
            throw new ArgumentNullException("module");
        IPEndPoint target;
        // The parameter is already an IPEndPoint, so only null reaches the default branch. That
        // yields the documented NotSupportedException rather than ArgumentNullException.
        switch (endPoint)
        {
            case IPEndPoint ipEndPoint:
                target = ipEndPoint;
                break;
            default:
                throw new NotSupportedException("Unsupported endpoint.");
        }

        // Use a critical section to prevent a race condition.
        object syncRoot = _syncRoot;
        bool lockTaken = false;
        ModuleSession host;
        Listener listener;
        try
        {
            Monitor.Enter(syncRoot, ref lockTaken);

            // Check for disposal.
            ThrowIfDisposed();

            // Check whether the endpoint is already bound.
            bool existing;
            // IPEndPoint compares by address and port, so a new instance with the same values
            // finds the existing listener. IPAddress.Any and a specific address on the same port
            // are different keys.
            if (_listeners.TryGetValue(target, out listener))
            {
                existing = true;
                // Every listener in _listeners is created below with a ModuleSession as its
                // handler, so this cast matches. A second module on the same endpoint joins the
                // host that the first module created.
                host = (ModuleSession)listener.Handler;

                // Add the module to the host.
                host.AddModule(module);
            }
            else
            {
                // Each endpoint gets exactly one host, created by the first module bound to it. A
                // new listener starts below only while the server runs; otherwise Start starts it.
                // An existing listener is already in the running or stopped state of the server.
                existing = false;

                // Create the host.
                host = module.CreateSession(this);

                // Add the module to the host.
                host.AddModule(module);

                // Add the host to the list.
                AddHost(host);

                // Create the listener.
                listener = new Listener(target, null, host);

                // Set the default values based on the configuration.
                listener.PacketWindow = Config.PacketWindow;
                // Configuration values are copied when the listener is created. Later Config
                // changes affect only listeners created afterwards.
                listener.ReadBufferSize = Config.ReadBufferSize;
                listener.WriteBufferSize = Config.WriteBufferSize;

                // Add the listener.
                _listeners.Add(target, listener);
            }

            // Add the module to the list.
            if (!_modules.Contains(module))
                _modules.Add(module);

            // Add the binding.
            _bindings.AddBinding(target, module);

            // Start listening on a new endpoint if the server is running.
            if (!existing && _running)
                StartListening(listener);
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(syncRoot);
        }
    }

    #endregion // Binding

    /// <summary>
    /// Removes the bindings of the specified <paramref name="module"/>.
    /// Active connections to the module are closed immediately.
    /// </summary>
    /// <param name="module">
    /// The <see cref="ProtocolModule"/> object to remove bindings of.
    /// </param>
    /// <remarks>
    /// If there are no more modules bound at the relevant host, the host is removed, too.
    /// </remarks>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="module"/> is <b>null</b>.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// The module is not bound.
    /// </exception>
    /// <exception cref="ObjectDisposedException">
    /// The instance has already been disposed.
    /// </exception>
    /// <seealso cref="UnbindEndPoint(IPEndPoint)"/>
    /// <seealso cref="UnbindAddress(IPAddress)"/>
    /// <seealso cref="UnbindPort(int)"/>
    /// <seealso cref="UnbindAll()"/>
    public void UnbindModule(ProtocolModule module)
    {
        // Check parameters.
        if (module == null)
            throw new ArgumentNullException("module");

        // The subset is taken before the lock. RemoveBindings looks every binding up again under
        // the lock and throws if another thread removed one in between.
        BindingCollection bindings = _bindings.WithModule(module);
        if (bindings.Count == 0)
            throw new InvalidOperationException("Module is not bound.");

        RemoveBindings(bindings);
    }

    /// <summary>
    /// Removes bindings at the specified <paramref name="endPoint"/>.
    /// Active connections to the module are closed immediately.
    /// </summary>
    /// <param name="endPoint">
    /// The <see cref="IPEndPoint"/> object to remove bindings of.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="endPoint"/> is <b>null</b>.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// The endpoint is not bound.
    /// </exception>
    /// <exception cref="ObjectDisposedException">
    /// The instance has already been disposed.
    /// </exception>
    /// <seealso cref="UnbindModule(ProtocolModule)"/>
    /// <seealso cref="UnbindAddress(IPAddress)"/>
    /// <seealso cref="UnbindPort(int)"/>
    /// <seealso cref="UnbindAll()"/>
    public void UnbindEndPoint(IPEndPoint endPoint)
    {
        // Check parameters.
        if (endPoint == null)
            throw new ArgumentNullException("endPoint");

        BindingCollection bindings = _bindings.WithEndPoint(endPoint);
        if (bindings.Count == 0)
            throw new InvalidOperationException("Endpoint is not bound.");

        RemoveBindings(bindings);
    }

    /// <summary>
    /// Removes bindings at the specified <paramref name="address"/>.
    /// Active connections to the module are closed immediately.
    /// </summary>
    /// <param name="address">
    /// The <see cref="IPAddress"/> object to remove bindings of.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="address"/> is <b>null</b>.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// The address is not bound.
    /// </exception>
    /// <exception cref="ObjectDisposedException">
    /// The instance has already been disposed.
    /// </exception>
    /// <seealso cref="UnbindModule(ProtocolModule)"/>
    /// <seealso cref="UnbindEndPoint(IPEndPoint)"/>
    /// <seealso cref="UnbindPort(int)"/>
    /// <seealso cref="UnbindAll()"/>
    public void UnbindAddress(IPAddress address)
    {
        // Check parameters.
        if (address == null)
            throw new ArgumentNullException("address");

        BindingCollection bindings = _bindings.WithAddress(address);
        if (bindings.Count == 0)
            throw new InvalidOperationException("Address is not bound.");

        RemoveBindings(bindings);
    }

    /// <summary>
    /// Removes bindings at the specified <paramref name="port"/>.
    /// Active connections to the module are closed immediately.
    /// </summary>
    /// <param name="port">
    /// The port to remove bindings at.
    /// </param>
    /// <exception cref="InvalidOperationException">
    /// The port is not bound.
    /// </exception>
    /// <exception cref="ObjectDisposedException">
    /// The instance has already been disposed.
    /// </exception>
    /// <seealso cref="UnbindModule(ProtocolModule)"/>
    /// <seealso cref="UnbindEndPoint(IPEndPoint)"/>
    /// <seealso cref="UnbindAddress(IPAddress)"/>
    /// <seealso cref="UnbindAll()"/>
    public void UnbindPort(int port)
    {
        // Check parameters.
        if (port <= 0 || port > 0xffff)
            throw ArgumentHelper.OutOfRange("port", port, "Invalid port.");

        BindingCollection bindings = _bindings.WithPort(port);
        if (bindings.Count == 0)
            throw new InvalidOperationException("Port is not bound.");

        RemoveBindings(bindings);
    }

    /// <summary>
    /// Removes all the bindings from the server.
    /// Active connections (sessions) are closed immediately.
    /// </summary>
    /// <exception cref="ObjectDisposedException">
    /// The instance has already been disposed.
    /// </exception>
    public void UnbindAll()
    {
        // This is a snapshot, because RemoveBindings removes entries from _bindings while
        // enumerating the collection it receives.
        BindingCollection bindings = _bindings.Clone();

        if (bindings.Count > 0)
        {
            RemoveBindings(bindings);
        }
    }

    /// <summary>
    /// Removes the specified bindings from the server.
    /// Active connections (sessions) are closed immediately.
    /// </summary>
    private void RemoveBindings(BindingCollection bindings)
    {
        // Listeners and hosts to release are only collected while the lock is held. They are
        // disposed and notified after it is released, so Listener.Dispose and OnClosed never run
        // while _syncRoot is held.
        List<Listener> listenersToRemove = new List<Listener>();
        List<ModuleSession> hostsToRemove = new List<ModuleSession>();

        // Use a critical section to prevent a race condition.
        object syncRoot = _syncRoot;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(syncRoot, ref lockTaken);

            // Check for disposal.
            ThrowIfDisposed();

            // The loop removes entries from _bindings, so the collection passed in must be a
            // separate one; UnbindAll passes a clone for this reason. A module is dropped from
            // _modules only after its last binding at any endpoint is gone.
            foreach (ServerBinding binding in bindings)
            {
                // Check the endpoint.
                IPEndPoint endPoint = binding.BindEndPoint as IPEndPoint;
                if (endPoint == null)
                    throw new InvalidOperationException("Unsupported endpoint.");

                // Find the endpoint.
                if (!_listeners.TryGetValue(endPoint, out Listener listener))
                    throw new InvalidOperationException("Binding not found.");

                // Get the host.
                ModuleSession host = listener.Handler as ModuleSession;
                if (host == null)
                    throw new InvalidOperationException("Unsupported host.");

                // Remove the module.
                if (!host.RemoveModule(binding.Module))
                    throw new InvalidOperationException("Module not found.");

                // Remove the binding.
                if (!_bindings.RemoveBinding(binding))
                    throw new InvalidOperationException("Unable to remove binding.");

                // Remove the module from the list if it has no more bindings.
                if (_bindings.WithModule(binding.Module).Count == 0)
                    _modules.Remove(binding.Module);

                // Release the host if it isn't used anymore.
                if (!host.HasModules)
                {
                    // Remove the endpoint.
                    _listeners.Remove(endPoint);
                    // The endpoint leaves _listeners inside the lock. A concurrent
                    // AddModuleOnEndPoint for the same address and port then builds a fresh
                    // listener and host instead of reusing this one, which is about to be
                    // disposed.
                    listenersToRemove.Add(listener);

                    // Add the host to the list.
                    hostsToRemove.Add(host);
                }
            }
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(syncRoot);
        }

        // Release listeners.
        foreach (Listener listener in listenersToRemove)
            ReleaseListener(listener);

        // Notify the hosts and remove them.
        foreach (ModuleSession host in hostsToRemove)
        {
            // The host is notified before it leaves _hosts, so until OnClosed returns its sessions
            // are still listed by GetSessions.
            host.OnClosed();

            // Remove the host from the list.
            RemoveHost(host);
        }
    }

    // Gets a list of hosts.
    internal IEnumerable<ModuleSession> GetHosts()
    {
        // A copy is taken under the lock, so callers can enumerate it without holding _syncRoot.
        // Null entries are left out.
        List<ModuleSession> hosts = new List<ModuleSession>();
        lock (_syncRoot)
        {
            foreach (ModuleSession host in _hosts)
            {
                if (host != null) hosts.Add(host);
            }
        }
        return hosts;
    }

    /// <summary>
    /// Enumerates the sessions of all bound hosts.
    /// </summary>
    /// <returns>
    /// An <see cref="IEnumerable{SessionContext}"/> of sessions.
    /// </returns>
    internal IEnumerable<SessionContext> GetSessions()
    {
        // This runs lazily. The host snapshot is taken when enumeration starts, not when the
        // method is called, and each new enumeration takes a fresh one.
        foreach (ModuleSession host in GetHosts())
        {
            foreach (SessionContext session in host.GetChannels())
            {
                // Sessions whose Context is zero are skipped.
                if (session.Context == 0) continue;
                yield return session;
            }
        }
    }
}
