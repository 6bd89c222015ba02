/*
 * Presents a TLS 1.3 connection through socket-style synchronous, Begin/End and Task-based members
 * layered over a socket wrapper and a lower-layer channel. Until HandshakeAsync runs, data calls
 * go straight to that lower layer or to the socket. HandshakeAsync builds handshake options from
 * the current TlsParameters, creates a Tls13Channel, stores it as both the current and the owned
 * channel, and points the available-bytes job at it. From then on, reads, writes, readiness checks
 * and shutdown go through that channel. Atomic flags record whether the socket is secured, whether
 * end of stream was seen and whether receiving was shut down. Close and DisposeAsync dispose the
 * owned channel, or close the socket if no channel was ever created, and close the SecureSocket
 * only if the constructor created it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Utils.Functional;

internal class TlsSocket : ITlsSocket, ISocketExtended, IDisposable, IAsyncDisposable
{
    private const string NotSupportedMessage = "This functionality is not supported by this socket type.";
    private const string RenegotiationNotSupportedMessage = "Renegotiation is not supported by the TLS 1.3 protocol.";

    /// <summary>
    /// An already finished receive with a nonzero result, so the first WaitForData pass neither
    /// waits nor treats the stream as ended; it checks buffered bytes and then starts a real
    /// receive.
    /// </summary>
    private static readonly Task<int> CompletedReceive = CompletedTasks.FromResult<int>(1);

    private readonly EntryNodeFactory _entryNodesFactory;
    private readonly Func<Optional<ISocketWrapperInternal>> _internalSocket;
    private readonly ILogWriter2 _logWriter;
    private readonly IChannel _lowerLayerChannel;
    /// <summary>
    /// Set by HandshakeAsync and cleared by Unsecure, so a second handshake throws until Unsecure
    /// runs.
    /// </summary>
    private readonly AtomicFlag _secured;
    /// <summary>
    /// Latched once a receive returns 0; afterwards ReadCoreAsync returns 0 without touching the
    /// channel, and CanReceive reports readable.
    /// </summary>
    private readonly AtomicFlag _endOfStream;
    private readonly SecureSocket _oldTlsSocket;
    /// <summary>
    /// True only when the constructor created the SecureSocket itself, so Close and DisposeAsync
    /// never close a SecureSocket supplied by the context.
    /// </summary>
    private readonly bool _ownsOldTlsSocket;
    private readonly ISocketWrapper _socket;
    private readonly AvailableBytesJob _availableBytesJob;
    /// <summary>
    /// The receive that WaitForData last started on the record channel, kept across calls so a
    /// later call keeps waiting on the same task instead of issuing a second receive.
    /// </summary>
    private Task<int> _pendingReceive;
    private TlsParameters _parameters;
    private readonly DelegatingTimeouts _timeouts;
    private Optional<IRecordChannel> _channel;
    /// <summary>
    /// Keeps the channel created by HandshakeAsync after ReleaseChannel clears _channel, so Close
    /// and DisposeAsync can still dispose it.
    /// </summary>
    private Optional<IRecordChannel> _ownedChannel;
    private ServerNameExtension _serverName;
    /// <summary>
    /// Set by a Receive or Both shutdown; once set, ReadCoreAsync throws instead of reading.
    /// </summary>
    private readonly AtomicFlag _receiveClosed;
    private Optional<IConnectionSettings> _connectionSettings;
    private TlsCertificateValidator _validator;
    private ILogWriter _publicLogWriter;

    public TlsSocket(TlsConnectionContext context, ILogWriter2 logWriter)
    {
        _lowerLayerChannel = context.LowerLayerChannel;
        _socket = context.Socket;
        _entryNodesFactory = context.EntryNodesFactory;
        // Starts with the first two timeouts unbounded and the third at 60000 ms; the Timeout,
        // ReceiveTimeout and SendTimeout setters overwrite them.
        _timeouts = new DelegatingTimeouts(TimeSpan.MaxValue, TimeSpan.MaxValue, TimeSpan.FromMilliseconds(60000d));
        _availableBytesJob = AvailableBytesJob.Create(_lowerLayerChannel);
        _connectionSettings = Optional<IConnectionSettings>.None;
        // Uses the context's SecureSocket when there is one; otherwise a new one is made and
        // _ownsOldTlsSocket records that this instance must close it.
        _oldTlsSocket = context.OldTlsSocket ?? new SecureSocket();
        _ownsOldTlsSocket = context.OldTlsSocket == null;
        _channel = _ownedChannel = Optional<IRecordChannel>.None;
        // Goes through the Parameters setter, so parameters already in use by the old socket are
        // cloned rather than shared.
        Parameters = _oldTlsSocket.SecurityParameters;
        _internalSocket = FuncUtils.Memoize<Optional<ISocketWrapperInternal>>(GetInternalSocket);
        _secured = new AtomicFlag();
        // Starting with a completed task lets WaitForData inspect _pendingReceive on its first
        // pass without a null check.
        _pendingReceive = CompletedReceive;
        _logWriter = logWriter;
        _endOfStream = new AtomicFlag();
        _receiveClosed = new AtomicFlag();
    }

    public event EventHandler<SecurityNegotiatedEventArgs> SecurityNegotiated;

    /// <summary>
    /// Before a handshake this defers to the socket's own wait; after end of stream it answers true
    /// at once, so the caller reads and gets 0 rather than waiting on a channel that has been
    /// released.
    /// </summary>
    public bool CanReceive(int microSeconds, ReadMode2 mode)
    {
        try
        {
            if (_channel.HasValue)
                return WaitForData(microSeconds, _channel.Value);

            if (_endOfStream.IsSet)
                return true;

            return _socket.WaitForRead(microSeconds, mode);
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    /// <summary>
    /// Spins on the pending receive, yielding with Sleep(0), until it completes or the budget runs
    /// out. A completed receive rethrows its fault; buffered decrypted bytes mean readable. A
    /// result of 0 latches end of stream, drops the channel and reports readable. Otherwise a new
    /// receive starts and the loop checks again. With microSeconds at 0 the loop returns after a
    /// single poll.
    /// </summary>
    private bool WaitForData(int microSeconds, ITimedReader reader)
    {
        int startTicks = Environment.TickCount;
        while (true)
        {
            if (!_pendingReceive.IsCompleted)
            {
                Thread.Sleep(0);
                if (!_pendingReceive.IsCompleted)
                {
                    if (HasTimeLeft(microSeconds, startTicks))
                        continue;
                    return false;
                }
            }

            // Surfaces a faulted receive's exception before Result is read; a TlsProtocolException
            // from here is converted by CanReceive's catch.
            TaskExtensions2.ThrowFirstInnerException(_pendingReceive);
            int lastResult = _pendingReceive.Result;
            if (GetAvailableBytes() > 0)
                return true;

            if (lastResult == 0)
            {
                _endOfStream.TryAcquire();
                ReleaseChannel();
                return true;
            }

            // The receive itself has an infinite read timeout; the caller's microsecond budget is
            // enforced only by this loop through HasTimeLeft.
            _pendingReceive = reader.ReceiveAsync(SendOptions.Default, TimeoutSettings.Infinite.ReadTimeout);
            if (!HasTimeLeft(microSeconds, startTicks))
                return false;
        }
    }

    /// <summary>
    /// Converts elapsed milliseconds to microseconds with long arithmetic so the product cannot
    /// overflow int. For microSeconds = 500000: after 300 ms, 300000 &lt; 500000 is true; after 500
    /// ms it is false. Unchecked int subtraction keeps the elapsed time correct when TickCount
    /// wraps, and a zero or negative budget is never left.
    /// </summary>
    private static bool HasTimeLeft(int microSeconds, int startTicks) => (Environment.TickCount - startTicks) * 1000L < microSeconds;

    public int Receive(byte[] buffer) => Receive(buffer, 0, buffer.Length, SocketFlags.None);

    public int Receive(byte[] buffer, SocketFlags socketFlags) => Receive(buffer, 0, buffer.Length, socketFlags);

    public int Receive(byte[] buffer, int size, SocketFlags socketFlags) => Receive(buffer, 0, size, socketFlags);

    public int Receive(byte[] buffer, int offset, int size) => Receive(buffer, offset, size, SocketFlags.None);

    public int Receive(ArraySegment<byte> buffer) => Receive(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None);

    /// <summary>
    /// Blocks until the core task finishes; ThrowFirstInnerException runs first so a fault surfaces
    /// as its own exception, and a TlsProtocolException is converted to TlsException.
    /// </summary>
    public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
        try
        {
            Task<int> task = WriteCoreAsync(buffer, offset, size);
            TaskExtensions2.ThrowFirstInnerException(task);
            return task.Result;
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    public int Send(byte[] buffer) => Send(buffer, 0, buffer.Length, SocketFlags.None);

    public int Send(byte[] buffer, SocketFlags socketFlags) => Send(buffer, 0, buffer.Length, socketFlags);

    public int Send(byte[] buffer, int size, SocketFlags socketFlags) => Send(buffer, 0, size, socketFlags);

    public int Send(byte[] buffer, int offset, int size) => Send(buffer, offset, size, SocketFlags.None);

    public int Send(ArraySegment<byte> buffer) => Send(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None);

    public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
        try
        {
            Task<int> task = ReadCoreAsync(buffer, offset, size);
            TaskExtensions2.ThrowFirstInnerException(task);
            return task.Result;
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    /// <summary>
    /// Synchronous wrapper over HandshakeAsync; it throws InvalidOperationException when the socket
    /// is already secured.
    /// </summary>
    public void Handshake() => TaskExtensions2.ThrowFirstInnerException(HandshakeAsync());

    public void Renegotiate() => throw new InvalidOperationException(RenegotiationNotSupportedMessage);

    /// <summary>
    /// TryRelease fails unless a handshake set _secured, so a second Unsecure throws. The channel
    /// is copied before ReleaseChannel clears the field, then disposed; later calls use the
    /// unwrapped socket path.
    /// </summary>
    public void Unsecure()
    {
        try
        {
            if (!_secured.TryRelease())
                throw new InvalidOperationException("Socket has not been secured yet.");

            Optional<IRecordChannel> channel = _channel;
            ReleaseChannel();
            if (channel.HasValue)
                channel.Value.Dispose();
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    /// <summary>
    /// The server name is taken from the endpoint's IP address before connecting; non-IP endpoints
    /// clear it.
    /// </summary>
    public void Connect(EndPoint remoteEP)
    {
        SetServerName(remoteEP);
        _socket.Connect(remoteEP);
    }

    public void Connect(string host, int port)
    {
        _serverName = new ServerNameExtension(host);
        _socket.Connect(host, port);
    }

    /// <summary>
    /// No session data is kept; every key yields null.
    /// </summary>
    public object GetSessionData(object key) => null;

    /// <summary>
    /// Blocks with Task.Wait, so failures arrive wrapped in AggregateException and are not
    /// converted to TlsException here, unlike ShutdownAsync.
    /// </summary>
    public void Shutdown(SocketShutdown how) => ShutdownCoreAsync(how).Wait();

    /// <summary>
    /// ReleaseChannel runs first so IsSecured turns false and the available-bytes job is detached
    /// before disposal. When a handshake created a channel, disposing that channel takes the place
    /// of closing the socket directly.
    /// </summary>
    public void Close()
    {
        try
        {
            ReleaseChannel();
            if (_ownedChannel.HasValue)
                _ownedChannel.Value.Dispose();
            else
                _socket.Close();

            if (_ownsOldTlsSocket)
                _oldTlsSocket.Close();
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    /// <summary>
    /// An invalid or unset server name reads as an empty string; setting null or empty resets it to
    /// the default value.
    /// </summary>
    public string HostName
    {
        get
        {
            if (!_serverName.IsValid)
                return string.Empty;
            return _serverName.HostName;
        }
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                _serverName = default(ServerNameExtension);
                return;
            }
            _serverName = new ServerNameExtension(value);
        }
    }

    public void Dispose() => Close();

    public EndPoint ResolveEndPoint(ISocketWrapper socket) => throw new NotSupportedException("This method is no longer supported.");

    public ISocketWrapper CreateUnsupportedChannel() => throw new NotSupportedException("This method is no longer supported.");

    /// <summary>
    /// Null when the wrapper exposes no underlying System.Net.Sockets.Socket.
    /// </summary>
    public Socket InnerSocket => SocketExtensions.TryGetSocket(_socket).Socket.GetValueOrDefault(null);

    /// <summary>
    /// The getter returns the receive timeout; the setter applies the value to both timeouts and
    /// pushes the resulting read timeout onto the wrapper.
    /// </summary>
    public int Timeout
    {
        get => _timeouts.ReceiveTimeoutOrInfinite;
        set
        {
            _timeouts.ApplyBothTimeouts(value);
            _socket.Timeout = _timeouts.ReadTimeoutMs;
        }
    }

    public int ReceiveTimeout
    {
        get => _timeouts.ReceiveTimeoutOrInfinite;
        // Applied to the raw Socket when one is reachable, otherwise to the wrapper's single
        // Timeout.
        set
        {
            _timeouts.ApplyPrimaryTimeout(value);
            SocketExtensions.SocketResult result = SocketExtensions.TryGetSocket(_socket);
            Optional<Socket> socket = result.Socket;
            if (socket.HasValue)
            {
                socket.Value.ReceiveTimeout = _timeouts.ReadTimeoutMs;
                return;
            }
            _socket.Timeout = _timeouts.ReadTimeoutMs;
        }
    }

    public int SendTimeout
    {
        get => _timeouts.ConnectTimeoutOrInfinite;
        // Same pattern as ReceiveTimeout, using the write timeout for the raw Socket or, failing
        // that, the wrapper.
        set
        {
            _timeouts.ApplySecondaryTimeout(value);
            SocketExtensions.SocketResult result = SocketExtensions.TryGetSocket(_socket);
            Optional<Socket> socket = result.Socket;
            if (socket.HasValue)
            {
                socket.Value.SendTimeout = _timeouts.WriteTimeoutMs;
                return;
            }
            _socket.Timeout = _timeouts.WriteTimeoutMs;
        }
    }

    public EndPoint LocalEndPoint => _socket.RemoteEndPoint;

    public EndPoint RemoteEndPoint => _socket.LocalEndPoint;

    /// <summary>
    /// Each access builds a new stream over the socket wrapper itself, not over this TLS socket.
    /// </summary>
    public SocketStream BaseStream => new SocketStream(_socket);

    public bool Connected => _socket.Connected;

    public TlsSession Session
    {
        // Null until a handshake context exists and is enabled; the first ticket entry in it
        // becomes the session.
        get
        {
            try
            {
                Optional<IConnectionSettings> established = OptionalExtensions.Where(_connectionSettings, settings => settings.IsEnabled);
                Optional<PskSessionTicket> ticket = OptionalExtensions.Select(established, settings => settings.Entries.FirstOrDefault());
                return OptionalExtensions.Select(ticket, entry => new TlsSession(entry)).GetValueOrDefault(null);
            }
            catch (TlsProtocolException ex)
            {
                throw TlsException.FromProtocolException(ex);
            }
        }
    }

    public TlsCipher Cipher
    {
        // Before any handshake this is TlsCipher.None; once CreateHandshakeOptions has set a
        // context that is not yet enabled, it is null instead.
        get
        {
            try
            {
                TlsCipher cipher;
                if (!_connectionSettings.IsNone)
                {
                    Optional<IConnectionSettings> established = OptionalExtensions.Where(_connectionSettings, settings => settings.IsEnabled);
                    cipher = OptionalExtensions.Flatten(OptionalExtensions.Select(established, settings => settings.CipherSuites)).GetValueOrDefault(null);
                }
                else
                {
                    cipher = TlsCipher.None;
                }
                return cipher;
            }
            catch (TlsProtocolException ex)
            {
                throw TlsException.FromProtocolException(ex);
            }
        }
    }

    public string Protocol
    {
        get
        {
            try
            {
                Optional<IConnectionSettings> established = OptionalExtensions.Where(_connectionSettings, settings => settings.IsEnabled);
                Optional<string> name = OptionalExtensions.Select(established, settings => !string.IsNullOrEmpty(settings.HostName) ? settings.HostName : null);
                return name.GetValueOrElse(() => null);
            }
            catch (TlsProtocolException ex)
            {
                throw TlsException.FromProtocolException(ex);
            }
        }
    }

    public CertificateChain LocalCertificateChain
    {
        // Two levels of Optional are flattened; the result is null when the context is not enabled
        // or holds no local chain.
        get
        {
            try
            {
                Optional<IConnectionSettings> established = OptionalExtensions.Where(_connectionSettings, settings => settings.IsEnabled);
                return OptionalExtensions.Flatten(OptionalExtensions.Select(established,
                    settings => OptionalExtensions.Flatten(OptionalExtensions.Select(settings.Options, pair => pair.LocalChain)))).GetValueOrDefault(null);
            }
            catch (TlsProtocolException ex)
            {
                throw TlsException.FromProtocolException(ex);
            }
        }
    }

    public CertificateChain RemoteCertificateChain
    {
        get
        {
            try
            {
                Optional<IConnectionSettings> established = OptionalExtensions.Where(_connectionSettings, settings => settings.IsEnabled);
                return OptionalExtensions.Flatten(OptionalExtensions.Select(established,
                    settings => OptionalExtensions.Flatten(OptionalExtensions.Select(settings.Options, pair => pair.RemoteChain)))).GetValueOrDefault(null);
            }
            catch (TlsProtocolException ex)
            {
                throw TlsException.FromProtocolException(ex);
            }
        }
    }

    /// <summary>
    /// Tracks channel presence, not _secured, so it turns false after WaitForData releases the
    /// channel at end of stream even though _secured stays set.
    /// </summary>
    public bool IsSecured => _channel.HasValue;

    public TlsConnectionEnd ConnectionEnd => Parameters.ConnectionEnd;

    public TlsSocketMode Mode => TlsSocketMode.Tls13;

    public TlsParameters Parameters
    {
        get => _parameters;
        // Refuses changes while the current parameters are in use, replaces null with defaults,
        // and clones an in-use value so this socket never shares it.
        set
        {
            if (_parameters != null && _parameters.IsInUse)
                throw new InvalidOperationException("Cannot change parameters that are being used for a socket at the moment.");

            if (value == null)
                value = new TlsParameters();

            _parameters = value.IsInUse ? value.Clone() : value;
        }
    }

    public TlsCertificateValidator Validator
    {
        get => _validator;
        set => _validator = value;
    }

    public ILogWriter LogWriter
    {
        get => _publicLogWriter;
        set => _publicLogWriter = value;
    }

    public int Available
    {
        get
        {
            try
            {
                return GetAvailableBytes();
            }
            catch (TlsProtocolException ex)
            {
                throw TlsException.FromProtocolException(ex);
            }
        }
    }

    public string ApplicationProtocol => null;

    /// <summary>
    /// Same readiness check as CanReceive, fixed to SelectRead mode.
    /// </summary>
    public bool HasPendingData(int microSeconds) => CanReceive(microSeconds, ReadMode2.SelectRead);

    private void SetServerName(EndPoint remoteEP)
    {
        IPEndPoint ipEndPoint = remoteEP as IPEndPoint;
        if (ipEndPoint == null || ipEndPoint.Address == null)
            _serverName = default(ServerNameExtension);
        else
            _serverName = new ServerNameExtension(ipEndPoint.Address.ToString());
    }

    /// <summary>
    /// Replaces _connectionSettings with a fresh handshake context and hands it to the receive
    /// buffer, so the Session, Cipher and chain getters read what this handshake fills in.
    /// </summary>
    private HandshakeOptions CreateHandshakeOptions()
    {
        _connectionSettings = new TlsHandshakeContext();

        DataBuffer<Tls13CipherSuite> cipherSuites = _parameters.GetCipherSuites();
        ExtensionKind[] curves = TlsAlgorithmExtensions.GetSupportedCurves(_parameters);
        SignatureScheme[] signatureSchemes = TlsAlgorithmExtensions.GetSupportedSignatureAlgorithms(_parameters);
        ProtocolVersion[] versions = TlsAlgorithmExtensions.GetProtocolVersions(_parameters);

        DataBuffer<PskSessionTicket> tickets;
        // A stored session is offered for resumption only when its PSK ticket is valid; otherwise
        // no ticket is sent.
        if (_parameters.Session != null && _parameters.Session.IsPskTicketValid)
            tickets = (DataBuffer<PskSessionTicket>)new PskSessionTicket[] { _parameters.Session.PskSessionTicket.Value };
        else
            tickets = DataBuffer<PskSessionTicket>.Empty;

        // One selector serves as both the certificate handler and the certificate request handler.
        ClientCertificateSelector certificateSelector = new ClientCertificateSelector(_oldTlsSocket, _parameters);
        CertificateRequestWriter2 requestWriter = new CertificateRequestWriter2(_parameters);

        HandshakeOptions options = new HandshakeOptions(cipherSuites, (DataBuffer<ExtensionKind>)curves, (DataBuffer<SignatureScheme>)signatureSchemes);
        options.PskModes = (DataBuffer<ProtocolVersion>)versions;
        // An explicit ServerName in the parameters takes precedence over the name set by Connect
        // or HostName.
        options.Credentials = string.IsNullOrEmpty(_parameters.ServerName) ? _serverName : new ServerNameExtension(_parameters.ServerName);
        options.SessionCache = _parameters;
        options.UseSessionTickets = true;
        options.ClientExtensions = tickets;
        options.ReceiveBuffer.CertificateHandler = certificateSelector;
        options.ReceiveBuffer.CertificateRequestHandler = certificateSelector;
        options.ReceiveBuffer.ClientHelloNotifier = requestWriter;
        options.ReceiveBuffer.ConnectionSettings = _connectionSettings;
        return options;
    }

    /// <summary>
    /// Only the current channel is cleared; _ownedChannel keeps its reference for later disposal.
    /// </summary>
    private void ReleaseChannel()
    {
        _channel = Optional<IRecordChannel>.None;
        if (_availableBytesJob != null)
            _availableBytesJob.Channel = null;
    }

    /// <summary>
    /// Throws NotSupportedException when the wrapper does not implement the internal interface.
    /// </summary>
    private T InvokeOnInternalSocket<T>(Func<ISocketWrapperInternal, T> action)
    {
        Optional<ISocketWrapperInternal> socket = _internalSocket();
        if (socket.HasValue)
            return action(socket.Value);

        throw new NotSupportedException(NotSupportedMessage);
    }

    private int GetAvailableBytes()
    {
        Task<int> task = _availableBytesJob.ExecuteAsync();
        TaskExtensions2.ThrowFirstInnerException(task);
        return task.Result;
    }

    /// <summary>
    /// Readable either when the raw socket is readable or when decrypted bytes are already
    /// buffered, so data held by the channel counts even with nothing arriving on the wire.
    /// </summary>
    public ConnectionState2 GetState()
    {
        try
        {
            ConnectionState2 state = NetworkHelpers.ResolveStatus(_socket);
            if (state == ConnectionState2.Readable || HasAvailableData())
                return ConnectionState2.Readable;
            return ConnectionState2.Idle;
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    private bool HasAvailableData() => GetAvailableBytes() > 0;

    public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
    {
        SetServerName(remoteEP);
        return InvokeOnInternalSocket(socket => socket.BeginConnect(remoteEP, callback, state));
    }

    /// <summary>
    /// Unlike Connect(string, int), this overload leaves _serverName unchanged.
    /// </summary>
    public IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state)
    {
        return InvokeOnInternalSocket(socket => socket.BeginConnect(host, port, callback, state));
    }

    public void EndConnect(IAsyncResult asyncResult)
    {
        // ToFunc turns the void EndConnect call into a Func so it fits the generic helper.
        InvokeOnInternalSocket(FuncUtils.ToFunc<ISocketWrapperInternal>(socket => socket.EndConnect(asyncResult)));
    }

    public IAsyncResult BeginAccept(ISocketWrapper socket, AsyncCallback callback, object state) => throw new NotSupportedException("This method is no longer supported.");

    public EndPoint EndAccept(IAsyncResult asyncResult) => throw new NotSupportedException("This method is no longer supported.");

    public IAsyncResult BeginDisconnect(AsyncCallback callback, object state) => throw new NotSupportedException("This method is no longer supported.");

    public ISocketWrapper Accept(IAsyncResult asyncResult) => throw new NotSupportedException("This method is no longer supported.");

    /// <summary>
    /// The catch only covers exceptions thrown while starting the task; a fault inside the task
    /// surfaces from EndSend. Before a handshake, the lower-layer call is bounded by Timeout
    /// milliseconds.
    /// </summary>
    public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        DataBuffer<byte> data = ArrayExtensions2.Slice<byte>(buffer, offset, size);
        try
        {
            Task task = _channel.HasValue
                ? _channel.Value.ReadAsync((ArraySegment<byte>)data)
                : TaskExtensions2.WithMillisecondsTimeout<int>(_lowerLayerChannel.ReadAsync((ArraySegment<byte>)data), Timeout);
            return AsyncResultHelper.Create(callback, state, task);
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    public int EndSend(IAsyncResult asyncResult)
    {
        try
        {
            return AsyncResultHelper.End<int>(asyncResult);
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    /// <summary>
    /// As with BeginSend, only synchronous start-up failures are converted here; the rest surface
    /// from EndReceive.
    /// </summary>
    public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        DataBuffer<byte> data = ArrayExtensions2.Slice<byte>(buffer, offset, size);
        try
        {
            Task task = _channel.HasValue
                ? _channel.Value.WriteAsync((ArraySegment<byte>)data)
                : TaskExtensions2.WithMillisecondsTimeout<int>(_lowerLayerChannel.WriteAsync((ArraySegment<byte>)data), Timeout);
            return AsyncResultHelper.Create(callback, state, task);
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    public int EndReceive(IAsyncResult asyncResult)
    {
        try
        {
            return AsyncResultHelper.End<int>(asyncResult);
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    public IAsyncResult BeginFlush(AsyncCallback callback, object state)
    {
        Task task = FlushAsync();
        return AsyncResultHelper.Create(callback, state, task);
    }

    public void EndFlush(IAsyncResult asyncResult) => AsyncResultHelper.End(asyncResult);

    /// <summary>
    /// Flushing runs the handshake, and since HandshakeAsync throws once _secured is set, only the
    /// first flush on a secured cycle succeeds.
    /// </summary>
    public async Task FlushAsync()
    {
        await HandshakeAsync().ConfigureAwait(false);
    }

    public async Task<int> ReadAsync(ArraySegment<byte> buffer)
    {
        try
        {
            return await ReadCoreAsync(buffer.Array, buffer.Offset, buffer.Count).ConfigureAwait(false);
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    public async Task<int> WriteAsync(ArraySegment<byte> buffer)
    {
        try
        {
            return await WriteCoreAsync(buffer.Array, buffer.Offset, buffer.Count).ConfigureAwait(false);
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    public async Task ShutdownAsync()
    {
        try
        {
            await ShutdownCoreAsync(SocketShutdown.Send).ConfigureAwait(false);
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    /// <summary>
    /// Acquiring _secured first makes a repeated or concurrent call fail before any state changes.
    /// The parameters are cloned for use and prepared, the read phase follows the connection end,
    /// and the channel is stored before SendAsync so Available and IsSecured already see it while
    /// the handshake is still running.
    /// </summary>
    private async Task HandshakeAsync()
    {
        if (!_secured.TryAcquire())
            throw new InvalidOperationException("Socket is already secured.");

        _parameters = _parameters.CloneForUse();
        _parameters.PrepareCipherSuites();
        _parameters.PrepareProtocolVersions();
        HandshakeOptions options = CreateHandshakeOptions();
        ReadPhase phase = Parameters.ConnectionEnd == TlsConnectionEnd.Client ? ReadPhase.Client : ReadPhase.Server;
        ConnectionOptions connectionOptions = new ConnectionOptions(phase, _timeouts, TlsAlgorithmExtensions.GetProtocolVersions(_parameters), options.ReceiveBuffer);

        Tls13Channel channel = new Tls13Channel(_lowerLayerChannel, _entryNodesFactory, _logWriter, connectionOptions);
        _availableBytesJob.Channel = channel;
        _channel = _ownedChannel = channel;
        await channel.SendAsync(options).ConfigureAwait(false);

        // Reads Cipher, which at this point comes from the handshake context filled in during
        // SendAsync.
        global::LogWriter.Write(_logWriter, LogLevel.Info, "TLS", "Connection secured using cipher: {0}.", new object[] { Cipher });
    }

    /// <summary>
    /// Not async, so a closed receive side throws at the call itself rather than inside a task;
    /// after end of stream it returns a completed 0 without touching the channel.
    /// </summary>
    private Task<int> ReadCoreAsync(byte[] buffer, int offset, int count)
    {
        DataBuffer<byte> data = ArrayExtensions2.Slice<byte>(buffer, offset, count);
        if (_receiveClosed.IsSet)
            throw new TlsException("Could not receive data. (Receive) channel is invalid/disposed.");

        if (_endOfStream.IsSet)
            return CompletedTasks.ZeroResult;

        return ReadFromChannelAsync(buffer, offset, count, data);
    }

    /// <summary>
    /// Without a channel, the socket's synchronous Read runs right away and its result is wrapped
    /// in a task. Any 0 result latches end of stream for later reads.
    /// </summary>
    private async Task<int> ReadFromChannelAsync(byte[] buffer, int offset, int count, DataBuffer<byte> data)
    {
        Task<int> task = _channel.HasValue
            ? _channel.Value.WriteAsync((ArraySegment<byte>)data)
            : TaskExtensions2.WrapInTask<int>(_socket.Read(buffer, offset, count, SocketFlags.None));
        int result = await task.ConfigureAwait(false);
        if (result == 0)
            _endOfStream.TryAcquire();
        return result;
    }

    /// <summary>
    /// Without a channel, the lower-layer call is bounded by Timeout milliseconds; the channel call
    /// has no extra bound here.
    /// </summary>
    private Task<int> WriteCoreAsync(byte[] buffer, int offset, int count)
    {
        DataBuffer<byte> data = ArrayExtensions2.Slice<byte>(buffer, offset, count);
        if (!_channel.HasValue)
            return TaskExtensions2.WithMillisecondsTimeout<int>(_lowerLayerChannel.ReadAsync((ArraySegment<byte>)data), Timeout);

        return _channel.Value.ReadAsync((ArraySegment<byte>)data);
    }

    /// <summary>
    /// A Receive shutdown only sets a flag and sends nothing. For Send or Both, a secured socket
    /// flushes its channel and leaves the socket open; otherwise the socket is shut down inside an
    /// exception guard. The finally block marks receiving closed for Both even when the flush
    /// fails.
    /// </summary>
    private async Task ShutdownCoreAsync(SocketShutdown how)
    {
        try
        {
            if (how == SocketShutdown.Receive)
            {
                _receiveClosed.TryAcquire();
                return;
            }

            if (_channel.HasValue)
            {
                await _channel.Value.FlushAsync().ConfigureAwait(false);
                return;
            }

            FuncUtils.WithExceptionGuard(() => _socket.Shutdown(how));
        }
        finally
        {
            if (how == SocketShutdown.Both)
                _receiveClosed.TryAcquire();
        }
    }

    /// <summary>
    /// Mirrors Close, but awaits the owned channel's asynchronous disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            ReleaseChannel();
            if (_ownedChannel.HasValue)
                await _ownedChannel.Value.DisposeAsync().ConfigureAwait(false);
            else
                _socket.Close();

            if (_ownsOldTlsSocket)
                _oldTlsSocket.Close();
        }
        catch (TlsProtocolException ex)
        {
            throw TlsException.FromProtocolException(ex);
        }
    }

    /// <summary>
    /// A plain type check; the result is read through the _internalSocket delegate.
    /// </summary>
    private Optional<ISocketWrapperInternal> GetInternalSocket()
    {
        ISocketWrapperInternal socket = _socket as ISocketWrapperInternal;
        if (socket != null)
            return ListFactory.Some<ISocketWrapperInternal>(socket);
        return ListFactory.None<ISocketWrapperInternal>();
    }
}
