/*
 * Wraps a stream socket in a TLS layer that offers Socket-like blocking, Begin/End and Task-based
 * calls; most of these are forwarded to whichever TLS core is current: a ClassicTlsCore, a
 * Tls12Core or a TLS 1.3 TlsSocket2. The constructor builds one shared, deferred transport channel
 * and an initial core. Handshake or NegotiateAsync then runs LicenseChecker.bcc, lets SelectCore
 * choose the final core from the security parameters, copying timeouts and settings to it, and
 * drives the handshake. If the handshake fails with a Tls13DowngradeAlert, HandleDowngrade
 * switches to the TLS 1.2 core and the handshake is retried with the recorded ClientHello data.
 * Non-blocking AtomicLatch flags reject overlapping sends or receives, a second negotiation, and
 * any use after disposal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Utils.Functional;

/// <summary>
/// Provides a limited subset of the standard .NET <see cref="Socket"/> functionality - the class automatically
/// establishes a secure TLS connection over the opened socket.
/// </summary>
public class TlsSocket : Endpoint, ISelectable, IAsyncSocket, IDisposable, IAsyncDisposable
{
    private const string NegotiateMethodMustBeCalledOnlyOnceMessage = "Negotiate method must be called only once.";
    private const string SocketMustBeRawSocketOrProxySocketMessage = "Cannot convert ISocket/ProxySocket to the IChannel, because instance of the system .NET socket is not available.";

    /// <summary>
    /// Classic core. It is set when the constructor or CreateClassicCore builds it, and SelectCore
    /// disposes it and sets it to null whenever it picks another core.
    /// </summary>
    private ClassicTlsCore tlsRefactoredSocket;
    /// <summary>
    /// TLS 1.2 core. SelectCore makes sure it exists on the TLS 1.3 path, because HandleDowngrade
    /// switches to it when a peer asks for an older protocol version.
    /// </summary>
    private Tls12Core tlsRefactored12SocketCore;

    /// <summary>
    /// The endpoint passed to the constructor. It is handed to every core that gets created, and
    /// the accept and receive-from calls use it directly.
    /// </summary>
    private readonly Endpoint controlSocket;
    private readonly bool useTls12Core;
    /// <summary>
    /// Held from construction until Dispose. SelectTransport reads it to decide whether it should
    /// open a real channel or close the socket and return a null transport.
    /// </summary>
    private readonly AtomicLatch transportLock;
    /// <summary>
    /// Acquired by SelectCore and never released, so a second Handshake, NegotiateAsync or
    /// BeginNegotiate call throws InvalidOperationException.
    /// </summary>
    private readonly AtomicLatch sslNegotiateOpSemaphore;
    /// <summary>
    /// Acquired by the first Dispose or DisposeAsync. Its locked state is what ThrowIfDisposed
    /// tests.
    /// </summary>
    private readonly AtomicLatch instanceDestructionlock;
    private readonly IDataFlowFactory tls13EntryNodesFactory;
    /// <summary>
    /// A single logger for this instance. It is assigned to the initial core (vgx) and passed to
    /// TlsSocket2, and CopySettingsTo carries vgx to later cores, so every core writes through it.
    /// </summary>
    private readonly EncryptionSettings tlsLogWriter;

    // current real socket
    private ITlsCore currentRefactoredSocket;
    /// <summary>
    /// A single channel built once and shared by all cores, so switching cores during a downgrade
    /// keeps the same underlying connection.
    /// </summary>
    private readonly ChannelBase streamBasedTransport;
    private readonly int id;
    private readonly string idS;

    /// <summary>
    /// Keeps every subscribed debug handler so that cores created later by CreateTls12Core or
    /// CreateClassicCore can be subscribed too.
    /// </summary>
    private readonly List<EventHandler<TlsDebugEventArgs>> debugHandlers;

    /// <summary>
    /// Handed to the classic core through bli. BeginNegotiate holds it while the negotiation task
    /// is being started.
    /// </summary>
    private readonly AtomicLatch asyncCallsInProcess;

    /// <summary>
    /// Shared by all instances. Interlocked.Increment gives each new socket a distinct id, starting
    /// at 1.
    /// </summary>
    private static int idGenerator;

    /// <summary>
    /// Separate latches for each direction: a second Receive while one is running throws instead of
    /// waiting, but a Send and a Receive can run at the same time.
    /// </summary>
    private readonly AtomicLatch sslReceiveOpSemaphore;
    private readonly AtomicLatch sslSendOpSemaphore;

    private object legacyTagFieldHolder;

    /// <summary>
    /// Computed once from TLS13 and used only in the downgrade log message.
    /// </summary>
    private readonly string preferredVersionName = TlsCipher.qlt(TlsProtocol.TLS13);

    /// <summary>
    /// Uses ExtensionFlags2.UseTls12Core to pick which core is built first. SelectCore can still
    /// replace that core later.
    /// </summary>
    public TlsSocket(Endpoint socket) : this(socket, ExtensionFlags2.UseTls12Core, TlsHandshakeLayer.Default)
    {
    }

    internal TlsSocket(Endpoint socket, bool useTls12Core, IDataFlowFactory tls13EntryNodesFactory)
    {
        ArgumentValidator.CheckNotNull(socket, "socket");
        ArgumentValidator.CheckNotNull(tls13EntryNodesFactory, "tls13EntryNodesFactory");

        // Example: the third TlsSocket created in the process gets id 3, and idS becomes
        // "TlsSocket(3)". A subclass puts its own type name in place of TlsSocket.
        id = Interlocked.Increment(ref idGenerator);
        idS = StringFormatter.Format("{0}({1})", new object[] { GetType().Name, id });
        controlSocket = socket;
        this.useTls12Core = useTls12Core;
        this.tls13EntryNodesFactory = tls13EntryNodesFactory;

        transportLock = new AtomicLatch();
        // The latch is acquired at once so that, until Dispose releases it, the deferred transport
        // opens the real socket.
        transportLock.TryAcquire();
        sslNegotiateOpSemaphore = new AtomicLatch();
        instanceDestructionlock = new AtomicLatch();
        asyncCallsInProcess = new AtomicLatch();

        // Must come before any core is created, because each core is given this transport through
        // ifk or blh.
        streamBasedTransport = CreateTransport(socket, transportLock);

        // The initial core follows useTls12Core. Only the classic core also gets the
        // asyncCallsInProcess latch.
        if (useTls12Core)
        {
            tlsRefactored12SocketCore = new Tls12Core(socket) { cvx = this };
            tlsRefactored12SocketCore.ifk(streamBasedTransport);
            currentRefactoredSocket = tlsRefactored12SocketCore;
            tlsLogWriter = new EncryptionSettings(GetType(), id, (ILogWriter)null);
        }
        else
        {
            tlsRefactoredSocket = new ClassicTlsCore(socket) { vgc = this };
            tlsRefactoredSocket.blh(streamBasedTransport);
            currentRefactoredSocket = tlsRefactoredSocket;
            tlsLogWriter = new EncryptionSettings(GetType(), id, (ILogWriter)null);
            tlsRefactoredSocket.bli(asyncCallsInProcess);
        }

        // Both branches assign a logger, so the initial core always has one before any settings
        // are copied from it.
        currentRefactoredSocket.vgx = tlsLogWriter;
        sslReceiveOpSemaphore = new AtomicLatch();
        sslSendOpSemaphore = new AtomicLatch();
        debugHandlers = new List<EventHandler<TlsDebugEventArgs>>();
    }

    /// <summary>
    /// Subscribes the handler to whichever of the classic and TLS 1.2 cores exist right now.
    /// AddDebugHandler skips a null core. TlsSocket2 is never subscribed here.
    /// </summary>
    internal event EventHandler<TlsDebugEventArgs> DebugMessage
    {
        add
        {
            debugHandlers.Add(value);
            AddDebugHandler(tlsRefactoredSocket, value);
            AddDebugHandler(tlsRefactored12SocketCore, value);
        }
        remove
        {
            // Removal updates the list and both cores, so a core created later by CreateTls12Core
            // or CreateClassicCore will not pick up this handler again.
            debugHandlers.Remove(value);
            RemoveDebugHandler(tlsRefactoredSocket, value);
            RemoveDebugHandler(tlsRefactored12SocketCore, value);
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", true)]
    [Browsable(false)]
    public event EventHandler<TlsDebugEventArgs> TlsDebugEvent
    {
        // Forwards to DebugMessage, so this obsolete event shares the handler list and the core
        // subscriptions.
        add => DebugMessage += value;
        remove => DebugMessage -= value;
    }

    /// <summary>
    /// Gets or sets an application-defined object.
    /// Use this property to store a custom object you need when asynchronous I/O operations are processed.
    /// </summary>
    /// <value>
    /// User-defined object.
    /// </value>
    public object Tag
    {
        get => legacyTagFieldHolder;
        set => legacyTagFieldHolder = value;
    }

    public ISocketStream GetStream()
    {
        ThrowIfDisposed();
        // The stream comes from the current core, so a stream taken before Handshake comes from
        // the core in use at that moment.
        return currentRefactoredSocket.vlz();
    }

    public bool Poll(int microSeconds, PollMode mode)
    {
        ThrowIfDisposed();
        // Delegates to the current core. After SelectCore has switched cores, the result reflects
        // the new core.
        return currentRefactoredSocket.Poll(microSeconds, mode);
    }

    /// <inheritdoc />
    public int Send(byte[] buffer)
    {
        // Disposal is checked first, then the arguments, then the send latch. A rejected call
        // therefore leaves the latch untouched.
        ThrowIfDisposed();

        ArgumentValidator.CheckNotNull(buffer, "buffer");

        // TryAcquire does not block. An overlapping Send fails at once, and the finally block
        // frees the latch even if the core throws.
        if (!sslSendOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Send operation is in progress.");
        try
        {
            return ((ITlsChannel)currentRefactoredSocket).vlv(buffer);
        }
        finally
        {
            sslSendOpSemaphore.TryRelease();
        }
    }

    /// <inheritdoc />
    public int Send(byte[] buffer, SocketFlags socketFlags)
    {
        ThrowIfDisposed();

        ArgumentValidator.CheckNotNull(buffer, "buffer");

        if (!sslSendOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Send operation is in progress.");
        try
        {
            return ((ITlsChannel)currentRefactoredSocket).vlv(buffer, socketFlags);
        }
        finally
        {
            sslSendOpSemaphore.TryRelease();
        }
    }

    /// <inheritdoc />
    public int Send(byte[] buffer, int size, SocketFlags socketFlags)
    {
        ThrowIfDisposed();

        // With offset fixed at 0, the size is checked against buffer.Length. For example, size 10
        // on an 8-byte buffer is rejected before the latch is taken.
        ArgumentValidator.CheckBufferRange(buffer, "buffer", 0, "offset", size, "size");

        if (!sslSendOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Send operation is in progress.");
        try
        {
            return ((ITlsChannel)currentRefactoredSocket).vlv(buffer, size, socketFlags);
        }
        finally
        {
            sslSendOpSemaphore.TryRelease();
        }
    }

    /// <inheritdoc />
    public int Send(byte[] buffer, int offset, int size)
    {
        ThrowIfDisposed();

        ArgumentValidator.CheckBufferRange(buffer, "buffer", offset, "offset", size, "size");

        if (!sslSendOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Send operation is in progress.");
        try
        {
            return ((ITlsChannel)currentRefactoredSocket).vlv(buffer, offset, size);
        }
        finally
        {
            sslSendOpSemaphore.TryRelease();
        }
    }

    /// <inheritdoc />
    public int Send(ArraySegment<byte> buffer)
    {
        ThrowIfDisposed();

        ArgumentValidator.CheckArraySegment(buffer, "buffer");

        if (!sslSendOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Send operation is in progress.");
        try
        {
            return ((ITlsChannel)currentRefactoredSocket).vlv(buffer);
        }
        finally
        {
            sslSendOpSemaphore.TryRelease();
        }
    }

    /// <inheritdoc />
    public int Receive(byte[] buffer)
    {
        ThrowIfDisposed();

        ArgumentValidator.CheckNotNull(buffer, "buffer");

        // Same latch pattern as Send, applied to the receive direction.
        if (!sslReceiveOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Receive operation is in progress.");
        try
        {
            return ((ITlsChannel)currentRefactoredSocket).vlt(buffer);
        }
        finally
        {
            sslReceiveOpSemaphore.TryRelease();
        }
    }

    /// <inheritdoc />
    public int Receive(byte[] buffer, SocketFlags socketFlags)
    {
        ThrowIfDisposed();

        ArgumentValidator.CheckNotNull(buffer, "buffer");

        if (!sslReceiveOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Receive operation is in progress.");
        try
        {
            return ((ITlsChannel)currentRefactoredSocket).vlt(buffer, socketFlags);
        }
        finally
        {
            sslReceiveOpSemaphore.TryRelease();
        }
    }

    /// <inheritdoc />
    public int Receive(byte[] buffer, int size, SocketFlags socketFlags)
    {
        ThrowIfDisposed();

        ArgumentValidator.CheckBufferRange(buffer, "buffer", 0, "offset", size, "size");

        if (!sslReceiveOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Receive operation is in progress.");
        try
        {
            return ((ITlsChannel)currentRefactoredSocket).vlt(buffer, size, socketFlags);
        }
        finally
        {
            sslReceiveOpSemaphore.TryRelease();
        }
    }

    bool ISelectable.Poll(int microSeconds)
    {
        ThrowIfDisposed();
        // The single-argument ISelectable poll always asks the current core about readability.
        return currentRefactoredSocket.Poll(microSeconds, PollMode.SelectRead);
    }

    /// <inheritdoc />
    public int Receive(byte[] buffer, int offset, int size)
    {
        ThrowIfDisposed();

        ArgumentValidator.CheckBufferRange(buffer, "buffer", offset, "offset", size, "size");

        if (!sslReceiveOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Receive operation is in progress.");
        try
        {
            return ((ITlsChannel)currentRefactoredSocket).vlt(buffer, offset, size);
        }
        finally
        {
            sslReceiveOpSemaphore.TryRelease();
        }
    }

    /// <inheritdoc />
    public int Receive(ArraySegment<byte> buffer)
    {
        ThrowIfDisposed();

        ArgumentValidator.CheckArraySegment(buffer, "buffer");

        if (!sslReceiveOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Receive operation is in progress.");
        try
        {
            return ((ITlsChannel)currentRefactoredSocket).vlt(buffer);
        }
        finally
        {
            sslReceiveOpSemaphore.TryRelease();
        }
    }

    /// <summary>
    /// The order is required: the license check, then core selection (allowed only once), then the
    /// blocking handshake on the chosen core.
    /// </summary>
    public void Handshake()
    {
        ThrowIfDisposed();
        PerformHandshake();
        SelectCore();
        CompleteHandshake();
    }

    /// <summary>
    /// Skips SelectCore, so the core chosen during Handshake or NegotiateAsync is kept. Clearing
    /// iwr first keeps any ClientHello buffers left by HandleDowngrade out of the new exchange.
    /// </summary>
    public void Renegotiate()
    {
        ThrowIfDisposed();
        PerformHandshake();
        currentRefactoredSocket.vgv.iwr = null;
        currentRefactoredSocket.lrr();
    }

    /// <summary>
    /// Virtual so that derived sockets can change the check. A LicenseException is turned into a
    /// TlsException carrying the same message, so callers see a single exception type for handshake
    /// failures.
    /// </summary>
    internal virtual void PerformHandshake()
    {
        try
        {
            LicenseChecker.bcc(CreateHandshakeSettings());
        }
        catch (LicenseException ex)
        {
            throw new TlsException(ex.Message);
        }
    }

    internal virtual ProductInfo CreateHandshakeSettings() => xzd.dmp();

    public void Flush()
    {
        ThrowIfDisposed();
        // Delegates to lrs on the current core.
        currentRefactoredSocket.lrs();
    }

    public void Connect(EndPoint remoteEP) => ConnectCore(remoteEP);

    /// <summary>
    /// Connects through the current core. Since Handshake has not run yet at this point, that is
    /// normally the core built by the constructor.
    /// </summary>
    internal virtual void ConnectCore(EndPoint remoteEP)
    {
        ThrowIfDisposed();
        ArgumentValidator.CheckNotNull(remoteEP, "remoteEP");
        ((ITlsChannel)currentRefactoredSocket).vlx(remoteEP);
    }

    public void Connect(string serverName, int serverPort) => ConnectCore(serverName, serverPort);

    internal virtual void ConnectCore(string serverName, int serverPort)
    {
        ThrowIfDisposed();
        // The server name must be non-empty and the port valid before the core's vlx is called.
        ArgumentValidator.CheckNotNullOrEmpty(serverName, "serverName");
        ArgumentValidator.CheckPort(serverPort, "serverPort");
        ((ITlsChannel)currentRefactoredSocket).vlx(serverName, serverPort);
    }

    public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
        ThrowIfDisposed();

        ArgumentValidator.CheckBufferRange(buffer, "buffer", offset, "offset", size, "size");

        if (!sslSendOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Send operation is in progress.");
        try
        {
            // The full overload: buffer, offset, size and flags are all checked and passed to the
            // core under the send latch.
            return ((ITlsChannel)currentRefactoredSocket).vlv(buffer, offset, size, socketFlags);
        }
        finally
        {
            sslSendOpSemaphore.TryRelease();
        }
    }

    public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
        ThrowIfDisposed();

        ArgumentValidator.CheckBufferRange(buffer, "buffer", offset, "offset", size, "size");

        if (!sslReceiveOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Receive operation is in progress.");
        try
        {
            return ((ITlsChannel)currentRefactoredSocket).vlt(buffer, offset, size, socketFlags);
        }
        finally
        {
            sslReceiveOpSemaphore.TryRelease();
        }
    }

    public object Control(object request)
    {
        ThrowIfDisposed();
        // Request objects are passed through to the current core's lrv without being interpreted
        // here.
        return currentRefactoredSocket.lrv(request);
    }

    public void Shutdown(SocketShutdown how)
    {
        ThrowIfDisposed();
        // A blocking shutdown through the current core. ShutdownAsync is the awaitable
        // counterpart.
        currentRefactoredSocket.vly(how);
    }

    /// <inheritdoc />
    public void Close()
    {
        // Close and Dispose do the same thing, so calling either a second time is a no-op.
        Dispose();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
        // finalizer not used
        if (!disposing)
        {
            return;
        }

        // Only the first caller gets the latch, so repeated or concurrent disposal closes the
        // cores once. After that, ThrowIfDisposed makes every guarded member throw.
        if (instanceDestructionlock.TryAcquire())
        {
            try
            {
                // Releasing the latch before closing means that, if the deferred transport is
                // first created during this close, SelectTransport closes the socket and returns
                // NullTransport.cdl instead of opening a channel.
                transportLock.TryRelease();
                currentRefactoredSocket.Close();
                transportLock.TryAcquire();
                // Closes any core still held that is not the current one; for example, the
                // Tls12Core that the TLS 1.3 path creates as a fallback.
                if ((tlsRefactoredSocket != null) && (currentRefactoredSocket != tlsRefactoredSocket))
                    tlsRefactoredSocket.Close();
                if ((tlsRefactored12SocketCore != null) && (currentRefactoredSocket != tlsRefactored12SocketCore))
                    tlsRefactored12SocketCore.Close();
            }
            catch (Exception ex)
            {
                // Failures while closing are logged at Info and swallowed, so Dispose does not
                // throw from here, while the instance still counts as disposed.
                tlsLogWriter.Write(LogLevel.Info, "Info", ex.ToString());
            }
        }
    }

    /// <summary>
    /// The awaitable version of Dispose(bool). It follows the same steps, awaiting each core's
    /// DisposeAsync in place of Close.
    /// </summary>
    protected virtual async Task DisposeAsync(bool disposing)
    {
        // finalizer not used
        if (!disposing)
        {
            return;
        }

        if (instanceDestructionlock.TryAcquire())
        {
            try
            {
                transportLock.TryRelease();
                // The transport latch stays released across this await and is taken again only
                // after the current core has finished disposing.
                await currentRefactoredSocket.DisposeAsync().ConfigureAwait(false);
                transportLock.TryAcquire();
                if ((tlsRefactoredSocket != null) && (currentRefactoredSocket != tlsRefactoredSocket))
                    await tlsRefactoredSocket.DisposeAsync().ConfigureAwait(false);
                if ((tlsRefactored12SocketCore != null) && (currentRefactoredSocket != tlsRefactored12SocketCore))
                    await tlsRefactored12SocketCore.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tlsLogWriter.Write(LogLevel.Info, "Info", ex.ToString());
            }
        }
    }

    internal void ThrowIfDisposed()
    {
        // Disposed means the destruction latch is held. It is never released, so once disposed
        // always stays disposed.
        if (!instanceDestructionlock.IsLocked)
            return;

        throw new ObjectDisposedException(GetType().Name);
    }

    public Socket Socket
    {
        get
        {
            ThrowIfDisposed();
            // The current core supplies the Socket, so the value can change when SelectCore
            // switches cores.
            return currentRefactoredSocket.vgj;
        }
    }

    /// <summary>
    /// Unwraps a TlsSocket to its inner control endpoint so that the accept and receive-from calls
    /// work on the raw endpoint. Any other endpoint is returned unchanged.
    /// </summary>
    private static Endpoint GetControlSocket(Endpoint socket)
    {
        if (socket is TlsSocket coreSocket)
        {
            socket = coreSocket.controlSocket;

            if (socket == null)
                throw new InvalidOperationException("Control socket is not connected.");
        }
        return socket;
    }

    private IAsyncSocket GetAsyncControlSocket()
    {
        // Only works while the classic core is current and the control endpoint implements
        // IAsyncSocket. Otherwise NotSupportedException is thrown.
        if ((controlSocket is IAsyncSocket asyncControlSocket) && (currentRefactoredSocket is ClassicTlsCore))
            return asyncControlSocket;

        throw new NotSupportedException("This functionality is not supported by this socket type.");
    }

    /// <summary>
    /// Specifies a send or receive time-out.
    /// </summary>
    /// <value>The send or receive timeout in milliseconds.</value>
    public int Timeout
    {
        get
        {
            ThrowIfDisposed();
            // Reads and writes go to the current core. CopySettingsTo carries the value to any
            // core selected later.
            return currentRefactoredSocket.Timeout;
        }
        set
        {
            ThrowIfDisposed();
            currentRefactoredSocket.Timeout = value;
        }
    }

    internal int ReceiveTimeout
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.vgk;
        }
        set
        {
            ThrowIfDisposed();
            currentRefactoredSocket.vgk = value;
        }
    }

    internal int SendTimeout
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.vgl;
        }
        set
        {
            ThrowIfDisposed();
            currentRefactoredSocket.vgl = value;
        }
    }

    /// <inheritdoc />
    public EndPoint LocalEndPoint
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.xhh;
        }
    }

    /// <inheritdoc />
    public EndPoint RemoteEndPoint
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.xhg;
        }
    }

    public ProtocolInfo ProtocolDetails
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.xhj;
        }
    }

    /// <summary>
    /// Forwarded to the current core, like the other connection properties below. Read before
    /// Handshake, they describe the initial core.
    /// </summary>
    public bool Connected
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.xhf;
        }
    }

    /// <inheritdoc />
    public TlsSession Session
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.vgn;
        }
    }

    /// <inheritdoc />
    public TlsCipher Cipher
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.vgo;
        }
    }

    public string ProtocolName
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.vgp;
        }
    }

    public CertificateChain ServerCertificates
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.vgq;
        }
    }

    public CertificateChain ClientCertificates
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.vgr;
        }
    }

    public bool SessionResumed
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.vgs;
        }
    }

    /// <inheritdoc />
    public TlsConnectionEnd ConnectionEnd
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.vgt;
        }
    }

    public HandshakeInfo HandshakeInfoValue
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.vgu;
        }
    }

    /// <summary>
    /// Both accessors go through virtual hooks so that derived sockets can change how the
    /// parameters are stored. SelectCore and UsesTls13 read them to pick the core.
    /// </summary>
    public Provider SecurityParameters
    {
        get
        {
            ThrowIfDisposed();
            return GetSecurityParameters();
        }
        set
        {
            ThrowIfDisposed();
            SetSecurityParameters(value);
        }
    }

    internal virtual void SetSecurityParameters(Provider properties)
    {
        // Stored on the current core. That is why these parameters must be set before Handshake or
        // NegotiateAsync for SelectCore to take them into account.
        currentRefactoredSocket.vgv = properties;
    }

    internal virtual Provider GetSecurityParameters()
    {
        return currentRefactoredSocket.vgv;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", false)]
    [Browsable(false)]
    public DebugCallback DebugCallback
    {
        get
        {
            ThrowIfDisposed();
            // Kept on the current core as vgw and copied to later cores by CopySettingsTo.
            return currentRefactoredSocket.vgw;
        }
        set
        {
            ThrowIfDisposed();
            currentRefactoredSocket.vgw = value;
        }
    }

    [Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.", true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    protected virtual void OnDebugEvent(TlsDebugEventArgs ev)
    {
        // Each handler in the list is called with this socket as sender; the null-conditional call
        // skips null entries.
        EnumerableExtensions.ForEach<EventHandler<TlsDebugEventArgs>>(debugHandlers, handler => handler?.Invoke(this, ev));
    }

    /// <summary>
    /// Gets or sets the <see cref="ILogWriter"/> instance for diagnostics.
    /// </summary>
    public ILogWriter LogWriter
    {
        get
        {
            ThrowIfDisposed();
            // The writer lives on the shared logger object, so setting it affects every core that
            // logs through tlsLogWriter, including cores created later.
            return tlsLogWriter.crr;
        }
        set
        {
            ThrowIfDisposed();
            tlsLogWriter.crr = value;
        }
    }

    /// <summary>
    /// Gets <see cref="ISocketFactory"/> that creates <see cref="TlsSocket"/> instances.
    /// </summary>
    /// <value>
    /// <see cref="ISocketFactory"/> that creates <see cref="TlsSocket"/> instances.
    /// </value>
    public ISocketFactory SocketFactory
    {
        get
        {
            ThrowIfDisposed();
            // One static DefaultSocketFactory instance is returned to every caller.
            return TlsBaseSocketFactory;
        }
    }

    /// <summary>
    /// Settings are copied only when the core really changes, so switching to the current core is a
    /// plain reassignment.
    /// </summary>
    private void SwitchCore(ITlsCore newCore)
    {
        if (newCore != currentRefactoredSocket)
            CopySettingsTo(newCore);

        currentRefactoredSocket = newCore;
    }

    /// <summary>
    /// Always reads from the current core, so it must run before currentRefactoredSocket is
    /// reassigned.
    /// </summary>
    private void CopySettingsTo(ITlsChannel target)
    {
        int timeout = currentRefactoredSocket.Timeout;
        target.Timeout = timeout;

        // The receive and send timeouts are written only when they differ from the general
        // timeout. Example: Timeout 30000, vgk 30000, vgl 5000 writes Timeout 30000 and vgl 5000,
        // and does not write vgk.
        int receiveTimeout = currentRefactoredSocket.vgk;
        if (receiveTimeout != timeout)
            target.vgk = receiveTimeout;

        int sendTimeout = currentRefactoredSocket.vgl;
        if (sendTimeout != timeout)
            target.vgl = sendTimeout;

        // Shares the security parameters, debug callback, logger and vgy with the new core.
        target.vgv = currentRefactoredSocket.vgv;
        target.vgw = currentRefactoredSocket.vgw;
        target.vgx = currentRefactoredSocket.vgx;
        target.vgy = currentRefactoredSocket.vgy;
    }

    private TlsSocket2 CreateTls13Core()
    {
        // The TLS 1.3 core is built over the same transport and control endpoint and gets this
        // socket, the handshake-layer factory and the logger.
        return new TlsSocket2(new TlsChannelContext(streamBasedTransport, controlSocket, this, tls13EntryNodesFactory), tlsLogWriter);
    }

    internal virtual bool UsesTls13(Provider tlsProps)
    {
        // TLS 1.3 is used only when the parameters enable that version and ixn is also true;
        // otherwise the result is false.
        if (TlsCapabilityExtensions.SupportsVersion(tlsProps, TlsVersion.TLS13))
            return tlsProps.ixn;

        return false;
    }

    public TlsSocket() : this(new xdp())
    {
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public TlsSocket(AddressFamily addressFamily) : this()
    {
    }

    public TlsSocket(Socket socket) : this(new xdp(socket))
    {
        // These checks run after the chained constructor has already built the cores. An
        // unsuitable socket is rejected with ArgumentException, but only after that work has been
        // done.
        if (socket.SocketType != SocketType.Stream)
            throw new ArgumentException("Only stream sockets are supported.", "socket");

        if (!socket.Blocking)
            throw new ArgumentException("Non-blocking sockets are not supported.", "socket");

        if (socket.ProtocolType != ProtocolType.Tcp)
            throw new ArgumentException("Only TCP sockets are supported.", "socket");
    }

    /// <summary>
    /// Uses xdj rather than xdp to wrap the socket, and lets the caller choose the initial core.
    /// </summary>
    internal TlsSocket(Socket socket, bool useTls12Core) : this(new xdj(socket), useTls12Core, TlsHandshakeLayer.Default)
    {
    }

    public int LocalPort
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.xhk;
        }
    }

    [Obsolete("SessionID property has been deprecated and will be removed. Use the Session property instead.", true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public string SessionId
    {
        get
        {
            ThrowIfDisposed();
            return currentRefactoredSocket.vgm;
        }
    }

    internal EncryptionSettings Logger => tlsLogWriter;

    internal int InstanceId => id;

    /// <summary>
    /// Returns the value built in the constructor, for example "TlsSocket(3)".
    /// </summary>
    public override string ToString() => idS;

    /// <summary>
    /// The hash follows the instance id, which Interlocked.Increment makes distinct for each
    /// instance.
    /// </summary>
    public override int GetHashCode() => id;

    public async Task CloseAsync()
    {
        // Goes through the same one-time disposal as IAsyncDisposable.DisposeAsync.
        await DisposeAsync(true).ConfigureAwait(false);
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        await DisposeAsync(true).ConfigureAwait(false);
    }

    public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state) => BeginConnectCore(remoteEP, callback, state);

    internal virtual IAsyncResult BeginConnectCore(EndPoint remoteEP, AsyncCallback callback, object state)
    {
        ThrowIfDisposed();
        ArgumentValidator.CheckNotNull(remoteEP, "remoteEP");
        // Starts an asynchronous connect on the current core. EndConnect must be called on this
        // socket to complete it.
        return ((ITlsChannel)currentRefactoredSocket).vmb(remoteEP, callback, state);
    }

    public IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state) => BeginConnectCore(serverName, serverPort, callback, state);

    internal virtual IAsyncResult BeginConnectCore(string serverName, int serverPort, AsyncCallback callback, object state)
    {
        ThrowIfDisposed();
        ArgumentValidator.CheckNotNullOrEmpty(serverName, "serverName");
        ArgumentValidator.CheckPort(serverPort, "serverPort");
        return ((ITlsChannel)currentRefactoredSocket).vmb(serverName, serverPort, callback, state);
    }

    public void EndConnect(IAsyncResult asyncResult) => EndConnectCore(asyncResult);

    internal virtual void EndConnectCore(IAsyncResult asyncResult)
    {
        ThrowIfDisposed();
        // Completion goes to whichever core is current now, which is the core that began the
        // connect as long as no negotiation has run in between.
        currentRefactoredSocket.vmf(asyncResult);
    }

    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IAsyncResult BeginAcceptSocket(Endpoint socket, AsyncCallback callback, object state)
    {
        ThrowIfDisposed();
        // The empty EnsureSocketReady hook runs before the control socket is fetched. The endpoint
        // argument is unwrapped so that the raw control endpoint is passed on.
        EnsureSocketReady();
        IAsyncSocket asyncControlSocket = GetAsyncControlSocket();
        socket = GetControlSocket(socket);
        return asyncControlSocket.BeginAcceptSocket(socket, callback, state);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public EndPoint EndReceiveFrom(IAsyncResult asyncResult)
    {
        ThrowIfDisposed();
        EnsureSocketReady();
        return GetAsyncControlSocket().EndReceiveFrom(asyncResult);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public IAsyncResult BeginAccept(AsyncCallback callback, object state)
    {
        ThrowIfDisposed();
        EnsureOpenForAsync();
        return GetAsyncControlSocket().BeginAccept(callback, state);
    }

    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public Endpoint EndAcceptSocket(IAsyncResult asyncResult)
    {
        ThrowIfDisposed();
        EnsureOpenForAsync();
        // Each accepted endpoint is wrapped in a new TlsSocket through the public constructor, so
        // it starts with its own latches and core and still needs its own handshake.
        return new TlsSocket(GetAsyncControlSocket().EndAcceptSocket(asyncResult));
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public EndPoint ReceiveFromSocket(Endpoint socket)
    {
        ThrowIfDisposed();
        EnsureSocketReady();
        IAsyncSocket asyncControlSocket = GetAsyncControlSocket();
        socket = GetControlSocket(socket);
        return asyncControlSocket.ReceiveFromSocket(socket);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public Endpoint AcceptSocket()
    {
        ThrowIfDisposed();
        EnsureOpenForAsync();
        return new TlsSocket(GetAsyncControlSocket().AcceptSocket());
    }

    /// <summary>
    /// Empty hooks that derived sockets can override. The accept and receive-from calls invoke them
    /// before using the control socket.
    /// </summary>
    internal virtual void EnsureSocketReady()
    {
    }

    internal virtual void EnsureOpenForAsync()
    {
    }

    public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        ThrowIfDisposed();

        ArgumentValidator.CheckBufferRange(buffer, "buffer", offset, "offset", size, "size");

        // The latch taken here is released in EndSend, or at once if starting the send fails, so
        // every successful BeginSend must be followed by EndSend or further sends will always throw.
        if (!sslSendOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Send operation is in progress.");

        try
        {
            // On success the latch stays held until EndSend. If the core throws while starting,
            // the catch frees the latch so a later send can proceed.
            return currentRefactoredSocket.vmi(buffer, offset, size, socketFlags, callback, state);
        }
        catch
        {
            sslSendOpSemaphore.TryRelease();
            throw;
        }
    }

    public int EndSend(IAsyncResult asyncResult)
    {
        try
        {
            // The disposal check sits inside the try, so the send latch is released even when
            // EndSend is called after disposal.
            ThrowIfDisposed();
            return currentRefactoredSocket.vmj(asyncResult);
        }
        finally
        {
            sslSendOpSemaphore.TryRelease();
        }
    }

    public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        ThrowIfDisposed();

        ArgumentValidator.CheckBufferRange(buffer, "buffer", offset, "offset", size, "size");

        // Held from here until EndReceive, so each BeginReceive must be paired with EndReceive
        // before another receive can start.
        if (!sslReceiveOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Receive operation is in progress.");

        try
        {
            return currentRefactoredSocket.vmk(buffer, offset, size, socketFlags, callback, state);
        }
        catch
        {
            sslReceiveOpSemaphore.TryRelease();
            throw;
        }
    }

    public int EndReceive(IAsyncResult asyncResult)
    {
        ThrowIfDisposed();
        try
        {
            return currentRefactoredSocket.vml(asyncResult);
        }
        finally
        {
            sslReceiveOpSemaphore.TryRelease();
        }
    }

    public IAsyncResult BeginNegotiate(AsyncCallback callback, object state)
    {
        ThrowIfDisposed();
        // The prior state is recorded so that it can be restored afterwards. The latch is held
        // only while the negotiation task is being started, not until that task completes.
        bool wasInProcess = asyncCallsInProcess.IsLocked;

        Task negotiation;
        try
        {
            asyncCallsInProcess.TryAcquire();
            // As an async method, NegotiateCoreAsync stores any exception from PerformHandshake or
            // SelectCore in the returned task, so such errors surface in EndNegotiate rather than
            // here.
            negotiation = NegotiateCoreAsync();
        }
        finally
        {
            if (wasInProcess)
                asyncCallsInProcess.TryAcquire();
            else
                asyncCallsInProcess.TryRelease();
        }

        // Wraps the task with the caller's callback and state. EndNegotiate then passes the result
        // to AsyncResults.fxn to finish the operation.
        return AsyncResults.fxo(callback, state, negotiation);
    }

    public void EndNegotiate(IAsyncResult asyncResult)
    {
        ThrowIfDisposed();
        AsyncResults.fxn(asyncResult);
    }

    public async Task NegotiateAsync()
    {
        // Same steps as Handshake, but the final handshake stage is awaited through
        // EstablishAsync.
        await NegotiateCoreAsync().ConfigureAwait(false);
    }

    public async Task ShutdownAsync()
    {
        ThrowIfDisposed();
        await currentRefactoredSocket.ShutdownAsync().ConfigureAwait(false);
    }

    public async Task<int> ReceiveAsync(ArraySegment<byte> buffer)
    {
        ThrowIfDisposed();
        ArgumentValidator.CheckArraySegment(buffer, "buffer");

        if (!sslReceiveOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Receive operation is in progress.");
        try
        {
            // The receive latch stays held across the await and is freed only when the read
            // completes or fails.
            return await currentRefactoredSocket.ReadAsync(buffer).ConfigureAwait(false);
        }
        finally
        {
            sslReceiveOpSemaphore.TryRelease();
        }
    }

    public async Task<int> SendAsync(ArraySegment<byte> buffer)
    {
        ThrowIfDisposed();
        ArgumentValidator.CheckArraySegment(buffer, "buffer");

        if (!sslSendOpSemaphore.TryAcquire())
            throw new InvalidOperationException("Another Send operation is in progress.");
        try
        {
            // The send latch is held for the whole awaited write, so a second SendAsync started
            // before this one finishes throws.
            return await currentRefactoredSocket.WriteAsync(buffer).ConfigureAwait(false);
        }
        finally
        {
            sslSendOpSemaphore.TryRelease();
        }
    }

    private async Task NegotiateCoreAsync()
    {
        ThrowIfDisposed();
        // The license check and core selection run synchronously; the await begins only once the
        // final core has been chosen.
        PerformHandshake();
        SelectCore();
        await EstablishAsync().ConfigureAwait(false);
    }

    private async Task EstablishAsync()
    {
        bool retry = false;
        try
        {
            // stg performs the handshake on the current core; for TlsSocket2 this can fail with a
            // downgrade request.
            await currentRefactoredSocket.stg().ConfigureAwait(false);
        }
        catch (InternalTlsException error)
        {
            // A downgrade switches the current core to TLS 1.2 and returns true. Any other
            // internal error is logged and turned into a TlsException named after the alert
            // description, or carrying the error message when there is no alert.
            if (TryHandleDowngrade(error))
            {
                retry = true;
            }
            else
            {
                tlsLogWriter.Write(LogLevel.Error, "TLS", error.ToString());
                throw new TlsException(error.Alert.Match<string>(alert => TlsHelpers.GetAlertDescriptionName(alert.Description), () => error.Message), error);
            }
        }

        // The retry runs after the catch block on the newly switched core and repeats the same
        // downgrade handling if it fails again.
        if (retry)
            await EstablishAsync().ConfigureAwait(false);
    }

    private ChannelBase CreateTransport(Endpoint socket, AtomicLatch latch)
    {
        // The channel is deferred: the lambda calls SelectTransport to pick the real channel, and
        // the record encoder shares the same latch.
        return ChannelExtensions2.WithRecordEncoder(new DeferredChannel(() => SelectTransport(socket, latch), ChannelOptions.DisposeOnClose), latch);
    }

    private ChannelBase SelectTransport(Endpoint socket, AtomicLatch latch)
    {
        // An unlocked latch means Dispose has started. The socket is closed and NullTransport.cdl
        // is returned, so no channel is opened during teardown.
        if (latch.IsUnlocked)
        {
            FuncUtils.WithExceptionGuard(new Action(socket.Close));
            return NullTransport.cdl;
        }

        SessionProvider.SocketHolder holder = SessionProvider.yoj(socket);
        // When muz is false, the endpoint is wrapped in the legacy SocketChannel2.
        if (!holder.muz)
        {
            tlsLogWriter.Write(LogLevel.Debug, "TLS", "Using legacy transport layer.");
            return new SocketChannel2(socket);
        }

        // The modern path needs the value held in mva. If it is empty, the socket is closed before
        // InvalidOperationException is thrown, so the endpoint is not left open.
        if (holder.mva.IsNone)
        {
            FuncUtils.WithExceptionGuard(new Action(socket.Close));
            throw new InvalidOperationException(SocketMustBeRawSocketOrProxySocketMessage);
        }

        tlsLogWriter.Write(LogLevel.Debug, "TLS", "Using modern transport layer.");
        return new SocketChannel(holder.mva.GetValue());
    }

    private void AddDebugHandler(ITlsChannel core, EventHandler<TlsDebugEventArgs> handler)
    {
        // A core that does not exist yet is skipped. CreateTls12Core and CreateClassicCore add the
        // stored handlers when they build it.
        if (core == null)
            return;

        core.yun += handler;
    }

    private void RemoveDebugHandler(ITlsChannel core, EventHandler<TlsDebugEventArgs> handler)
    {
        if (core == null)
            return;

        core.yun -= handler;
    }

    private ITlsCore SelectCore()
    {
        // The latch is never released, so core selection, and with it negotiation, can happen only
        // once for each instance.
        if (!sslNegotiateOpSemaphore.TryAcquire())
            throw new InvalidOperationException(NegotiateMethodMustBeCalledOnlyOnceMessage);

        Provider tlsProps = currentRefactoredSocket.vgv;
        // TLS 1.3 path: switch to a new TlsSocket2, drop the classic core, and make sure a TLS 1.2
        // core exists for HandleDowngrade to fall back to.
        if (UsesTls13(tlsProps))
        {
            tlsLogWriter.Write(LogLevel.Debug, "TLS", "Using TLS 1.3 core.");

            TlsSocket2 tls13Core = CreateTls13Core();
            SwitchCore(tls13Core);

            if (tlsRefactoredSocket != null)
            {
                tlsRefactoredSocket.Dispose();
                tlsRefactoredSocket = null;
            }

            // Without this, HandleDowngrade would have no TLS 1.2 core to switch to.
            if (tlsRefactored12SocketCore == null)
                CreateTls12Core();
        }
        else if (useTls12Core)
        {
            // TLS 1.2 path: build the TLS 1.2 core if it is missing, switch to it, then dispose
            // the classic core.
            tlsLogWriter.Write(LogLevel.Debug, "TLS", "Using TLS 1.2 core.");

            if (tlsRefactored12SocketCore == null)
                CreateTls12Core();

            // The switch happens before the classic core is disposed, because CopySettingsTo reads
            // the settings from the core that is still current.
            SwitchCore(tlsRefactored12SocketCore);

            if (tlsRefactoredSocket != null)
            {
                tlsRefactoredSocket.Dispose();
                tlsRefactoredSocket = null;
            }
        }
        else
        {
            // Classic path: this mirrors the TLS 1.2 branch, keeping the classic core and
            // disposing the TLS 1.2 core.
            tlsLogWriter.Write(LogLevel.Debug, "TLS", "Using classic TLS core.");

            if (tlsRefactoredSocket == null)
                CreateClassicCore();

            SwitchCore(tlsRefactoredSocket);

            if (tlsRefactored12SocketCore != null)
            {
                tlsRefactored12SocketCore.Dispose();
                tlsRefactored12SocketCore = null;
            }
        }

        return currentRefactoredSocket;
    }

    private void CompleteHandshake()
    {
        try
        {
            // lrq is the blocking handshake on the core SelectCore picked.
            currentRefactoredSocket.lrq();
        }
        catch (InternalTlsException error)
        {
            if (TryHandleDowngrade(error))
            {
                // Calls itself again on the TLS 1.2 core that HandleDowngrade has just switched
                // to.
                CompleteHandshake();
                return;
            }

            tlsLogWriter.Write(LogLevel.Error, "TLS", error.ToString());
            throw new TlsException(error.Alert.Match<string>(alert => TlsHelpers.GetAlertDescriptionName(alert.Description), () => error.Message), error);
        }
    }

    private bool TryHandleDowngrade(InternalTlsException error)
    {
        // Only an InternalTlsException whose inner exception is a Tls13DowngradeAlert counts as a
        // downgrade. Every other error returns false and is reported by the caller.
        Tls13DowngradeAlert downgrade = error.InnerException as Tls13DowngradeAlert;
        if (downgrade == null)
            return false;

        HandleDowngrade(error, downgrade);
        return true;
    }

    private void HandleDowngrade(InternalTlsException error, Tls13DowngradeAlert downgrade)
    {
        // The previous core is captured before switching so that it can be closed once the TLS 1.2
        // core is current.
        ProtocolVersion requestedVersion = downgrade.ProtocolState;
        ITlsCore previousCore = currentRefactoredSocket;
        bool isClientSide = downgrade.EndPointRole == AlertLevel.Client;

        // The requested version must be both a known version and enabled in the current security
        // parameters; otherwise the handshake ends with a fatal ProtocolVersion alert.
        if (!TlsHelpers.IsKnownProtocolVersion(requestedVersion)
            || !TlsCapabilityExtensions.SupportsVersion(currentRefactoredSocket.vgv, TlsVersionExtensions.ToTlsVersion(requestedVersion)))
        {
            tlsLogWriter.Write(LogLevel.Error, "TLS", error.ToString());
            // The wording depends on the side: on the client side the message names the version
            // the server asked for, and on the server side it gives a general message without that
            // name.
            throw new TlsException(
                xii.Fatal,
                AlertDescription.ProtocolVersion,
                StringFormatter.Format(
                    isClientSide
                        ? "Server is trying to use {0} protocol that is not enabled at the client."
                        : "Client is trying to use a version of TLS/SSL protocol that is not enabled at the server.",
                    new object[] { TlsHelpers.GetProtocolDisplayName(requestedVersion) }),
                downgrade);
        }

        // Copies the TLS 1.3 core's settings to the TLS 1.2 core before the TLS 1.3 core is
        // closed.
        SwitchCore(tlsRefactored12SocketCore);
        previousCore.Close();

        string requestedVersionName = TlsCipher.qlt(TlsVersionExtensions.ToTlsProtocol(downgrade.ProtocolState));
        // Logs the preferred version (TLS 1.3), the peer side (server or client) and the version
        // that peer asked for.
        LogHelper.Write(tlsLogWriter, LogLevel.Info, "TLS", "Preferred TLS version: {0}, {1} is asking for {2}.", new object[] { preferredVersionName, isClientSide ? "server" : "client", requestedVersionName });

        // Passes the raw ClientHello and the data already received to the new core's parameters
        // for use in the retried handshake.
        currentRefactoredSocket.vgv.iwr = new ClientHelloBuffers(downgrade.ClientHelloRawData, downgrade.ReplayReceivedData);
    }

    private void CreateTls12Core()
    {
        // Like the constructor, the new core is built over the control endpoint and the shared
        // transport. It then copies its settings from the current core.
        tlsRefactored12SocketCore = new Tls12Core(controlSocket) { cvx = this };
        tlsRefactored12SocketCore.ifk(streamBasedTransport);
        CopySettingsTo(tlsRefactored12SocketCore);

        // Handlers subscribed before this core existed are attached now, so DebugMessage reaches
        // the new core.
        if (debugHandlers.Count > 0)
            EnumerableExtensions.ForEach<EventHandler<TlsDebugEventArgs>>(debugHandlers, AddTls12CoreDebugHandler);
    }

    private void CreateClassicCore()
    {
        tlsRefactoredSocket = new ClassicTlsCore(controlSocket) { vgc = this };
        tlsRefactoredSocket.blh(streamBasedTransport);
        // The classic core gets the asyncCallsInProcess latch here as well, matching the
        // constructor.
        tlsRefactoredSocket.bli(asyncCallsInProcess);
        CopySettingsTo(tlsRefactoredSocket);

        if (debugHandlers.Count > 0)
            EnumerableExtensions.ForEach<EventHandler<TlsDebugEventArgs>>(debugHandlers, AddClassicCoreDebugHandler);
    }

    internal static TlsSocket Wrap(Endpoint socket)
    {
        if (socket == null)
            throw new ArgumentNullException("socket");

        // Wrap always starts with the classic core and the default handshake layer.
        return new TlsSocket(socket, false, TlsHandshakeLayer.Default);
    }

    private static readonly ISocketFactory TlsBaseSocketFactory = new DefaultSocketFactory();

    private void AddTls12CoreDebugHandler(EventHandler<TlsDebugEventArgs> handler) => AddDebugHandler(tlsRefactored12SocketCore, handler);

    private void AddClassicCoreDebugHandler(EventHandler<TlsDebugEventArgs> handler) => AddDebugHandler(tlsRefactoredSocket, handler);

    private class DefaultSocketFactory : ISocketFactory
    {
        public Endpoint CreateSocket()
        {
            // Each call builds a new TlsSocket through the parameterless constructor, which wraps
            // a new xdp.
            return new TlsSocket();
        }
    }
}
