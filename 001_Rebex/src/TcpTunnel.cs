/*
 * Connects an SSH "direct-tcpip" channel to a TCP socket so that bytes flow both ways between the
 * SSH client and a remote server. DirectTcpipChannel picks the key exchange, authentication and
 * service objects for the session. SshException carries a recoverable flag, a disconnect flag and
 * a reason. TcpTunnel requires Initialize before Start2. Client data arrives through ForwardData
 * and is written to the socket synchronously. Server data is read asynchronously into one shared
 * buffer and handed to the channel, and any failure ends in CloseTunnel.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Rebex;

internal class DirectTcpipChannel : ChannelBase4
{
    /// <summary>
    /// Source of the algorithm provider used for key exchange and negotiation; it is also passed to
    /// the authentication handler.
    /// </summary>
    private readonly ConnectionProvider _provider;
    private int _channelId;
    private string _channelName;

    public int ChannelId
    {
        get => _channelId;
        set => _channelId = value;
    }

    public string ChannelName
    {
        get => _channelName;
        set => _channelName = value;
    }

    /// <summary>
    /// Throws ArgumentNullException when socket or provider is null.
    /// </summary>
    internal DirectTcpipChannel(Socket socket, Type protocolType, int objectId, int timeout, ConnectionProvider provider)
        : base(socket, protocolType, objectId, timeout, ChannelDefaults.Options)
    {
        if (socket == null)
            throw new ArgumentNullException("socket");
        if (provider == null)
            throw new ArgumentNullException("provider");
        _provider = provider;
    }

    internal override KeyExchanger CreateKeyExchange() => new KeyExchanger(_provider.GetAlgorithmProvider(), this, ChannelDefaults.Options);

    /// <summary>
    /// The host key signer is looked up first, so a missing key raises a non-recoverable
    /// SshException before the algorithm name is checked. Unknown names return null. Both
    /// curve25519 names build the same object. For fixed-group names the group number in the name
    /// is passed on: for example, "diffie-hellman-group14-sha1" passes 14. Group-exchange names use
    /// the overload without a group number.
    /// </summary>
    internal override KeyExchangeAlgorithm CreateNegotiator(string algorithm, string hostKeyAlgorithm)
    {
        AlgorithmProvider algorithms = _provider.GetAlgorithmProvider();
        AsymmetricKeyProvider serverKey = algorithms.CreateHostKeySigner(hostKeyAlgorithm);
        if (serverKey == null)
            throw new SshException(false, DisconnectReason.KeyExchangeFailed, "Server key not found.");

        switch (algorithm)
        {
            case "ecdh-sha2-nistp256":
                return new EcdhKeyExchange2(this, algorithms, serverKey, "1.2.840.10045.3.1.7", 256);
            case "ecdh-sha2-nistp384":
                return new EcdhKeyExchange2(this, algorithms, serverKey, "1.3.132.0.34", 384);
            case "ecdh-sha2-nistp521":
                return new EcdhKeyExchange2(this, algorithms, serverKey, "1.3.132.0.35", 521);
            case "curve25519-sha256":
            case "curve25519-sha256@libssh.org":
                return new EcdhKeyExchange2(this, algorithms, serverKey, "1.3.101.110", 256);
            case "diffie-hellman-group-exchange-sha256":
            case "diffie-hellman-group-exchange-sha1":
                return new DiffieHellmanKeyExchange2(this, algorithms, serverKey);
            case "diffie-hellman-group1-sha1":
                return new DiffieHellmanKeyExchange2(this, algorithms, serverKey, 2);
            case "diffie-hellman-group14-sha256":
            case "diffie-hellman-group14-sha1":
                return new DiffieHellmanKeyExchange2(this, algorithms, serverKey, 14);
            case "diffie-hellman-group15-sha512":
                return new DiffieHellmanKeyExchange2(this, algorithms, serverKey, 15);
            case "diffie-hellman-group16-sha512":
                return new DiffieHellmanKeyExchange2(this, algorithms, serverKey, 16);
            case "diffie-hellman-group17-sha512":
                return new DiffieHellmanKeyExchange2(this, algorithms, serverKey, 17);
            case "diffie-hellman-group18-sha512":
                return new DiffieHellmanKeyExchange2(this, algorithms, serverKey, 18);
            default:
                return null;
        }
    }

    internal override AuthHandlerBase CreateAuthenticator()
    {
        // The banner is whatever ChannelName holds, which is null unless it was assigned.
        UserAuthHandler handler = new UserAuthHandler(this, _provider, null);
        handler.SetBanner(_channelName);
        return handler;
    }

    internal KeyExchangeMethod CreateService(string serviceName, AuthToken token)
    {
        // Only "ssh-connection" is accepted; any other name throws a recoverable SshException with
        // ServiceNotAvailable.
        if (serviceName != "ssh-connection")
            throw new SshException(true, DisconnectReason.ServiceNotAvailable, "Service not supported by the server.");
        return new ChannelRequestHandler(token);
    }
}

internal class SshException : Exception
{
    private readonly bool _recoverable;
    private readonly bool _isDisconnect;
    private readonly DisconnectReason _reason;

    public bool Recoverable
    {
        get => _recoverable;
    }

    public bool IsDisconnect
    {
        get => _isDisconnect;
    }

    public DisconnectReason Reason
    {
        get => _reason;
    }

    /// <summary>
    /// Copies the recoverable flag, reason, message and disconnect flag from inner, and keeps inner
    /// as InnerException.
    /// </summary>
    public SshException(SshException inner)
        : this(inner._recoverable, inner._reason, inner.Message, inner)
    {
        _isDisconnect = inner.IsDisconnect;
    }

    public SshException(bool recoverable, DisconnectReason reason, string message)
        : this(recoverable, reason, message, null)
    {
    }

    /// <summary>
    /// Apart from the copy constructor, this is the only overload that sets the disconnect flag;
    /// the others leave it false.
    /// </summary>
    public SshException(bool recoverable, bool isDisconnect, DisconnectReason reason, string message)
        : this(recoverable, reason, message, null)
    {
        _isDisconnect = isDisconnect;
    }

    public SshException(bool recoverable, DisconnectReason reason, string message, Exception innerException)
        : base(message, innerException)
    {
        _recoverable = recoverable;
        _reason = reason;
    }
}

internal class TcpTunnel : Subsystem
{
    private readonly int _logId;
    private readonly ILogWriter _logWriter;
    private readonly object _syncRoot;
    private readonly Socket _socket;
    private IChannel _channel;
    /// <summary>
    /// Allocated in Initialize and reused for every receive. A new receive is posted only after the
    /// previous chunk has been fully passed to the channel, so unsent data is never overwritten.
    /// </summary>
    private byte[] _buffer;
    /// <summary>
    /// Volatile so that loops on other threads see a close without taking the lock; the lock in
    /// CloseTunnel makes the check-then-set atomic.
    /// </summary>
    private volatile bool _closed;

    public event EventHandler<ValueEventArgs<Exception>> Closed;

    public TcpTunnel(Socket socket, int logId, ILogWriter logWriter)
    {
        _logId = logId;
        _syncRoot = new object();
        _socket = socket;
        _logWriter = logWriter;
    }

    private void Log(LogLevel level, string format, params object[] args)
    {
        if (_logWriter == null)
            return;
        // Messages are written only when the writer's Level is at or below the requested level in
        // LogLevel's ordering.
        if (_logWriter.Level <= level)
            _logWriter.Write(level, typeof(TunnelingProtocol), _logId, "Tunnel", StringFormatter.Format(format, args));
    }

    int Subsystem.MaxPacketSize
    {
        get => 65536;
    }

    string Subsystem.ChannelType
    {
        get => "direct-tcpip";
    }

    void Subsystem.ShutdownSend()
    {
        try
        {
            // A half-close: the remote server sees end of stream while receiving from it
            // continues; a failure here closes the whole tunnel.
            _socket.Shutdown(SocketShutdown.Send);
            Log(LogLevel.Debug, "Tunnel closed by the client.");
        }
        catch (Exception ex)
        {
            CloseTunnel(ex);
        }
    }

    void Subsystem.Initialize(IChannel channel, string argument)
    {
        // A second Initialize call throws, so the channel and buffer are set only once.
        if (_channel != null)
            throw new InvalidOperationException("Already initialized.");
        _channel = channel;
        _buffer = new byte[65536];
        Log(LogLevel.Debug, "Tunnel initialized.");
    }

    void Subsystem.ForwardData(byte[] data, int offset, int count)
    {
        if (_closed)
            return;
        if (!_socket.Connected)
        {
            CloseTunnel(null);
            return;
        }
        if (count > 0)
            Log(LogLevel.Debug, "Passing {0} bytes of data from the client to the remote server.", count);

        try
        {
            // Socket.Send can send fewer bytes than asked. For example, count 1000 with a first
            // send of 600 moves offset forward by 600 and leaves 400 for the next pass.
            while (count > 0)
            {
                if (_closed)
                    return;
                int sent = _socket.Send(data, offset, count, SocketFlags.None);
                offset += sent;
                count -= sent;
                Log(LogLevel.Verbose, "{0} bytes of data sent from the client to the remote server.", sent);
            }
        }
        catch (Exception ex)
        {
            CloseTunnel(ex);
        }
    }

    void Subsystem.ReceiveData(string data, int offset, int count)
    {
    }

    void Subsystem.Close() => CloseTunnel(null);

    public void CloseTunnel(Exception error)
    {
        lock (_syncRoot)
        {
            // Only the first caller proceeds, so the socket and channel are closed and Closed is
            // raised at most once.
            if (_closed)
                return;
            _closed = true;
        }

        try
        {
            // Errors from closing the socket are ignored so that the channel is still closed.
            _socket.Close();
        }
        catch
        {
        }

        try
        {
            _channel.Close(null);
        }
        catch (Exception ex)
        {
            Log(LogLevel.Error, "Error when closing channel: {0}", ex);
        }

        // An ObjectDisposedException comes from using the socket after it was closed, so it is
        // reported to Closed as a normal close.
        if (error is ObjectDisposedException)
            error = null;

        Closed?.Invoke(this, new ValueEventArgs<Exception>(error));
        Log(LogLevel.Debug, "Shutting down tunnel.");
    }

    void Subsystem.Start2()
    {
        if (_channel == null)
            throw new InvalidOperationException("Not initialized.");
        Log(LogLevel.Debug, "Starting tunnel.");
        // Begins the receive cycle: each completed receive posts the next one through
        // BeginReceive.
        BeginReceive();
    }

    private void BeginReceive()
    {
        // No receive is posted on a closed tunnel or a disconnected socket; the latter closes the
        // tunnel.
        if (_closed)
            return;
        if (!_socket.Connected)
        {
            CloseTunnel(null);
            return;
        }

        try
        {
            _socket.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.None, OnReceived, null);
        }
        catch (Exception ex)
        {
            CloseTunnel(ex);
        }
    }

    /// <summary>
    /// Runs on the socket callback thread. Any error closes the tunnel with that exception.
    /// </summary>
    private void OnReceived(IAsyncResult asyncResult)
    {
        int received;
        try
        {
            received = _socket.EndReceive(asyncResult);
        }
        catch (Exception ex)
        {
            CloseTunnel(ex);
            return;
        }

        // Zero bytes means the remote server ended its side, so the tunnel closes without an
        // error.
        if (received == 0)
        {
            CloseTunnel(null);
            return;
        }

        Log(LogLevel.Debug, "Passing {0} bytes of data from the remote server to the client.", received);

        try
        {
            bool waiting = false;
            int waitStart = 0;
            int offset = 0;
            while (received > 0)
            {
                if (_closed)
                    return;

                // The channel may accept only part of the data, or none at all.
                int sent = _channel.RequestData(_buffer, offset, received);
                offset += sent;
                received -= sent;

                // A zero-byte result starts a wait timer, or continues one, and the call is
                // retried every millisecond. Any progress clears the timer. A stall longer than
                // 180000 ms throws, which closes the tunnel.
                if (sent == 0)
                {
                    if (waiting)
                    {
                        // The subtraction still gives the elapsed time after TickCount wraps
                        // around, because int arithmetic is unchecked by default.
                        if (Environment.TickCount - waitStart > 180000)
                            throw new TerminalException("Timed out while sending data.");
                    }
                    else
                    {
                        waitStart = Environment.TickCount;
                        waiting = true;
                    }
                    Thread.Sleep(1);
                }
                else
                {
                    waiting = false;
                    Log(LogLevel.Verbose, "{0} bytes of data sent from the remote server to the client.", sent);
                }
            }
        }
        catch (Exception ex)
        {
            CloseTunnel(ex);
            return;
        }

        // Posted only after the whole chunk has been passed on, so at most one receive is
        // outstanding.
        BeginReceive();
    }
}
