/*
 * Runs one SSH transport session over a socket for either endpoint role. It exchanges version
 * lines, negotiates algorithms and keys, passes authentication packets to an authenticator, and
 * then dispatches the remaining packets to a service. Receiving is a chain of asynchronous reads:
 * ReceiveData asks for a byte count, and OnDataReceived or ProcessQueued then calls
 * ProcessReceivedData. That method frames one packet, routes it through ProcessPacket and asks for
 * the next header. Outgoing packets go through SendPacket, which encrypts them under syncRoot and
 * holds high-level packets back while a rekey runs. A 20-second timer enforces the handshake,
 * authentication and inactivity deadlines, starts automatic rekeys and sends keep-alives; Start
 * must be called once, and every close path ends in OnClosed or Dispose.
 */
using Rebex;
using Rebex.Net.Protocols.Ssh.Packets;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SshCipher = Rebex.Net.SshCipher;

/// <summary>
/// Abstract base for both roles; subclasses supply the negotiator and the authenticator through the
/// factory methods, while framing, state tracking and timing live here.
/// </summary>
internal abstract class ConnectionContext : SessionTransport, IDisposable
{
    #region nested types

    /// <summary>
    /// Internal transport phase that decides which packets may be sent or processed; it is separate
    /// from the global SessionState exposed as Status. It moves Created, then ReceivingVersion in
    /// Start, then Negotiating once a valid version line arrives, then Secure after the first
    /// NEWKEYS, then Closing on a peer DISCONNECT, then Closed.
    /// </summary>
    internal enum SessionState
    {
        Created,
        ReceivingVersion,
        Negotiating,
        Secure,
        Closing,
        Closed,
    }

    #endregion

    #region abstract methods

    /// <summary>
    /// Called by BeginKeyExchange for every negotiation, rekeys included; the returned object
    /// builds the local KEXINIT and receives packet types 30–49 and NEWKEYS until
    /// CompleteKeyExchange drops it.
    /// </summary>
    internal abstract KeyExchangeSession CreateNegotiator();

    internal abstract KeyExchangeBase CreateKeyExchange(string keyExchangeAlgorithm, string hostKeyAlgorithm);

    /// <summary>
    /// Called on the server when the client asks for the user authentication service, and on the
    /// client right after the first key exchange; the result handles packet types 50–79 until it
    /// reports completion.
    /// </summary>
    internal abstract UserAuthenticator CreateAuthentication();

    #endregion

    /// <summary>
    /// Level passed when dumping raw received packet bytes; the dump is written only when the
    /// writer's level is below Verbose.
    /// </summary>
    private const LogLevel PacketDataLevel = (LogLevel)0;

    /// <summary>
    /// Guards state changes and the send path; SendPacket encrypts and writes while holding it, so
    /// the order of encryption and the order on the socket stay the same.
    /// </summary>
    private readonly object syncRoot;

    private readonly AsyncSocketReceiver transport;

    private readonly Type logSourceType;

    private readonly int logSourceId;

    private readonly EndpointRole role;

    /// <summary>
    /// Created disabled in the constructor; Start arms it to fire every 20 seconds, and OnTimer
    /// then runs on a timer thread.
    /// </summary>
    private readonly Timer timer;

    private readonly int id;

    private SshCipher cipher;

    private readonly DateTime created;

    private readonly EndPoint localEndPoint;

    private readonly EndPoint remoteEndPoint;

    /// <summary>
    /// Set by ProcessPacket only while it dispatches a packet; SendPacket compares it with the
    /// calling thread to decide whether to log a send error itself or leave it to the processing
    /// path.
    /// </summary>
    private Thread processingThread;

    /// <summary>
    /// Length of the packet being assembled, decoded from its first block; zero means the next
    /// bytes to decode are a new packet header.
    /// </summary>
    private int pendingPacketLength;

    /// <summary>
    /// Raw received bytes; Length marks the write end and Position the start of unread data.
    /// </summary>
    private readonly PacketWriter receiveBuffer;

    private CipherEngine inboundTransform;

    private readonly IgnorePacket ignorePacket;

    private readonly PacketWriter sendBuffer;

    /// <summary>
    /// Scratch output for outbound encryption; it is replaced only when smaller than packet length
    /// plus 8192, and reused otherwise.
    /// </summary>
    private byte[] encryptedBuffer;

    private CipherEngine outboundTransform;

    /// <summary>
    /// Read and written from the receive chain, the timer and callers of Stop or Dispose;
    /// transitions made during key exchange and close happen under syncRoot.
    /// </summary>
    private SessionState sessionState;

    private global::SessionState status;

    private string remoteSoftware;

    private string localVersion;

    /// <summary>
    /// Set for some remote software prefixes; while true, SendPacket no longer holds back
    /// high-level packets during a rekey.
    /// </summary>
    private bool cannotReceiveDuringRekey;

    /// <summary>
    /// Set for some remote software prefixes; OnTimer then never starts a rekey on its own.
    /// </summary>
    private bool disableAutomaticRekey;

    /// <summary>
    /// Remote version line without its line ending, passed to NegotiateCipher together with the
    /// local one.
    /// </summary>
    private byte[] remoteVersionBytes;

    private byte[] localVersionBytes;

    /// <summary>
    /// Exchange hash of the first completed key exchange; later rekeys leave it unchanged.
    /// </summary>
    private byte[] sessionIdentifier;

    private KexInitPacket localKexInit;

    /// <summary>
    /// Non-null once the peer's KEXINIT for the running exchange has been read; a second one before
    /// CompleteKeyExchange is rejected.
    /// </summary>
    private KexInitPacket remoteKexInit;

    /// <summary>
    /// Non-null exactly while a negotiation runs: BeginKeyExchange sets it and CompleteKeyExchange
    /// clears it. Many checks key off this field.
    /// </summary>
    private KeyExchangeSession keyExchange;

    private UserAuthenticator authenticator;

    /// <summary>
    /// Created by the authenticator when authentication completes; once set, packets of type 80 and
    /// up go to it and OnTimer stops applying the authentication deadline.
    /// </summary>
    private MessageHandlerBase service;

    /// <summary>
    /// Environment.TickCount snapshots; OnTimer subtracts them as ints and divides by 1000 to get
    /// whole seconds, which stays correct across the counter's wraparound.
    /// </summary>
    private int lastKeyExchangeTicks;

    private int lastActivityTicks;

    private int lastDataTicks;

    /// <summary>
    /// Plaintext bytes sent, plus raw bytes received in Secure state, since a key exchange last
    /// started or finished; OnTimer compares this with RekeyByteLimit.
    /// </summary>
    private long bytesSinceKeyExchange;

    private ILogWriter log;

    private bool inactivityUsesLastReceive;

    /// <summary>
    /// Seconds; like the keep-alive, authentication and rekey intervals, any value below 10 turns
    /// the check off in OnTimer.
    /// </summary>
    private int inactivityTimeout;

    private int keepAliveInterval;

    private int authenticationTimeout;

    private int rekeyInterval;

    /// <summary>
    /// Byte threshold for automatic rekeying; zero or less turns it off.
    /// </summary>
    private long rekeyByteLimit;

    /// <summary>
    /// When true, SendVersion starts key exchange right after writing the version line instead of
    /// waiting for the remote version.
    /// </summary>
    private bool sendsVersionBanner;

    private object state;

    private bool isTerminated;

    public event EventHandler Initialized;

    public event EventHandler Authenticated;

    /// <summary>
    /// Raised by OnClosed on every close; the argument is null for a normal close and carries the
    /// exception otherwise.
    /// </summary>
    public event EventHandler<ValueEventArgs<Exception>> Error;

    /// <summary>
    /// Used only for log text; a type with no case, such as 200, yields "SSH_MSG_PACKET200".
    /// </summary>
    private static string GetPacketName(SshPacketType packetType)
    {
        switch (packetType)
        {
            case SshPacketType.SSH_MSG_DISCONNECT:
                return "SSH_MSG_DISCONNECT";
            case SshPacketType.SSH_MSG_IGNORE:
                return "SSH_MSG_IGNORE";
            case SshPacketType.SSH_MSG_UNIMPLEMENTED:
                return "SSH_MSG_UNIMPLEMENTED";
            case SshPacketType.SSH_MSG_DEBUG:
                return "SSH_MSG_DEBUG";
            case SshPacketType.SSH_MSG_SERVICE_REQUEST:
                return "SSH_MSG_SERVICE_REQUEST";
            case SshPacketType.SSH_MSG_SERVICE_ACCEPT:
                return "SSH_MSG_SERVICE_ACCEPT";
            case SshPacketType.SSH_MSG_KEXINIT:
                return "SSH_MSG_KEXINIT";
            case SshPacketType.SSH_MSG_NEWKEYS:
                return "SSH_MSG_NEWKEYS";
            case SshPacketType.SSH_MSG_KEXDH_INIT:
                return "SSH_MSG_KEXDH_INIT";
            case SshPacketType.SSH_MSG_KEXDH_REPLY:
                return "SSH_MSG_KEXDH_REPLY";
            case SshPacketType.SSH_MSG_USERAUTH_REQUEST:
                return "SSH_MSG_USERAUTH_REQUEST";
            case SshPacketType.SSH_MSG_USERAUTH_FAILURE:
                return "SSH_MSG_USERAUTH_FAILURE";
            case SshPacketType.SSH_MSG_USERAUTH_SUCCESS:
                return "SSH_MSG_USERAUTH_SUCCESS";
            case SshPacketType.SSH_MSG_USERAUTH_BANNER:
                return "SSH_MSG_USERAUTH_BANNER";
            case SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE:
                return "SSH_MSG_USERAUTH_INFO_RESPONSE";
            case SshPacketType.SSH_MSG_GLOBAL_REQUEST:
                return "SSH_MSG_GLOBAL_REQUEST";
            case SshPacketType.SSH_MSG_REQUEST_SUCCESS:
                return "SSH_MSG_REQUEST_SUCCESS";
            case SshPacketType.SSH_MSG_REQUEST_FAILURE:
                return "SSH_MSG_REQUEST_FAILURE";
            case SshPacketType.SSH_MSG_CHANNEL_OPEN:
                return "SSH_MSG_CHANNEL_OPEN";
            case SshPacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION:
                return "SSH_MSG_CHANNEL_OPEN_CONFIRMATION";
            case SshPacketType.SSH_MSG_CHANNEL_OPEN_FAILURE:
                return "SSH_MSG_CHANNEL_OPEN_FAILURE";
            case SshPacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
                return "SSH_MSG_CHANNEL_WINDOW_ADJUST";
            case SshPacketType.SSH_MSG_CHANNEL_DATA:
                return "SSH_MSG_CHANNEL_DATA";
            case SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
                return "SSH_MSG_CHANNEL_EXTENDED_DATA";
            case SshPacketType.SSH_MSG_CHANNEL_EOF:
                return "SSH_MSG_CHANNEL_EOF";
            case SshPacketType.SSH_MSG_CHANNEL_CLOSE:
                return "SSH_MSG_CHANNEL_CLOSE";
            case SshPacketType.SSH_MSG_CHANNEL_REQUEST:
                return "SSH_MSG_CHANNEL_REQUEST";
            case SshPacketType.SSH_MSG_CHANNEL_SUCCESS:
                return "SSH_MSG_CHANNEL_SUCCESS";
            case SshPacketType.SSH_MSG_CHANNEL_FAILURE:
                return "SSH_MSG_CHANNEL_FAILURE";
            default:
                return "SSH_MSG_PACKET" + (int)packetType;
        }
    }

    #region SessionTransport implementation

    internal AsyncSocketReceiver Transport
    {
        get
        {
            return transport;
        }
    }

    public int Id
    {
        get
        {
            return id;
        }
    }

    public SshCipher CurrentCipher
    {
        get
        {
            // Falls back to SshCipher.None until the peer's first KEXINIT has been negotiated, so
            // callers never get null.
            SshCipher sshCipher = cipher;
            if (sshCipher == null)
            {
                sshCipher = SshCipher.None;
            }
            return sshCipher;
        }
    }

    public object State
    {
        get
        {
            return state;
        }
        set
        {
            state = value;
        }
    }

    public string Name
    {
        get
        {
            return remoteSoftware;
        }
    }

    public byte[] SessionIdentifier
    {
        get
        {
            return sessionIdentifier;
        }
    }

    EndPoint SessionTransport.RemoteEndPoint
    {
        get
        {
            return remoteEndPoint;
        }
    }

    PacketHandler[] SessionTransport.GetChannels()
    {
        // Returns an empty array before authentication has produced a service.
        if (service == null) return new PacketHandler[0];
        return service.GetHandlers();
    }

    object SessionTransport.Owner
    {
        get
        {
            // An owner is available only when the current service is a ConnectionService;
            // otherwise the result is null.
            ConnectionService connectionService = service as ConnectionService;
            if (connectionService == null)
            {
                return null;
            }
            return connectionService.GetOwner();
        }
    }

    global::SessionState SessionTransport.Status
    {
        get
        {
            return status;
        }
    }

    DateTime SessionTransport.Created
    {
        get
        {
            return created;
        }
    }

    public ILogWriter Log
    {
        get
        {
            return log;
        }
        set
        {
            log = value;
        }
    }

    public int InactivityTimeout
    {
        get
        {
            return inactivityTimeout;
        }
        set
        {
            inactivityTimeout = value;
        }
    }

    public bool InactivityUsesLastReceive
    {
        get
        {
            return inactivityUsesLastReceive;
        }
        set
        {
            inactivityUsesLastReceive = value;
        }
    }

    public int KeepAliveInterval
    {
        get
        {
            return keepAliveInterval;
        }
        set
        {
            keepAliveInterval = value;
        }
    }

    public int AuthenticationTimeout
    {
        get
        {
            return authenticationTimeout;
        }
        set
        {
            authenticationTimeout = value;
        }
    }

    public int RekeyInterval
    {
        get
        {
            return rekeyInterval;
        }
        set
        {
            rekeyInterval = value;
        }
    }

    public long RekeyByteLimit
    {
        get
        {
            return rekeyByteLimit;
        }
        set
        {
            rekeyByteLimit = value;
        }
    }

    public bool SendsVersionBanner
    {
        get
        {
            return sendsVersionBanner;
        }
        set
        {
            sendsVersionBanner = value;
        }
    }

    public string LocalVersion
    {
        get
        {
            return localVersion;
        }
        set
        {
            localVersion = value;
        }
    }

    public bool IsTerminated
    {
        get
        {
            return isTerminated;
        }
        set
        {
            isTerminated = value;
        }
    }

    public void LogMessage(LogLevel level, string message)
    {
        if (log == null) return;
        // Messages below the writer's level are dropped; each written message is prefixed with the
        // session id.
        if (level < log.Level) return;
        log.Write(level, logSourceType, logSourceId, "SSH", StringFormatter.Format("Session {0}: {1}", new object[] { id, message }));
    }

    public void LogFormat(LogLevel level, string format, params object[] args)
    {
        if (log == null) return;
        // The level is checked before formatting so that disabled levels cost no string building.
        if (level < log.Level) return;
        LogMessage(level, StringFormatter.FormatMessage(format, args));
    }

    #endregion

    /// <summary>
    /// Accepts only the Server and Client roles and throws before setting anything for other
    /// values. Both directions start with plain transforms, so the version line and the first
    /// KEXINIT travel unencrypted. The timer is created with a due time of -1, so it stays idle
    /// until Start, and the creation time is kept in UTC.
    /// </summary>
    internal ConnectionContext(Socket socket, Type sourceType, int sourceId, int sessionId, EndpointRole kind)
    {
        if (socket == null) throw new ArgumentNullException("socket");
        switch (kind)
        {
            case EndpointRole.Server:
            case EndpointRole.Client:
                syncRoot = new object();
                receiveBuffer = new PacketWriter();
                sendBuffer = new PacketWriter();
                ignorePacket = new IgnorePacket((byte[])null);
                sessionState = SessionState.Created;
                transport = new AsyncSocketReceiver(socket);
                logSourceType = sourceType;
                logSourceId = sourceId;
                role = kind;
                timer = new Timer(OnTimer, null, -1, 20000);
                id = sessionId;
                created = DateTime.Now.ToUniversalTime();
                outboundTransform = new PlainPacketTransform();
                inboundTransform = new PlainPacketTransform();
                status = global::SessionState.State1;
                encryptedBuffer = new byte[0];
                lastActivityTicks = lastDataTicks = System.Environment.TickCount;
                localEndPoint = transport.LocalEndPoint;
                remoteEndPoint = transport.RemoteEndPoint;
                return;
            default:
                throw new ArgumentOutOfRangeException("kind");
        }
    }

    internal void SetOutboundTransform(CipherEngine transform)
    {
        // Every later SendPacket encrypts with this transform; SendPacket reads it inside the
        // syncRoot lock.
        outboundTransform = transform;
    }

    internal CipherEngine OutboundTransform
    {
        get
        {
            return outboundTransform;
        }
    }

    internal void SetInboundTransform(CipherEngine transform)
    {
        // Used by ProcessReceivedData for the next header it decodes; a packet already half
        // decoded keeps its pendingPacketLength.
        inboundTransform = transform;
    }

    internal CipherEngine InboundTransform
    {
        get
        {
            return inboundTransform;
        }
    }

    /// <summary>
    /// Serialises, encrypts and writes one packet under syncRoot, then logs it at Verbose. In
    /// Closing state only DISCONNECT may pass, and in Closed state every packet is dropped with a
    /// debug log. onSent runs inside the lock right after the socket write.
    /// </summary>
    internal void SendPacket(SshPacket packet, Action onSent = null)
    {
        try
        {
            SshPacketType packetType = packet.PacketType;
            int length = 0;

            for (int i = 0; ; i++)
            {
                // Retry pass: the first wait is logged, and each wait sleeps 100 ms. Passes 1 to
                // 300 sleep, and pass 301 throws, so a sender gives up after about 30 seconds of
                // renegotiation.
                if (i > 0)
                {
                    if (i == 1) LogMessage(LogLevel.Debug, "Pausing data transmission due to renegotiation.");
                    else if (i > 300) throw new SshException2(false, DisconnectReason.Code11, "Renegotiation took too long.");

                    Thread.Sleep(100);
                }

                lock (syncRoot)
                {
                    switch (sessionState)
                    {
                        case SessionState.Secure:
                            // During a rekey, packets of type SSH_MSG_USERAUTH_REQUEST and above
                            // wait; continue leaves the lock, so the receive chain can finish the
                            // exchange while this sender sleeps. Transport and key exchange
                            // packets still go out.
                            if (!cannotReceiveDuringRekey && keyExchange != null && packetType >= SshPacketType.SSH_MSG_USERAUTH_REQUEST) continue;
                            break;

                        case SessionState.ReceivingVersion:
                        case SessionState.Negotiating:
                            // Before Secure, any packet at or above the authentication range is
                            // refused outright rather than delayed.
                            if (packetType >= SshPacketType.SSH_MSG_USERAUTH_REQUEST) throw new SshException2(false, DisconnectReason.Code11, "Cannot send high-level protocol packet over unsecure channel.");
                            break;

                        case SessionState.Closing:
                            // Closing allows only the DISCONNECT; anything else is handled like
                            // Closed.
                            if (packetType == SshPacketType.SSH_MSG_DISCONNECT) break;
                            goto case SessionState.Closed;

                        case SessionState.Closed:
                            LogFormat(LogLevel.Debug, "Ignoring outgoing packet {0}.", GetPacketName(packetType));
                            return;

                        // Reached in Created state, before Start has run.
                        default:
                            throw new SshException2(false, DisconnectReason.Code11, "Cannot send packet over channel in invalid state.");
                    }

                    int tickCount = System.Environment.TickCount;

                    sendBuffer.Clear();
                    ((IPacketHandler)packet).WriteTo(sendBuffer);
                    length = sendBuffer.Length;
                    // The plaintext limit is checked after serialisation: 35000 bytes or more
                    // throws and nothing is sent.
                    if (length >= 35000) throw new SshException2(false, DisconnectReason.Code11, "Outgoing packet is too long.");

                    // The 8192 bytes of headroom leave space for whatever the transform adds
                    // beyond the plaintext length.
                    if (encryptedBuffer.Length < length + 8192) encryptedBuffer = new byte[length + 8192];
                    int count = outboundTransform.Encrypt(sendBuffer.GetBuffer(), length, encryptedBuffer);

                    transport.Send(encryptedBuffer, 0, count);
                    // Counts the plaintext length, not the encrypted count, toward the rekey byte
                    // limit.
                    bytesSinceKeyExchange += length;
                    lastActivityTicks = tickCount;
                    // After a DISCONNECT, the send side of the socket is shut down so nothing else
                    // can follow it.
                    if (packetType == SshPacketType.SSH_MSG_DISCONNECT) transport.Shutdown(SocketShutdown.Send);
                    if (onSent != null) onSent();
                }
                break;
            }

            if (log == null || log.Level > LogLevel.Verbose) return;

            LogFormat(LogLevel.Verbose, "Sent packet {0} ({1} bytes).", GetPacketName(packetType), length);
        }
        catch (SshException2 ex)
        {
            if (processingThread != Thread.CurrentThread) LogFormat(LogLevel.Error, "Error while sending packet: {0}", ex);
            throw new SshException2(ex);
        }
        catch (SocketException ex)
        {
            if (processingThread != Thread.CurrentThread)
            {
                // Off the processing thread, code 10053 is logged at Info with its message and any
                // other code is logged at Error.
                if (Defaults2.GetErrorCode(ex) == 10053) LogMessage(LogLevel.Info, ex.Message);
                else LogFormat(LogLevel.Error, "Error while sending packet data: {0}", ex);

                // When the packet reports no send failure, a send failure off the processing
                // thread is logged and then dropped.
                if (!packet.ReportsSendFailure) return;
                throw new SshException2(false, DisconnectReason.Code10, "Error while sending packet data.");
            }
            // On the processing thread the socket error is rethrown unchanged, and ProcessPacket's
            // handler wraps it.
            throw;
        }
        catch (Exception ex2)
        {
            if (processingThread != Thread.CurrentThread)
            {
                // A disposed socket during a send is ignored silently for packets that do not
                // report send failures.
                if (!packet.ReportsSendFailure && ex2 is ObjectDisposedException) return;
                LogFormat(LogLevel.Error, "Error while sending packet: {0}", ex2);
            }
            throw new SshException2(false, DisconnectReason.Code11, "Error while sending packet.", ex2);
        }
    }

    private void SendVersion()
    {
        // Falls back to the provider's default string when LocalVersion is null. The stored bytes
        // omit CR LF, because they feed the exchange hash, while the wire copy includes them.
        string version = localVersion ?? AlgorithmProvider.GetVersionString();
        LogFormat(LogLevel.Debug, "Local SSH version: {0}", version);
        localVersionBytes = Encoding.UTF8.GetBytes(version);
        byte[] data = Encoding.UTF8.GetBytes(version + "\r\n");
        // Written straight to the socket because the version line is not a packet and no transform
        // applies to it.
        transport.Send(data, 0, data.Length);
        if (sendsVersionBanner)
        {
            BeginKeyExchange();
        }
    }

    /// <summary>
    /// Makes sure at least requiredBytes unread bytes are buffered, then continues processing. If
    /// they are already present, it queues ProcessQueued on the thread pool instead of recursing.
    /// Otherwise it compacts the buffer and starts an asynchronous read into the free space after
    /// the write end.
    /// </summary>
    private void ReceiveData(int requiredBytes)
    {
        int writeOffset = receiveBuffer.Length;
        int readOffset = receiveBuffer.Position;

        if (writeOffset - readOffset < requiredBytes)
        {
            if (readOffset > 0)
            {
                // If everything has been consumed, the buffer is reset to empty; otherwise the
                // consumed prefix is discarded only after the read offset passes 36000. For
                // example, Length 40000 and Position 38000 leave 2000 unread bytes at offset 0.
                if (writeOffset == readOffset)
                {
                    receiveBuffer.Clear();
                    writeOffset = 0;
                    readOffset = 0;
                }
                else if (readOffset > 36000)
                {
                    receiveBuffer.Discard(readOffset);
                    writeOffset = receiveBuffer.Length;
                    readOffset = 0;
                }
            }
            // Capacity is set from the read offset, so the unread bytes plus the requested count
            // always fit.
            receiveBuffer.EnsureCapacity(readOffset + requiredBytes);

            byte[] buffer = receiveBuffer.GetBuffer();
            // The lambda captures the offsets as they are now; OnDataReceived adds the received
            // count to writeOffset to set the new Length.
            transport.ReceiveAsync(buffer, writeOffset, buffer.Length - writeOffset, (error, bytesReceived) => OnDataReceived(readOffset, writeOffset, requiredBytes, bytesReceived, error));
        }
        else
        {
            ThreadPoolHelper.QueueSafe(ProcessQueued);
        }
    }

    /// <summary>
    /// Completion of one asynchronous read. The listed socket error codes count as ordinary closes:
    /// they are logged at Info and closed with a null error. Any other error is thrown and reaches
    /// OnProcessingError. A zero-byte read means the peer closed the connection.
    /// </summary>
    private void OnDataReceived(int readOffset, int writeOffset, int requiredBytes, int bytesReceived, SocketException error)
    {
        try
        {
            if (error != null)
            {
                int code = Defaults2.GetErrorCode(error);
                string msg;
                switch (code)
                {
                    case 10004:
                        msg = "Connection terminated.";
                        break;
                    case 995:
                    case 10053:
                        msg = "Connection aborted.";
                        break;
                    case 10054:
                        msg = "Connection reset by peer.";
                        break;
                    case 10058:
                        msg = "Connection already closed.";
                        break;
                    case 10060:
                        msg = "Connection timed out.";
                        break;
                    default:
                        throw error;
                }
                LogMessage(LogLevel.Info, msg);
                OnClosed(null);
            }
            else
            {
                if (bytesReceived == 0)
                {
                    LogMessage(LogLevel.Info, "Connection closed by the remote host.");
                    OnClosed(null);
                }
                else
                {
                    // Counts received bytes only once Secure, so handshake traffic before the
                    // first key exchange does not count toward RekeyByteLimit.
                    if (sessionState == SessionState.Secure) bytesSinceKeyExchange += bytesReceived;
                    writeOffset += bytesReceived;
                    receiveBuffer.Length = writeOffset;
                    // If the read was short, another read is started with the same requirement,
                    // and ReceiveData recomputes the offsets from the buffer.
                    if (writeOffset - readOffset < requiredBytes)
                    {
                        ReceiveData(requiredBytes);
                        return;
                    }
                    ProcessReceivedData();
                }
            }
        }
        catch (Exception ex2)
        {
            OnProcessingError(ex2);
        }
    }

    /// <summary>
    /// Thread-pool entry point for data that was already buffered; its failures take the same close
    /// path as read failures.
    /// </summary>
    private void ProcessQueued(object queueState)
    {
        try
        {
            ProcessReceivedData();
        }
        catch (Exception ex)
        {
            OnProcessingError(ex);
        }
    }

    private void OnProcessingError(Exception error)
    {
        // Logging runs inside its own try, so a failing log writer cannot prevent the close. A
        // fatal SshException2 is logged only as its message at Info; any other error is logged in
        // full at Error.
        try
        {
            SshException2 ex = error as SshException2;
            if (ex == null)
            {
                LogFormat(LogLevel.Error, "Error while processing packet: {0}", error);
            }
            else
            {
                if (ex.IsFatal)
                    LogMessage(LogLevel.Info, error.Message);
                else
                    LogFormat(LogLevel.Error, "{0} Error: {1}", error.Message, error);
            }
        }
        catch
        {
        }
        OnClosed(error);
    }

    /// <summary>
    /// Looks for the first LF in the buffer. Lines of three bytes or fewer, or lines not starting
    /// with "SSH-", are discarded, so the peer may send other lines before its version. Without an
    /// LF, it asks for one byte more than is buffered.
    /// </summary>
    private void ProcessVersionLine()
    {
        int lineEnd;
        bool found = false;
        for (lineEnd = 0; lineEnd < receiveBuffer.Length; lineEnd++)
        {
            if (receiveBuffer[lineEnd] == 10)
            {
                found = true;
                break;
            }
        }
        if (!found)
        {
            ReceiveData(receiveBuffer.Length + 1);
            return;
        }

        string text = null;
        byte[] versionBytes = null;
        found = false;
        if (lineEnd > 3)
        {
            int length = lineEnd;
            // A trailing CR is excluded from the version bytes. For "SSH-2.0-Foo\r\n" the LF is at
            // 12 and length becomes 11; the Skip of 12+1-11 = 2 then consumes CR LF.
            if (receiveBuffer[length - 1] == 13) length--;
            versionBytes = receiveBuffer.ReadBytes(length);
            text = TextEncodings.GetString(Encoding.UTF8, versionBytes, 0, length);
            if (text.StartsWith("SSH-"))
            {
                receiveBuffer.Skip(lineEnd + 1 - length);
                found = true;
            }
        }
        if (!found)
        {
            receiveBuffer.Discard(lineEnd + 1);
            ReceiveData(receiveBuffer.Length + 1);
            return;
        }

        remoteVersionBytes = versionBytes;
        LogFormat(LogLevel.Debug, "Remote SSH version: {0}", text);
        // Negotiating is set before the version check, so a disconnect caused by an unsupported
        // version is sent as a DISCONNECT packet.
        sessionState = SessionState.Negotiating;
        if (!text.StartsWith("SSH-1.99") && !text.StartsWith("SSH-2.")) throw new SshException2(true, DisconnectReason.Code8, "Unsupported protocol version.");

        // Software name starts after the second dash: in "SSH-2.0-Foo" the dash is at 7 and start
        // is 8, giving "Foo". With no second dash, IndexOf returns -1 and start becomes 0, which
        // is rejected.
        int start = text.IndexOf('-', 4) + 1;
        if (start < 4 || start >= text.Length) throw new SshException2(true, DisconnectReason.Code2, "Invalid welcome message.");

        remoteSoftware = text.Substring(start);
        if (remoteSoftware.Length == 0) throw new SshException2(true, DisconnectReason.Code2, "Invalid welcome message.");
        // Some remote software prefixes switch on one of the two compatibility flags that
        // SendPacket and OnTimer read.
        if (remoteSoftware.StartsWith("JSCH-0.1.", StringComparison.Ordinal) || remoteSoftware.StartsWith("Renci.SshNet.SshClient.0.0.1", StringComparison.Ordinal))
        {
            LogMessage(LogLevel.Debug, "Client is unable to receive data during renegotiation.");
            cannotReceiveDuringRekey = true;
        }
        else if (remoteSoftware.StartsWith("OpenSSH_4.", StringComparison.Ordinal) || remoteSoftware.StartsWith("OpenSSH_5.", StringComparison.Ordinal) || remoteSoftware.StartsWith("Sun_SSH_1.", StringComparison.Ordinal))
        {
            disableAutomaticRekey = true;
        }

        // Does nothing if SendVersion already began the exchange; it then asks for one block,
        // PaddingSize bytes, so ProcessReceivedData can decode the first packet length.
        BeginKeyExchange();
        ReceiveData(inboundTransform.PaddingSize);
    }

    /// <summary>
    /// Valid only once, from Created. It sends the version, arms the timer with a first tick at 20
    /// seconds, and starts by reading one byte. On any failure it marks the session closed, closes
    /// the socket and disposes the timer. A SocketException is rethrown as is; any other error is
    /// wrapped.
    /// </summary>
    public void Start()
    {
        lock (syncRoot)
        {
            if (sessionState != SessionState.Created) throw new InvalidOperationException("Session has already been started.");
        }
        try
        {
            sessionState = SessionState.ReceivingVersion;
            SendVersion();
            timer.Change(20000, 20000);
            ReceiveData(1);
        }
        catch (Exception ex)
        {
            status = global::SessionState.State0;
            sessionState = SessionState.Closed;
            transport.Close();
            timer.Dispose();
            if (ex is SocketException) throw;
            throw new SshException2(false, DisconnectReason.Code11, "Session initialization failure.", ex);
        }
    }

    /// <summary>
    /// Frames packets in two phases. First it decodes the first PaddingSize bytes to learn the
    /// packet length, which must lie between PaddingSize and 131072. Then it waits until that many
    /// bytes are buffered before decoding the whole packet.
    /// </summary>
    private void ProcessReceivedData()
    {
        switch (sessionState)
        {
            case SessionState.ReceivingVersion:
                ProcessVersionLine();
                return;
            // When Closed, it logs and stops the read chain by not requesting more data.
            case SessionState.Closed:
                LogMessage(LogLevel.Info, "Session closed.");
                return;
        }

        byte[] buffer = receiveBuffer.GetBuffer();
        int offset = receiveBuffer.Position;
        // The length is kept across reads, so a header is decoded only once even when the body
        // arrives over several reads.
        if (pendingPacketLength == 0)
        {
            int decoded = inboundTransform.Decode(buffer, offset, inboundTransform.PaddingSize);
            pendingPacketLength = inboundTransform.DecodeInto(buffer, offset, decoded);
            if (pendingPacketLength > 131072) throw new SshException2(true, DisconnectReason.Code2, StringFormatter.Format("Packet is too long ({0} bytes).", new object[] { pendingPacketLength }));
            if (pendingPacketLength < inboundTransform.PaddingSize) throw new SshException2(true, DisconnectReason.Code2, StringFormatter.Format("Packet is too short ({0} bytes).", new object[] { pendingPacketLength }));
        }
        if (pendingPacketLength > receiveBuffer.Length - receiveBuffer.Position)
        {
            ReceiveData(pendingPacketLength);
            return;
        }

        int packetLength = inboundTransform.DecodeSegment(new ArraySegment<byte>(buffer, offset, pendingPacketLength), out byte[] packetData);
        // Sequence number of the packet just decoded, used when the reply is UNIMPLEMENTED.
        int sequenceNumber = inboundTransform.SequenceNumber;
        receiveBuffer.Skip(pendingPacketLength);
        bool keepReceiving = ProcessPacket(packetData, packetLength, sequenceNumber);
        pendingPacketLength = 0;
        // ProcessPacket returns false only after a peer DISCONNECT; the session then closes
        // without an error.
        if (!keepReceiving)
        {
            LogMessage(LogLevel.Info, "Connection close requested.");
            OnClosed(null);
            return;
        }
        // After a packet, the chain continues by asking for the next header block.
        ReceiveData(inboundTransform.PaddingSize);
    }

    /// <summary>
    /// Routes a packet by its type number divided by 10: 0–29 go to transport handling, 30–49 to
    /// the key exchange, 50–79 to the authenticator, and everything else to the service. For
    /// example, type 52 gives 5 and goes to the authenticator. Every exception is rewrapped with
    /// the packet name.
    /// </summary>
    private bool ProcessPacket(byte[] data, int length, int sequenceNumber)
    {
        int tickCount = System.Environment.TickCount;
        lastActivityTicks = tickCount;
        PacketWriter reader = new PacketWriter(data, length);
        SshPacketType packetType = (SshPacketType)reader.ReadByte();
        // The state is changed before dispatch, so anything sent while handling the DISCONNECT is
        // limited to another DISCONNECT.
        if (packetType == SshPacketType.SSH_MSG_DISCONNECT)
        {
            status = global::SessionState.State5;
            sessionState = SessionState.Closing;
        }
        else if (packetType == SshPacketType.SSH_MSG_CHANNEL_DATA || packetType == SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA)
        {
            // Only channel data updates lastDataTicks, which OnTimer uses when
            // InactivityUsesLastReceive is set.
            lastDataTicks = tickCount;
        }

        ILogWriter logWriter = log;
        if (logWriter != null && logWriter.Level <= LogLevel.Verbose)
        {
            LogFormat(LogLevel.Verbose, "Received packet {0} ({1} bytes).", GetPacketName(packetType), length);
            if (logWriter.Level < LogLevel.Verbose)
            {
                logWriter.Write(PacketDataLevel, logSourceType, logSourceId, "SSH", "Received packet data:", reader.GetBuffer(), 0, reader.Length);
            }
        }

        // Marks this thread so that SendPacket errors raised during dispatch are not logged twice.
        processingThread = Thread.CurrentThread;
        try
        {
            switch ((int)packetType / 10)
            {
                case 0:
                case 1:
                case 2:
                    return ProcessTransportPacket(packetType, reader, sequenceNumber);
                case 3:
                case 4:
                    if (keyExchange == null) throw new SshException2(true, DisconnectReason.Code2, "No negotiation in progress.");
                    keyExchange.ProcessPacket(packetType, reader);
                    return true;
                case 5:
                case 6:
                case 7:
                    if (authenticator == null) throw new SshException2(true, DisconnectReason.Code2, "No authentication in progress.");
                    // Authentication packets are refused while a rekey runs, because the
                    // authenticator and the negotiator must not interleave.
                    if (keyExchange != null) throw new SshException2(true, DisconnectReason.Code2, "Authentication protocol packet received while negotiation was in progress.");
                    // When TryAuthenticate returns false, authentication is done and the service
                    // takes over.
                    if (!authenticator.TryAuthenticate(packetType, reader)) CompleteAuthentication();
                    return true;
                default:
                    if (service == null)
                    {
                        // Before a service exists, a type number not defined in the enum gets an
                        // UNIMPLEMENTED reply, while a defined one is an error.
                        if (!Enum.IsDefined(typeof(SshPacketType), packetType))
                        {
                            SendPacket(new UnimplementedPacket2(sequenceNumber));
                            return true;
                        }
                        throw new SshException2(true, DisconnectReason.Code2, "Received packet " + (int)packetType + " but no service started yet.");
                    }
                    service.DispatchPacket(packetType, reader, sequenceNumber);
                    return true;
            }
        }
        catch (Exception ex)
        {
            string message = StringFormatter.Format("Error while processing packet {0}.", new object[] { GetPacketName(packetType) });
            SshException2 sshError = ex as SshException2;
            // Non-SshException2 errors become non-fatal ones with Code2. A retryable error is
            // copied unchanged, and any other keeps its code with the packet name prepended to its
            // message.
            if (sshError == null) throw new SshException2(false, DisconnectReason.Code2, message, ex);
            if (sshError.IsRetryable) throw new SshException2(sshError);
            throw new SshException2(false, sshError.ErrorCode, message + " " + sshError.Message, sshError);
        }
        finally
        {
            processingThread = null;
        }
    }

    private bool ProcessTransportPacket(SshPacketType packetType, PacketWriter reader, int sequenceNumber)
    {
        switch (packetType)
        {
            // Parses the peer's DISCONNECT, answers with its own DISCONNECT (allowed in Closing)
            // and disposes; socket errors from that reply are ignored. Returning false stops the
            // read chain.
            case SshPacketType.SSH_MSG_DISCONNECT:
                status = global::SessionState.State5;
                sessionState = SessionState.Closing;
                new DisconnectPacket(reader);
                try
                {
                    Disconnect("Disconnect requested by the remote side.", DisconnectReason.Code11);
                }
                catch (SocketException)
                {
                }
                return false;
            case SshPacketType.SSH_MSG_IGNORE:
                break;
            // A peer UNIMPLEMENTED is treated as an error that ends the session.
            case SshPacketType.SSH_MSG_UNIMPLEMENTED:
                {
                    new UnimplementedPacket2(reader);
                    throw new SshException2(false, DisconnectReason.Code11, "Not implemented by the remote end.");
                }
            case SshPacketType.SSH_MSG_DEBUG:
                new DebugPacket(reader);
                break;
            case SshPacketType.SSH_MSG_SERVICE_REQUEST:
                {
                    // Accepted only in Server role, only once Secure, only once per
                    // authentication, and only for "ssh-userauth"; the authenticator is created
                    // before the accept reply is sent.
                    if (role != EndpointRole.Server) throw new SshException2(true, DisconnectReason.Code2, "Only the client can initiate an authentication.");
                    if (sessionState != SessionState.Secure) throw new SshException2(true, DisconnectReason.Code11, "Authentication is only allowed over a secure channel.");
                    if (authenticator != null) throw new SshException2(true, DisconnectReason.Code2, "Authentication is already in progress.");
                    var request = new ServiceRequestPacket2(reader);
                    if ("ssh-userauth" != request.ServiceName) throw new SshException2(true, DisconnectReason.Code7, "Requested service not supported.");
                    LogMessage(LogLevel.Debug, "Performing authentication.");
                    authenticator = CreateAuthentication();
                    authenticator.Reset();
                    SendPacket(new ServiceAcceptPacket2(request.ServiceName));
                    break;
                }
            case SshPacketType.SSH_MSG_SERVICE_ACCEPT:
                {
                    if (authenticator == null) throw new SshException2(true, DisconnectReason.Code2, "No authentication in progress.");
                    authenticator.TryAuthenticate(packetType, reader);
                    break;
                }
            // The negotiator processes NEWKEYS first; CompleteKeyExchange then clears the exchange
            // and sets Secure.
            case SshPacketType.SSH_MSG_NEWKEYS:
                {
                    if (keyExchange == null) throw new SshException2(true, DisconnectReason.Code2, "No negotiation in progress.");
                    keyExchange.ProcessPacket(packetType, reader);
                    CompleteKeyExchange();
                    break;
                }
            case SshPacketType.SSH_MSG_KEXINIT:
                {
                    // Only one peer KEXINIT is allowed per exchange. NegotiateCipher starts the
                    // local side as well when the peer began a rekey, and the chosen cipher
                    // becomes CurrentCipher.
                    if (remoteKexInit != null) throw new SshException2(true, DisconnectReason.Code2, "Key exchange is already in progress.");

                    remoteKexInit = new KexInitPacket(reader);
                    cipher = NegotiateCipher();
                    break;
                }
            default:
                // Any other transport-range type gets UNIMPLEMENTED with the received sequence
                // number.
                SendPacket(new UnimplementedPacket2(sequenceNumber));
                break;
        }
        return true;
    }

    /// <summary>
    /// Does nothing while an exchange is running, so the timer, SendVersion and a peer KEXINIT can
    /// all call it. The lock keeps two callers from both sending a KEXINIT. The byte counter
    /// restarts when the local KEXINIT goes out.
    /// </summary>
    public void BeginKeyExchange()
    {
        lock (syncRoot)
        {
            if (keyExchange != null) return;

            LogMessage(LogLevel.Debug, "Performing algorithm negotiation and key exchange.");

            status = global::SessionState.State2;
            KeyExchangeSession negotiator = CreateNegotiator();
            localKexInit = negotiator.BuildProposal(remoteSoftware);
            SendPacket(localKexInit);
            bytesSinceKeyExchange = 0L;
            keyExchange = negotiator;
        }
    }

    /// <summary>
    /// Makes sure the local KEXINIT exists before the negotiator combines both proposals with both
    /// version lines.
    /// </summary>
    private SshCipher NegotiateCipher()
    {
        BeginKeyExchange();
        return keyExchange.NegotiateCipher(localVersionBytes, remoteVersionBytes, localKexInit, remoteKexInit);
    }

    /// <summary>
    /// The first exchange fixes sessionIdentifier. It then clears the negotiation state, sets
    /// Secure and restarts both rekey clocks. If a service already exists this was a rekey, and
    /// only the status changes. Otherwise Initialized is raised after each completed exchange, with
    /// handler errors logged and swallowed. A client without an authenticator then creates one,
    /// while the server waits for SERVICE_REQUEST.
    /// </summary>
    private void CompleteKeyExchange()
    {
        lock (syncRoot)
        {
            if (sessionIdentifier == null) sessionIdentifier = keyExchange.ExchangeHash;

            keyExchange = null;
            remoteKexInit = null;
            localKexInit = null;
            sessionState = SessionState.Secure;
            lastKeyExchangeTicks = System.Environment.TickCount;
            bytesSinceKeyExchange = 0L;
        }
        LogMessage(LogLevel.Debug, "Key exchange finished.");
        if (service != null)
        {
            status = global::SessionState.State4;
            return;
        }

        status = global::SessionState.State3;
        try
        {
            EventHandler eventHandler = Initialized;
            if (eventHandler != null)
                eventHandler(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            LogFormat(LogLevel.Error, "Error while raising 'Initialized' event: {0}", ex);
        }
        if (role != EndpointRole.Client || authenticator != null) return;
        authenticator = CreateAuthentication();
        authenticator.Reset();
    }

    /// <summary>
    /// Takes the banner and the new service from the authenticator and clears it under the lock, so
    /// later packets of types 50–79 are rejected. On the server the banner text is logged as the
    /// authenticated name. The service is initialised before Authenticated is raised, and handler
    /// errors are only logged.
    /// </summary>
    private void CompleteAuthentication()
    {
        string text;
        lock (syncRoot)
        {
            text = authenticator.Banner;
            service = authenticator.CreateRequest();
            authenticator = null;
        }
        if (role == EndpointRole.Server) LogFormat(LogLevel.Debug, "Authenticated as '{0}' for '{1}'.", text, service.Name);
        else LogFormat(LogLevel.Debug, "Authentication for '{0}' succeeded.", service.Name);
        status = global::SessionState.State4;
        service.Initialize(this);
        try
        {
            EventHandler eventHandler = Authenticated;
            if (eventHandler != null)
                eventHandler(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            LogFormat(LogLevel.Error, "Error while raising 'Authenticated' event: {0}", ex);
        }
    }

    /// <summary>
    /// Runs every 20 seconds; the first check that applies returns. The checks are 30 idle seconds
    /// while waiting for the version, 120 idle seconds during a key exchange, authenticationTimeout
    /// since the last exchange while no service exists, then inactivity, then rekey, then
    /// keep-alive. Because of the 20-second tick, deadlines fire on the first tick at or past them.
    /// </summary>
    private void OnTimer(object timerState)
    {
        int tickCount = System.Environment.TickCount;
        int idleSeconds = (tickCount - lastActivityTicks) / 1000;
        if (sessionState == SessionState.ReceivingVersion)
        {
            if (idleSeconds < 30) return;
            LogFormat(LogLevel.Info, "Session initialization timed out after {0} seconds of inactivity.", idleSeconds);
            Disconnect("Session initialization timed out.", DisconnectReason.Code11);
            return;
        }

        if (keyExchange != null)
        {
            if (idleSeconds >= 120)
            {
                LogFormat(LogLevel.Info, "Key exchange timed out after {0} seconds of inactivity.", idleSeconds);
                Disconnect("Key exchange timed out.", DisconnectReason.Code3);
            }
            return;
        }

        int sinceKeyExchange = (tickCount - lastKeyExchangeTicks) / 1000;
        if (service == null)
        {
            if (authenticationTimeout < 10 || sinceKeyExchange < authenticationTimeout) return;
            LogFormat(LogLevel.Info, "Closing session because of incomplete authentication after {0} seconds.", sinceKeyExchange);
            Disconnect("Closing session because of incomplete authentication.", DisconnectReason.Code11);
            return;
        }
        if (inactivityTimeout >= 10)
        {
            // With InactivityUsesLastReceive, only received channel data resets the clock;
            // otherwise any sent or received packet does.
            int idleTime = inactivityUsesLastReceive ? ((tickCount - lastDataTicks) / 1000) : idleSeconds;
            if (idleTime >= inactivityTimeout)
            {
                LogFormat(LogLevel.Info, "Closing session because of inactivity after {0} seconds.", idleSeconds);
                Disconnect("Closing session because of inactivity.", DisconnectReason.Code11);
                return;
            }
        }
        if (!disableAutomaticRekey)
        {
            // Starts a rekey when the interval has passed since the last exchange or the byte
            // limit is reached. For example, with RekeyInterval 3600 the rekey starts on the first
            // tick an hour after the previous exchange finished.
            if ((rekeyInterval >= 10 && sinceKeyExchange >= rekeyInterval) || (rekeyByteLimit > 0L && bytesSinceKeyExchange >= rekeyByteLimit))
            {
                BeginKeyExchange();
                return;
            }
        }
        if (keepAliveInterval < 10 || idleSeconds < keepAliveInterval) return;

        LogMessage(LogLevel.Debug, "Sending keep-alive packet.");
        // The keep-alive is an IGNORE with 4 random bytes, sent when nothing has been sent or
        // received for KeepAliveInterval seconds.
        SendPacket(new IgnorePacket(AlgorithmFeatures.GetRandomBytes(4)));
    }

    /// <summary>
    /// Sends whatever Disconnect allows for the current state, then disposes.
    /// </summary>
    public void Stop()
    {
        lock (syncRoot)
        {
            Disconnect("Session closed.", DisconnectReason.Code11);
        }
    }

    /// <summary>
    /// Marks the session closed and closes the socket under the lock; the service is reset after
    /// the lock is released.
    /// </summary>
    public void Dispose()
    {
        lock (syncRoot)
        {
            status = global::SessionState.State0;
            sessionState = SessionState.Closed;
            try
            {
                transport.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        if (service != null)
            service.Reset();
    }

    /// <summary>
    /// In Created state, the message is written as raw ASCII with no packet framing, and in
    /// ReceivingVersion nothing is sent. In Negotiating, Secure and Closing it sends a DISCONNECT
    /// packet. A disposed socket and code 10053 are only logged, while other socket codes are
    /// thrown to the caller as a new SocketException with the same code.
    /// </summary>
    private void Disconnect(string message, DisconnectReason reason)
    {
        if (sessionState != SessionState.Closed)
        {
            try
            {
                switch (sessionState)
                {
                    case SessionState.Created:
                        {
                            byte[] bytes = Encoding.ASCII.GetBytes(message);
                            transport.Send(bytes, 0, bytes.Length);
                            break;
                        }
                    case SessionState.Negotiating:
                    case SessionState.Secure:
                    case SessionState.Closing:
                        DisconnectPacket disconnectPacket = new DisconnectPacket(reason, message);
                        SendPacket(disconnectPacket);
                        break;
                }
            }
            catch (ObjectDisposedException)
            {
                LogMessage(LogLevel.Debug, "Disconnect message not sent, session already closed.");
            }
            catch (SocketException ex)
            {
                int num = Defaults2.GetErrorCode(ex);
                if (num != 10053) throw new SocketException(num);
                LogMessage(LogLevel.Debug, "Disconnect message not sent, session already closed.");
            }
        }
        Dispose();
    }

    /// <summary>
    /// Shared end of the receive side. A retryable SshException2 sends its own reason to the peer,
    /// other non-socket errors send a generic disconnect, and socket errors or normal closes send
    /// nothing. Each step has its own try so one failure cannot skip the rest, and the outer catch
    /// keeps anything from escaping into the socket callback or pool thread.
    /// </summary>
    private void OnClosed(Exception error)
    {
        try
        {
            SshException2 sshError = error as SshException2;
            try
            {
                if (error != null)
                {
                    if (sshError != null && sshError.IsRetryable)
                    {
                        Disconnect(sshError.Message, sshError.ErrorCode);
                    }
                    else if (!(error is SocketException))
                    {
                        Disconnect("Internal server error.", DisconnectReason.Code11);
                    }
                }
            }
            catch
            {
            }

            try
            {
                MessageHandlerBase currentService;
                // Closes the socket and disposes the timer under the lock; the service is reset
                // after the lock is released.
                lock (syncRoot)
                {
                    status = global::SessionState.State0;
                    sessionState = SessionState.Closed;
                    transport.Close();
                    timer.Dispose();
                    currentService = service;
                }
                if (currentService != null)
                    currentService.Reset();
            }
            catch (Exception ex2)
            {
                LogMessage(LogLevel.Error, ex2.Message);
            }

            try
            {
                // The Error event fires on every close, and a handler exception is only logged.
                EventHandler<ValueEventArgs<Exception>> eventHandler = Error;
                if (eventHandler != null)
                    eventHandler(this, new ValueEventArgs<Exception>(error));
            }
            catch (Exception ex3)
            {
                LogFormat(LogLevel.Error, "Error while raising 'Closed' event: {0}", ex3);
            }
        }
        catch
        {
        }
    }
}
