/*
 * Wraps a lower-layer channel and an Endpoint socket in a socket-like API whose reads and writes
 * go straight to the socket or lower channel until SecureAsync creates a TlsChannel, and through
 * that channel afterwards. SecureAsync turns the ConnectionParameters Provider into
 * ClientHandshakeSettings, attaches the new channel to the shared TlsEngine and then sends the
 * settings. Three AtomicLatch fields hold one-way state: secured, receive side closed (a zero-byte
 * read was seen) and receive side shut down. Session, cipher, certificate and protocol properties
 * read the TlsConnectionInfo shared with the handshake transcript, and only once its
 * IsHandshakeCompleted is true. Public members catch InternalTlsException and throw whatever
 * TlsException.ahr returns for it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Security.Certificates;
using Rebex.Utils.Functional;

internal class TlsSocket2 : ITlsCore, ITlsChannel, IDisposable, IAsyncDisposable
{
    private const string NotSupportedMessage = "This functionality is not supported by this socket type.";
    private const string RenegotiationNotSupportedMessage = "Renegotiation is not supported by the TLS 1.3 protocol.";

    /// <summary>
    /// A task already finished with result 1. As the first _pendingRead it lets PollChannel skip
    /// waiting, and because 1 is nonzero it does not mark the receive side closed.
    /// </summary>
    private static readonly Task<int> s_completedRead = CompletedTasks.FromResult<int>(1);

    private readonly IDataFlowFactory _entryNodesFactory;
    /// <summary>
    /// Memoized in the constructor, so the cast in GetAsyncSocket runs at most once and every later
    /// call reuses its result.
    /// </summary>
    private readonly Func<Optional<IAsyncSocket>> _asyncSocketAccessor;
    private readonly ILogSink _logger;
    private readonly ChannelBase _lowerLayerChannel;
    /// <summary>
    /// Acquired by SecureAsync and released by DisposeSession. While it is held, a second
    /// SecureAsync throws.
    /// </summary>
    private readonly AtomicLatch _securedLatch;
    /// <summary>
    /// Locked once any read returns 0 bytes. After that, ReceiveInternalAsync completes with 0 at
    /// once and Poll reports readable without touching the channel.
    /// </summary>
    private readonly AtomicLatch _receiveClosedLatch;
    private readonly TlsSocket _oldTlsSocket;
    /// <summary>
    /// True only when the constructor created _oldTlsSocket itself, so Close and DisposeAsync close
    /// only a socket this object created.
    /// </summary>
    private readonly bool _ownsOldTlsSocket;
    private readonly Endpoint _socket;
    private readonly TlsEngine _engine;
    /// <summary>
    /// Holds the read that PollChannel started. A poll that times out leaves it pending, and the
    /// next poll waits on the same task instead of starting a second read.
    /// </summary>
    private Task<int> _pendingRead;
    private Provider _parameters;
    private readonly TimeoutOverrides _timeouts;
    private Optional<ChannelBase2> _tlsChannel;
    /// <summary>
    /// Set together with _tlsChannel but never cleared by ResetChannel, so Close can still dispose
    /// the channel after the channel has been reset.
    /// </summary>
    private Optional<ChannelBase2> _disposableChannel;
    private ServerName2 _serverName;
    private readonly AtomicLatch _receiveShutdownLatch;
    /// <summary>
    /// None until CreateHandshakeSettings replaces it with an EmptySessionInfo object that the
    /// handshake transcript shares.
    /// </summary>
    private Optional<TlsConnectionInfo> _connectionInfo;

    public TlsSocket2(TlsChannelContext context, ILogSink logger)
    {
        _lowerLayerChannel = context.LowerLayerChannel;
        _socket = context.Socket;
        _entryNodesFactory = context.EntryNodesFactory;
        // Read and write timeouts start unlimited (TimeSpan.MaxValue), and the third value is
        // 60000 ms, one minute.
        _timeouts = new TimeoutOverrides(TimeSpan.MaxValue, TimeSpan.MaxValue, TimeSpan.FromMilliseconds(60000d));
        _engine = TlsEngine.ngl(_lowerLayerChannel);
        _connectionInfo = Optional<TlsConnectionInfo>.None;
        _oldTlsSocket = context.OldTlsSocket ?? new TlsSocket();

        // Checked against the context value rather than the field, because the field was just
        // filled with a new TlsSocket when the context value was null.
        _ownsOldTlsSocket = context.OldTlsSocket == null;
        _tlsChannel = _disposableChannel = Optional<ChannelBase2>.None;
        // Goes through the ConnectionParameters setter, so null becomes a new Provider and a
        // Provider whose iwo is set is replaced by its wyr() result.
        ConnectionParameters = _oldTlsSocket.SecurityParameters;
        _asyncSocketAccessor = GetAsyncSocket;
        _asyncSocketAccessor = FuncUtils.Memoize<Optional<IAsyncSocket>>(_asyncSocketAccessor);
        _securedLatch = new AtomicLatch();
        _pendingRead = s_completedRead;
        _logger = logger;
        _receiveClosedLatch = new AtomicLatch();
        _receiveShutdownLatch = new AtomicLatch();
    }

    public event EventHandler<TlsDebugEventArgs> Secured;

    public bool Poll(int microSeconds, PollMode mode)
    {
        try
        {
            if (_tlsChannel.HasValue)
                return PollChannel(microSeconds, _tlsChannel.GetValue());

            if (_receiveClosedLatch.IsLocked)
                return true;

            return _socket.Poll(microSeconds, mode);
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    /// <summary>
    /// Waits for the pending read while time remains and rethrows its failure. It reports readable
    /// if decrypted bytes are available or the read returned 0; otherwise it starts another receive
    /// and loops until time runs out.
    /// </summary>
    private bool PollChannel(int microSeconds, IMessageReceiver receiver)
    {
        int start = Environment.TickCount;
        while (true)
        {
            while (!_pendingRead.IsCompleted)
            {
                // Sleep(0) only gives up the rest of the time slice, so completion and the
                // deadline are checked again almost at once.
                Thread.Sleep(0);
                if (!_pendingRead.IsCompleted && !IsWithinTimeout(microSeconds, start))
                    return false;
            }

            TaskExtensions2.WaitRethrowFirst(_pendingRead);
            int read = _pendingRead.Result;

            if (GetAvailableBytes() > 0)
                return true;

            // A zero-byte read means the peer ended the stream. Dropping the channel sends later
            // Poll calls down the latch path, which returns true.
            if (read == 0)
            {
                _receiveClosedLatch.TryAcquire();
                ResetChannel();
                return true;
            }

            // Replaces the completed read. If the time limit has passed, this read stays pending
            // for the next Poll call.
            _pendingRead = receiver.ReceiveAsync(HandshakeMode.AwaitResult, TimeoutOptions.Infinite.ConnectTimeout);
            if (!IsWithinTimeout(microSeconds, start))
                return false;
        }
    }

    /// <summary>
    /// TickCount counts milliseconds, so the elapsed time is multiplied by 1000 to compare it with
    /// microseconds. Using a long keeps the product from overflowing int. For example, 3 ms elapsed
    /// gives 3000, which is under a 5000 µs limit, so time remains.
    /// </summary>
    private static bool IsWithinTimeout(int microSeconds, int start) => (Environment.TickCount - start) * 1000L < microSeconds;

    /// <summary>
    /// Every Receive overload passes offset 0 and the buffer's full length when these are not
    /// given, and ends in the four-argument form.
    /// </summary>
    public int Receive(byte[] buffer) => Receive(buffer, 0, buffer.Length, SocketFlags.None);

    public int Receive(byte[] buffer, SocketFlags socketFlags) => Receive(buffer, 0, buffer.Length, socketFlags);

    public int Receive(byte[] buffer, int size, SocketFlags socketFlags) => Receive(buffer, 0, size, socketFlags);

    public int Receive(byte[] buffer, int offset, int size) => Receive(buffer, offset, size, SocketFlags.None);

    public int Receive(ArraySegment<byte> buffer) => Receive(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None);

    public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
        try
        {
            Task<int> task = SendInternalAsync(buffer, offset, size);
            TaskExtensions2.WaitRethrowFirst(task);
            return task.Result;
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    /// <summary>
    /// Every Send overload fills in defaults the same way and ends in the four-argument form.
    /// </summary>
    public int Send(byte[] buffer) => Send(buffer, 0, buffer.Length, SocketFlags.None);

    public int Send(byte[] buffer, SocketFlags socketFlags) => Send(buffer, 0, buffer.Length, socketFlags);

    public int Send(byte[] buffer, int size, SocketFlags socketFlags) => Send(buffer, 0, size, socketFlags);

    public int Send(byte[] buffer, int offset, int size) => Send(buffer, offset, size, SocketFlags.None);

    public int Send(ArraySegment<byte> buffer) => Send(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None);

    public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
        try
        {
            Task<int> task = ReceiveInternalAsync(buffer, offset, size);
            TaskExtensions2.WaitRethrowFirst(task);
            return task.Result;
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    /// <summary>
    /// Blocks until SecureAsync completes. A second call throws because the secured latch is
    /// already held.
    /// </summary>
    public void Flush() => TaskExtensions2.WaitRethrowFirst(SecureAsync());

    public void Renegotiate() => throw new InvalidOperationException(RenegotiationNotSupportedMessage);

    /// <summary>
    /// Throws if the socket was never secured. Releasing the latch lets a later SecureAsync acquire
    /// it again.
    /// </summary>
    public void DisposeSession()
    {
        try
        {
            if (!_securedLatch.TryRelease())
                throw new InvalidOperationException("Socket has not been secured yet.");

            // Copied before ResetChannel clears the field, so the same channel can still be
            // disposed below.
            Optional<ChannelBase2> channel = _tlsChannel;
            ResetChannel();
            if (channel.HasValue)
                channel.GetValue().Dispose();
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    /// <summary>
    /// For an IPEndPoint, the address text becomes the server name before the connect; any other
    /// endpoint type clears the server name.
    /// </summary>
    public void Connect(EndPoint remoteEP)
    {
        SetServerNameFromEndPoint(remoteEP);
        _socket.Connect(remoteEP);
    }

    public void Connect(string host, int port)
    {
        _serverName = new ServerName2(host);
        _socket.Connect(host, port);
    }

    public object GetService(object serviceType) => null;

    /// <summary>
    /// Uses Task.Wait, so a failure comes out wrapped in an AggregateException instead of being
    /// rethrown directly.
    /// </summary>
    public void Shutdown(SocketShutdown how) => ShutdownInternalAsync(how).Wait();

    /// <summary>
    /// Disposes the TLS channel if one was ever created, even after a reset; otherwise it closes
    /// the raw socket. The old TlsSocket is closed only if this object created it.
    /// </summary>
    public void Close()
    {
        try
        {
            ResetChannel();

            if (_disposableChannel.HasValue)
                _disposableChannel.GetValue().Dispose();
            else
                _socket.Close();

            if (_ownsOldTlsSocket)
                _oldTlsSocket.Close();
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    /// <summary>
    /// Reads as an empty string when no host name is set. Setting null or an empty string clears
    /// the name to a default ServerName2.
    /// </summary>
    public string TargetHost
    {
        get
        {
            if (!_serverName.HasHostName)
                return string.Empty;
            return _serverName.HostName;
        }
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                _serverName = default(ServerName2);
                return;
            }
            _serverName = new ServerName2(value);
        }
    }

    public void Dispose() => Close();

    public EndPoint CreateEndPoint(Endpoint endpoint) => throw new NotSupportedException("This method is no longer supported.");

    public Endpoint CreateSocket() => throw new NotSupportedException("This method is no longer supported.");

    /// <summary>
    /// Returns null when the socket holder has no underlying Socket.
    /// </summary>
    public Socket InnerSocket => SessionProvider.yoj(_socket).mva.GetValueOrDefault(null);

    public int Timeout
    {
        // The getter reports the effective read timeout, while the setter below changes the read
        // and write timeouts together.
        get => _timeouts.EffectiveReadTimeoutMilliseconds;
        set
        {
            _timeouts.SetReadWriteTimeout(value);
            _socket.Timeout = _timeouts.ConnectTimeoutMs;
        }
    }

    public int ReceiveTimeout
    {
        get => _timeouts.EffectiveReadTimeoutMilliseconds;
        // Records the new read timeout, then applies a timeout to the underlying Socket if one
        // exists, or to the Endpoint otherwise.
        set
        {
            _timeouts.SetReadTimeout(value);
            SessionProvider.SocketHolder holder = SessionProvider.yoj(_socket);
            Optional<Socket> socket = holder.mva;
            if (socket.HasValue)
            {
                socket.GetValue().ReceiveTimeout = _timeouts.ConnectTimeoutMs;
                return;
            }
            _socket.Timeout = _timeouts.ConnectTimeoutMs;
        }
    }

    public int SendTimeout
    {
        get => _timeouts.EffectiveWriteTimeoutMilliseconds;
        // Applies SendTimeoutMs to the underlying Socket when the holder has one; otherwise it
        // applies it to the Endpoint's single Timeout.
        set
        {
            _timeouts.SetWriteTimeout(value);
            SessionProvider.SocketHolder holder = SessionProvider.yoj(_socket);
            Optional<Socket> socket = holder.mva;
            if (socket.HasValue)
            {
                socket.GetValue().SendTimeout = _timeouts.SendTimeoutMs;
                return;
            }
            _socket.Timeout = _timeouts.SendTimeoutMs;
        }
    }

    public EndPoint LocalEndPoint => _socket.LocalEndPoint;

    public EndPoint RemoteEndPoint => _socket.RemoteEndPoint;

    public ProtocolInfo SocketAccessor => new ProtocolInfo(_socket);

    public bool Connected => _socket.Connected;

    public Rebex.Net.TlsSession Session
    {
        get
        {
            try
            {
                // Each step produces None when its input is missing: no connection info, handshake
                // not complete, or no ticket in vek. The result is then null.
                Optional<TlsConnectionInfo> active = Enumerables.Where<TlsConnectionInfo>(_connectionInfo, info => info.IsHandshakeCompleted);
                Optional<SessionTicket> ticket = Enumerables.Map<TlsConnectionInfo, SessionTicket>(active, info => Enumerable.FirstOrDefault<SessionTicket>(info.vek));
                return Enumerables.Map<SessionTicket, Rebex.Net.TlsSession>(ticket, t => new Rebex.Net.TlsSession(t)).GetValueOrDefault(null);
            }
            catch (InternalTlsException ex)
            {
                throw Rebex.Net.TlsException.ahr(ex);
            }
        }
    }

    public Rebex.Net.TlsCipher Cipher
    {
        get
        {
            try
            {
                // Returns TlsCipher.None before any handshake settings exist. Once the settings
                // exist but the handshake has not completed, the flattened result is None and null
                // is returned instead.
                if (_connectionInfo.IsNone)
                    return Rebex.Net.TlsCipher.None;

                Optional<TlsConnectionInfo> active = Enumerables.Where<TlsConnectionInfo>(_connectionInfo, info => info.IsHandshakeCompleted);
                return Enumerables.Flatten<Rebex.Net.TlsCipher>(Enumerables.Map<TlsConnectionInfo, Optional<Rebex.Net.TlsCipher>>(active, info => info.Cipher)).GetValueOrDefault(null);
            }
            catch (InternalTlsException ex)
            {
                throw Rebex.Net.TlsException.ahr(ex);
            }
        }
    }

    public string NegotiatedProtocol
    {
        get
        {
            try
            {
                Optional<TlsConnectionInfo> active = Enumerables.Where<TlsConnectionInfo>(_connectionInfo, info => info.IsHandshakeCompleted);
                // An empty protocol string is mapped to null, so callers get null both when
                // nothing was negotiated and when no handshake has completed.
                Optional<string> protocol = Enumerables.Map<TlsConnectionInfo, string>(active, info => string.IsNullOrEmpty(info.vem) ? null : info.vem);
                return protocol.ValueOr(() => null);
            }
            catch (InternalTlsException ex)
            {
                throw Rebex.Net.TlsException.ahr(ex);
            }
        }
    }

    public CertificateChain LocalCertificateChain
    {
        get
        {
            try
            {
                Optional<TlsConnectionInfo> active = Enumerables.Where<TlsConnectionInfo>(_connectionInfo, info => info.IsHandshakeCompleted);
                return Enumerables.Flatten<CertificateChain>(Enumerables.Map<TlsConnectionInfo, Optional<CertificateChain>>(active, GetLocalChains)).GetValueOrDefault(null);
            }
            catch (InternalTlsException ex)
            {
                throw Rebex.Net.TlsException.ahr(ex);
            }
        }
    }

    public CertificateChain PeerCertificateChain
    {
        get
        {
            try
            {
                Optional<TlsConnectionInfo> active = Enumerables.Where<TlsConnectionInfo>(_connectionInfo, info => info.IsHandshakeCompleted);
                return Enumerables.Flatten<CertificateChain>(Enumerables.Map<TlsConnectionInfo, Optional<CertificateChain>>(active, GetPeerChains)).GetValueOrDefault(null);
            }
            catch (InternalTlsException ex)
            {
                throw Rebex.Net.TlsException.ahr(ex);
            }
        }
    }

    /// <summary>
    /// Takes the wog chain from CertificateChains. A missing holder or a missing chain both flatten
    /// to None.
    /// </summary>
    private static Optional<CertificateChain> GetLocalChains(TlsConnectionInfo info) =>
        Enumerables.Flatten<CertificateChain>(Enumerables.Map<ChainHolder, Optional<CertificateChain>>(info.CertificateChains, holder => holder.wog));

    /// <summary>
    /// Does the same with the wof chain.
    /// </summary>
    private static Optional<CertificateChain> GetPeerChains(TlsConnectionInfo info) =>
        Enumerables.Flatten<CertificateChain>(Enumerables.Map<ChainHolder, Optional<CertificateChain>>(info.CertificateChains, holder => holder.wof));

    /// <summary>
    /// True from SecureAsync until ResetChannel runs, which happens in Close, DisposeAsync,
    /// DisposeSession and when a poll sees a zero-byte read.
    /// </summary>
    public bool IsSecured => _tlsChannel.HasValue;

    public Rebex.Net.TlsConnectionEnd ConnectionEnd => ConnectionParameters.iwt;

    public HandshakeInfo ProtocolVersion => HandshakeInfo.ooo;

    public Provider ConnectionParameters
    {
        get => _parameters;
        // Refuses any change while the current Provider's iwo is set. A null value becomes a new
        // Provider, and a value whose iwo is set is replaced by its wyr() result.
        set
        {
            if (_parameters != null && _parameters.iwo)
                throw new InvalidOperationException("Cannot change parameters that are being used for a socket at the moment.");

            if (value == null)
                value = new Provider();

            _parameters = value.iwo ? value.wyr() : value;
        }
    }

    public DebugCallback CertificateValidator { get; set; }

    public Rebex.ILogWriter LogWriter { get; set; }

    public int Available
    {
        get
        {
            try
            {
                return GetAvailableBytes();
            }
            catch (InternalTlsException ex)
            {
                throw Rebex.Net.TlsException.ahr(ex);
            }
        }
    }

    public string ServerName => null;

    public bool Poll(int microSeconds) => Poll(microSeconds, PollMode.SelectRead);

    private void SetServerNameFromEndPoint(EndPoint remoteEP)
    {
        IPEndPoint ipEndPoint = remoteEP as IPEndPoint;
        if (ipEndPoint != null && ipEndPoint.Address != null)
            _serverName = new ServerName2(ipEndPoint.Address.ToString());
        else
            _serverName = default(ServerName2);
    }

    /// <summary>
    /// Replaces _connectionInfo with a fresh EmptySessionInfo and passes the same object to
    /// Transcript.mlb, which is how the connection properties later see the handshake state.
    /// </summary>
    private ClientHandshakeSettings CreateHandshakeSettings()
    {
        _connectionInfo = (TlsConnectionInfo)new EmptySessionInfo();

        Segment<CipherSuite> cipherSuites = _parameters.wyz();
        NamedGroup[] groups = TlsCapabilityExtensions.GetSupportedGroups(_parameters);
        SignatureScheme[] signatureSchemes = TlsCapabilityExtensions.GetSignatureAlgorithms(_parameters);
        ProtocolVersion[] versions = TlsCapabilityExtensions.GetProtocolVersions(_parameters);

        Segment<SessionTicket> tickets;
        // At most one ticket is sent, and only when ixh exists and reports HasTicket. Otherwise
        // the segment is empty.
        if (_parameters.ixh != null && _parameters.ixh.HasTicket)
            tickets = (Segment<SessionTicket>)new SessionTicket[] { _parameters.ixh.PskTicket.GetValue() };
        else
            tickets = Segment<SessionTicket>.Empty;

        // One selector object fills both the mkn and the mko slots of the transcript.
        TlsClientCertificateSelector selector = new TlsClientCertificateSelector(_oldTlsSocket, _parameters);
        CertificateRequestWriter requestWriter = new CertificateRequestWriter(_parameters);

        ClientHandshakeSettings settings = new ClientHandshakeSettings(cipherSuites, (Segment<NamedGroup>)groups, (Segment<SignatureScheme>)signatureSchemes);
        settings.PskKeyExchangeModes = (Segment<ProtocolVersion>)versions;
        // A non-empty ixa overrides the server name taken from Connect or TargetHost.
        settings.Protocol = string.IsNullOrEmpty(_parameters.ixa) ? _serverName : new ServerName2(_parameters.ixa);
        settings.Providers = (Optional<Provider>)_parameters;
        settings.EnableEarlyData = true;
        settings.CustomExtensions = tickets;
        settings.Transcript.mkn = (CertificateSelector)selector;
        settings.Transcript.mko = (CertificateService)selector;
        settings.Transcript.mkp = (Digest)requestWriter;
        settings.Transcript.mlb = _connectionInfo;
        return settings;
    }

    /// <summary>
    /// Detaches the channel from the engine as well, so GetAvailableBytes stops using it.
    /// _disposableChannel is left as it is.
    /// </summary>
    private void ResetChannel()
    {
        _tlsChannel = Optional<ChannelBase2>.None;
        if (_engine != null)
            _engine.guq = null;
    }

    /// <summary>
    /// Throws NotSupportedException when the Endpoint does not implement IAsyncSocket, so the
    /// Begin/EndConnect calls fail on plain sockets.
    /// </summary>
    private T WithAsyncSocket<T>(Func<IAsyncSocket, T> action)
    {
        Optional<IAsyncSocket> socket = _asyncSocketAccessor();
        if (socket.HasValue)
            return action(socket.GetValue());

        throw new NotSupportedException(NotSupportedMessage);
    }

    /// <summary>
    /// Blocks on the engine's xov task and rethrows its first exception.
    /// </summary>
    private int GetAvailableBytes()
    {
        Task<int> task = _engine.xov();
        TaskExtensions2.WaitRethrowFirst(task);
        return task.Result;
    }

    /// <summary>
    /// Reports Readable when the raw socket is readable or the TLS layer already holds bytes;
    /// otherwise it reports Idle.
    /// </summary>
    public ISocketStream GetSocketKind()
    {
        try
        {
            ISocketStream result = SocketHelpers.GetOperationResult(_socket);
            if (result == ISocketStream.Readable || HasAvailableData())
                return ISocketStream.Readable;
            return ISocketStream.Idle;
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    private bool HasAvailableData() => GetAvailableBytes() > 0;

    public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
    {
        SetServerNameFromEndPoint(remoteEP);
        return WithAsyncSocket<IAsyncResult>(socket => socket.BeginConnect(remoteEP, callback, state));
    }

    public IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state)
    {
        _serverName = new ServerName2(host);
        return WithAsyncSocket<IAsyncResult>(socket => socket.BeginConnect(host, port, callback, state));
    }

    public void EndConnect(IAsyncResult asyncResult)
    {
        Action<IAsyncSocket> endConnect = socket => socket.EndConnect(asyncResult);
        WithAsyncSocket<Unit>(FuncUtils.ToFunc<IAsyncSocket>(endConnect));
    }

    public IAsyncResult BeginConnectSocket(Endpoint endpoint, AsyncCallback callback, object state) => throw new NotSupportedException("This method is no longer supported.");

    public EndPoint EndCreateEndPoint(IAsyncResult asyncResult) => throw new NotSupportedException("This method is no longer supported.");

    public IAsyncResult BeginCreateEndPoint(AsyncCallback callback, object state) => throw new NotSupportedException("This method is no longer supported.");

    public Endpoint EndConnectSocket(IAsyncResult asyncResult) => throw new NotSupportedException("This method is no longer supported.");

    /// <summary>
    /// Reads through the TLS channel when one exists; otherwise it reads from the lower channel
    /// with a limit of Timeout milliseconds. Either task is wrapped into an IAsyncResult by fxo.
    /// </summary>
    public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        Segment<byte> segment = ArrayExtensions2.AsSegment<byte>(buffer, offset, size);
        try
        {
            Task task = _tlsChannel.HasValue
                ? _tlsChannel.GetValue().ReadAsync((ArraySegment<byte>)segment)
                : TaskExtensions2.WithTimeoutMilliseconds<int>(_lowerLayerChannel.ReadAsync((ArraySegment<byte>)segment), Timeout);
            return AsyncResults.fxo(callback, state, task);
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    public int EndReceive(IAsyncResult asyncResult)
    {
        try
        {
            return AsyncResults.fxm<int>(asyncResult);
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    /// <summary>
    /// Chooses the target in the same way as BeginReceive, but writes.
    /// </summary>
    public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        Segment<byte> segment = ArrayExtensions2.AsSegment<byte>(buffer, offset, size);
        try
        {
            Task task = _tlsChannel.HasValue
                ? _tlsChannel.GetValue().WriteAsync((ArraySegment<byte>)segment)
                : TaskExtensions2.WithTimeoutMilliseconds<int>(_lowerLayerChannel.WriteAsync((ArraySegment<byte>)segment), Timeout);
            return AsyncResults.fxo(callback, state, task);
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    public int EndSend(IAsyncResult asyncResult)
    {
        try
        {
            return AsyncResults.fxm<int>(asyncResult);
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    public IAsyncResult BeginFlush(AsyncCallback callback, object state)
    {
        Task task = FlushAsync();
        return AsyncResults.fxo(callback, state, task);
    }

    public void EndFlush(IAsyncResult asyncResult) => AsyncResults.fxn(asyncResult);

    public async Task FlushAsync()
    {
        await SecureAsync().ConfigureAwait(false);
    }

    public async Task<int> SendAsync(ArraySegment<byte> buffer)
    {
        try
        {
            return await ReceiveInternalAsync(buffer.Array, buffer.Offset, buffer.Count).ConfigureAwait(false);
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    public async Task<int> ReceiveAsync(ArraySegment<byte> buffer)
    {
        try
        {
            return await SendInternalAsync(buffer.Array, buffer.Offset, buffer.Count).ConfigureAwait(false);
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    public async Task ShutdownSendAsync()
    {
        try
        {
            await ShutdownInternalAsync(SocketShutdown.Send).ConfigureAwait(false);
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    /// <summary>
    /// Acquiring the latch first makes a second call fail before it touches the parameters. The
    /// channel is attached to the engine and stored before the handshake message is sent, so
    /// Available and Poll can already see it.
    /// </summary>
    private async Task SecureAsync()
    {
        if (!_securedLatch.TryAcquire())
            throw new InvalidOperationException("Socket is already secured.");

        // The Provider is replaced by its wys() result, and wzh and wzi then run on that new
        // object before the settings are built from it.
        _parameters = _parameters.wys();
        _parameters.wzh();
        _parameters.wzi();
        ClientHandshakeSettings settings = CreateHandshakeSettings();

        // A Client end maps to AlertLevel.Client, and any other value maps to AlertLevel.Server.
        AlertLevel connectionEnd = ConnectionParameters.iwt == Rebex.Net.TlsConnectionEnd.Client ? AlertLevel.Client : AlertLevel.Server;
        ChannelSettings channelSettings = new ChannelSettings(connectionEnd, _timeouts, TlsCapabilityExtensions.GetProtocolVersions(_parameters), settings.Transcript);

        TlsChannel channel = new TlsChannel(_lowerLayerChannel, _entryNodesFactory, _logger, channelSettings);
        _engine.guq = channel;
        _tlsChannel = _disposableChannel = (ChannelBase2)channel;

        await channel.SendMessage(settings).ConfigureAwait(false);

        LogHelper.Write(_logger, Rebex.LogLevel.Info, "TLS", "Connection secured using cipher: {0}.", Cipher);
    }

    /// <summary>
    /// The receive-shutdown check comes first, so after a receive shutdown even a stream already at
    /// its end throws instead of returning 0.
    /// </summary>
    private Task<int> ReceiveInternalAsync(byte[] buffer, int offset, int count)
    {
        Segment<byte> segment = ArrayExtensions2.AsSegment<byte>(buffer, offset, count);

        if (_receiveShutdownLatch.IsLocked)
            throw new Rebex.Net.TlsException("Could not receive data. (Receive) channel is invalid/disposed.");

        if (_receiveClosedLatch.IsLocked)
            return CompletedTasks.Zero;

        return ReceiveCoreAsync(buffer, offset, count, segment);
    }

    private async Task<int> ReceiveCoreAsync(byte[] buffer, int offset, int count, Segment<byte> segment)
    {
        // Without a TLS channel, the raw socket receive runs synchronously here, and its result is
        // then wrapped in an already completed task.
        Task<int> read = _tlsChannel.HasValue
            ? _tlsChannel.GetValue().ReadAsync((ArraySegment<byte>)segment)
            : TaskExtensions2.WrapInTask<int>(_socket.Receive(buffer, offset, count, SocketFlags.None));

        int result = await read.ConfigureAwait(false);
        // The first zero-byte result locks the closed latch, so later reads and polls return at
        // once.
        if (result == 0)
            _receiveClosedLatch.TryAcquire();

        return result;
    }

    /// <summary>
    /// Writes through the TLS channel when one exists; otherwise it writes to the lower channel
    /// with a limit of Timeout milliseconds.
    /// </summary>
    private Task<int> SendInternalAsync(byte[] buffer, int offset, int count)
    {
        Segment<byte> segment = ArrayExtensions2.AsSegment<byte>(buffer, offset, count);

        if (_tlsChannel.HasValue)
            return _tlsChannel.GetValue().WriteAsync((ArraySegment<byte>)segment);

        return TaskExtensions2.WithTimeoutMilliseconds<int>(_lowerLayerChannel.WriteAsync((ArraySegment<byte>)segment), Timeout);
    }

    private async Task ShutdownInternalAsync(SocketShutdown how)
    {
        try
        {
            // A receive shutdown only locks the latch; nothing is sent to the peer or the socket.
            if (how == SocketShutdown.Receive)
            {
                _receiveShutdownLatch.TryAcquire();
                return;
            }

            // When secured, the TLS channel's ShutdownAsync is used for both Send and Both;
            // otherwise the raw socket is shut down inside an exception guard.
            if (_tlsChannel.HasValue)
            {
                await _tlsChannel.GetValue().ShutdownAsync().ConfigureAwait(false);
                return;
            }

            FuncUtils.WithExceptionGuard(() => _socket.Shutdown(how));
        }
        finally
        {
            // Runs in finally, so Both blocks further receives even when the shutdown itself
            // failed.
            if (how == SocketShutdown.Both)
                _receiveShutdownLatch.TryAcquire();
        }
    }

    /// <summary>
    /// Follows the same steps as Close, but awaits the channel's DisposeAsync.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            ResetChannel();

            if (_disposableChannel.HasValue)
                await _disposableChannel.GetValue().DisposeAsync().ConfigureAwait(false);
            else
                _socket.Close();

            if (_ownsOldTlsSocket)
                _oldTlsSocket.Close();
        }
        catch (InternalTlsException ex)
        {
            throw Rebex.Net.TlsException.ahr(ex);
        }
    }

    /// <summary>
    /// Returns Some when the Endpoint implements IAsyncSocket and None otherwise. Its result is
    /// cached through _asyncSocketAccessor.
    /// </summary>
    private Optional<IAsyncSocket> GetAsyncSocket()
    {
        IAsyncSocket asyncSocket = _socket as IAsyncSocket;
        if (asyncSocket != null)
            return MaybeFactory.Some<IAsyncSocket>(asyncSocket);

        return MaybeFactory.None<IAsyncSocket>();
    }
}
