/*
 * Accepts TCP sockets for an SSH server, gives each one a connection ID in a locked table, and
 * starts an SSH transport whose algorithm and authentication callbacks go back to this host.
 * ServeCore reserves the ID, builds the transport, stores the ClientSession and starts it.
 * OnTransportErrorOccurred removes the entry when the transport closes. Channel requests are
 * routed to ServerProtocol modules registered by identifier. The nested AlgorithmProvider answers
 * key-exchange questions from the current AccessPolicy, the DH parameter cache and the server's
 * key list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Rebex;
using Rebex.Net;
using Certificate = Rebex.Security.Certificates.Certificate;
using KeyAlgorithm = Rebex.Security.Certificates.KeyAlgorithm;
using HashingAlgorithmId = Rebex.Security.Cryptography.HashingAlgorithmId;
using DiffieHellmanParameters = Rebex.Security.Cryptography.DiffieHellmanParameters;
using HashProvider = Rebex.Security.Cryptography.HashProvider;

internal class ServerSessionHost : SubsystemBase
{
    /// <summary>
    /// Guards _sessions and _idNext, which ServeCore, OnTransportErrorOccurred and GetConnections
    /// reach from different connections.
    /// </summary>
    private readonly object       _lock;
    private readonly SshServer    _node;
    /// <summary>
    /// Runtime type of the server, passed to every session log and error call as the source type.
    /// </summary>
    private readonly Type         _type;
    private readonly int          _serverId;
    /// <summary>
    /// Last connection ID handed out; it only grows inside the 20-bit mask applied in ServeCore,
    /// then wraps to zero.
    /// </summary>
    private          int          _idNext;
    private          AccessPolicy _algorithmPolicy;
    private          DiffieHellmanParameterCache _dhParameterCache;
    /// <summary>
    /// Keyed by connection ID; a null value marks an ID that is reserved while its transport is
    /// still being built.
    /// </summary>
    private readonly Dictionary<int, ClientSession>     _sessions;
    /// <summary>
    /// Shared by every transport this host creates, so each negotiation reads the host's current
    /// policy and keys.
    /// </summary>
    private readonly AlgorithmProvider                  _serverEnv;
    /// <summary>
    /// Maps a module's Identifier, such as the channel name a client requests, to the module that
    /// serves it.
    /// </summary>
    private readonly Dictionary<string, ServerProtocol> _boundProviders;

    public ServerSessionHost(SshServer node) : base(node)
    {
        _lock = new object();
        _node = node;
        _type = _node.GetType();
        _serverId = _node.ServerId;
        _sessions = new Dictionary<int, ClientSession>();
        _algorithmPolicy = new AccessPolicy();
        // Passes this host in so the provider reads ServerOptions and HostKeys at negotiation time
        // rather than copying them now.
        _serverEnv = new AlgorithmProvider(node, this);
        _boundProviders = new Dictionary<string, ServerProtocol>();
    }

    // overrides

    protected internal override void AddModule(ProtocolBase module)
    {
        ServerProtocol subsystem = module as ServerProtocol;

        // Only ServerProtocol modules can be looked up by identifier in OpenChannel, so any other
        // module type is refused before it reaches the base list.
        if (subsystem == null)
            throw new NotSupportedException("This module cannot be hosted as an SSH subsystem.");

        // Rejected before base.AddModule runs, so a duplicate identifier leaves neither collection
        // changed.
        if (_boundProviders.ContainsKey(subsystem.Identifier))
            throw new InvalidOperationException("Module of same kind is already bound.");

        _boundProviders.Add(subsystem.Identifier, subsystem);
        base.AddModule(module);
    }

    protected internal override bool RemoveModule(ProtocolBase module)
    {
        bool ret = base.RemoveModule(module);
        // The identifier is dropped only when the base list really held the module; the cast
        // relies on AddModule having admitted only ServerProtocol instances.
        if (ret) _boundProviders.Remove(((ServerProtocol)module).Identifier);
        return ret;
    }

    internal override Subsystem OpenChannel(ServerUser user, ClientSession session, string name, out string error)
    {
        // A channel request with no subsystem name is served by the module registered as "shell".
        if (name == null)
            name = "shell";

        Subsystem handler = null;
        // look for provider responsible for processing this request
        ServerProtocol provider;
        _boundProviders.TryGetValue(name, out provider);
        if (provider != null)
        {
            // we found one - initialize it
            SubsystemContext context = new SubsystemContext(_node, provider, this, session, user);

            _node.WriteSessionLogFormat(LogLevel.Debug, _type, session.SessionId, "Starting {0}({1}) subsystem.", new object[] { provider.GetType().Name, context.InstanceId });

            // The provider may refuse and set its own error text, which is kept below in place of
            // the generic message.
            handler = provider.TryCreateSubsystem(context, out error);
        }
        else
        {
            error = $"The '{name}' subsystem is not enabled.";
        }

        if (handler == null)
        {
            // Error text precedence: the provider's message if it gave one, else the not-enabled
            // message, else this generic one.
            if (error == null)
                error = $"Unable to initialize '{name}' subsystem.";

            _node.WriteSessionLogFormat(LogLevel.Debug, _type, session.SessionId, "Rejected '{0}' subsystem.", new object[] { name });
        }
        else
        {
            // On success the out error is cleared, even if the provider set one.
            error = null;
        }

        return handler;
    }

    internal override bool TryOpenChannel(ServerUser user, ClientSession session, string host, int port, Action<Subsystem> subsystemHandlerReady)
    {
        ServerProtocol provider;
        // Port forwarding is served only by a module registered under "tunneling" that is also a
        // TunnelingProtocol; any other module with that key is treated as absent.
        _boundProviders.TryGetValue("tunneling", out provider);
        TunnelingProtocol tunnel = provider as TunnelingProtocol;

        if (tunnel != null)
        {
            // No SubsystemContext is built for tunnels, so an instance ID is allocated directly to
            // keep log numbering consistent with OpenChannel.
            int instanceId = SubsystemContext.AllocateInstanceId();
            _node.WriteSessionLogFormat(LogLevel.Debug, _type, session.SessionId, "Starting {0}({1}) subsystem.", new object[] { provider.GetType().Name, instanceId });
            return TunnelRequestHandler.TryOpenTunnel(_node, user, session, instanceId, host, port, subsystemHandlerReady);
        }
        else
        {
            _node.WriteSessionLogFormat(LogLevel.Debug, _type, session.SessionId, "Rejected tunneling request to '{0}:{1}'. Tunneling not enabled.", new object[] { host, port });
            return false;
        }
    }

    internal override void RaiseDisposed()
    {
        // Every session still in the table gets AddReference before base disposal runs; the list
        // is a snapshot taken under the lock.
        foreach (var s in GetConnections())
            s.AddReference();
        base.RaiseDisposed();
    }

    protected internal override void ServeCore(Socket socket)
    {
        SessionCore   transport;
        ClientSession session;
        EndPoint      endPoint;
        int           connectionId = -1;

        try
        {
            // Read inside the try so that a failure here is logged and the socket closed like any
            // other setup error.
            endPoint = socket.RemoteEndPoint;
            _node.WriteLogFormat(LogLevel.Debug, "Accepted connection from {0}.", new object[] { endPoint });

            // check IP filters
            if (_node.RaiseEndPointValidating(endPoint) == false)
            {
                _node.WriteLogFormat(LogLevel.Debug, "Rejecting connection from {0}.", new object[] { endPoint });
                socket.Close();
                return;
            }

            // assign connection ID
            lock (_lock)
            {
                do
                {
                    // IDs stay in 0..0xFFFFF; from 0xFFFFF the next value is 0x100000 & 0xFFFFF =
                    // 0. IDs already present, including reserved null entries, are skipped.
                    _idNext = (_idNext + 1) & 0x0FFFFF;
                } while (_sessions.ContainsKey(_idNext));

                connectionId = _idNext;

                // A null placeholder claims the ID under the lock so a concurrent ServeCore cannot
                // take it before the session exists.
                _sessions.Add(connectionId, null);
            }

            // initialize transport
            transport = CreateClientTransport(socket, connectionId);
            if (transport == null)
                throw new NotSupportedException("Unsupported protocol.");

            // create a new session
            session = new ClientSession(transport);
            // assign session to transport
            transport.UserData = session;
            lock (_lock)
            {
                // From here GetConnections reports this session; before, the null entry kept it
                // out.
                _sessions[connectionId] = session;
            }
        }
        catch (Exception ex)
        {
            _node.WriteLogFormat(LogLevel.Info, "Error while initializing session: {0}", new object[] { ex });
            socket.Close();

            lock (_lock)
            {
                // connectionId is still -1 if the failure came before an ID was reserved; removing
                // that absent key does nothing.
                _sessions.Remove(connectionId);
            }

            return;
        }

        try
        {
            _node.WriteSessionLogFormat(LogLevel.Info, _type, connectionId, "Started on connection from {0}.", new object[] { endPoint });

            // Assigned before Start so negotiation output goes to the server's log writer.
            transport.LogWriter = _node.LogWriter;

            // sink important errors to log
            transport.Closed += OnTransportErrorOccurred;

            // start processing the connection
            transport.Start();
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                // Start failed, so no Closed handler will clean up this ID; it is released here.
                _sessions.Remove(connectionId);
            }

            SocketException socketException = ex as SocketException;
            // Non-socket exceptions get code 0 and are always reported through RaiseErrorOccurred.
            int errorCode = socketException != null ? EndPointResolver.GetErrorCode(socketException) : 0;

            if (errorCode == 10053 || errorCode == 10054) // socket is closed by local or remote peer
                _node.WriteSessionLogFormat(LogLevel.Info, _type, connectionId, "Connection from {0} aborted by client before negotiation.", new object[] { endPoint });
            else
                _node.RaiseErrorOccurred(session, _type, ex);
        }
    }

    /// <summary>
    /// Runs when a transport closes, with or without an exception, and removes its entry using the
    /// transport's SessionId.
    /// </summary>
    private void OnTransportErrorOccurred(object sender, ValueEventArgs<Exception> e)
    {
        SessionCore   transport = (SessionCore)sender;
        ClientSession session = (ClientSession)transport.UserData;
        int           connectionId = transport.SessionId;
        lock (_lock)
        {
            _sessions.Remove(connectionId);
        }

        Exception ex = e.Value;
        SshException sshException = ex as SshException;
        // A null value or an SshException marked as a disconnect counts as an ordinary close and
        // is not reported as an error.
        if (ex != null && (sshException == null || !sshException.IsDisconnect))
        {
            _node.RaiseErrorOccurred(session, _type, e.Value);
        }

        _node.WriteSessionLogFormat(LogLevel.Info, _type, connectionId, "Closed connection from {0}.", new object[] { session.RemoteEndPoint });
        // Raised for every close, after the entry has left the table, so disconnected sessions no
        // longer show in GetConnections.
        _node.RaiseSessionDisconnected(session);
    }

    // helpers

    private SessionCore CreateClientTransport(Socket socket, int id)
    {
        // Each new transport copies the server settings and the current policy's version string at
        // creation time, so later setting changes affect only later connections.
        return new DirectTcpipChannel(socket, _type, _serverId, id, _serverEnv) {
            // inherit properties from server
            ChannelName = _node.Settings.Description,
            LocalVersion = _algorithmPolicy.VersionString,
            ChannelId = _node.Settings.PendingRequestLimit,
            IdleTimeoutSeconds = _node.Settings.SessionTimeout,
            KeepAliveSeconds = _node.Settings.KeepAliveInterval,
            AuthTimeoutSeconds = _node.Settings.ConnectTimeout,
            RekeyByteLimit = _node.Settings.MaxWindowSize,
            IgnoreUnsupported = _node.Settings.NonZeroInitialWindowSize,
        };
    }

    /// <summary>
    /// Chooses a host key by algorithm and by whether it must carry a certificate; the first match
    /// in _node.Keys order wins, or null if none. Example: RSA|Certificate sets cert to true, kind
    /// becomes RSA, plain keys are skipped, and the first key whose certificate is RSA is returned.
    /// </summary>
    private SshPrivateKey GetHostKeyFor(SshHostKeyAlgorithm kind)
    {
        bool cert = (kind & SshHostKeyAlgorithm.Certificate) == SshHostKeyAlgorithm.Certificate;
        // The Certificate flag is removed so kind can be compared with plain algorithm values.
        kind &= ~SshHostKeyAlgorithm.Certificate;

        foreach (SshPrivateKey key in _node.Keys)
        {
            Certificate cer = key.Certificate;

            if (cer == null)
            {
                if (cert)
                    continue;

                if (key.KeyAlgorithm == kind)
                    return key;
            }
            else
            {
                if (!cert)
                    continue;

                // Certificate keys are matched on the certificate's algorithm, and only DSA and
                // RSA certificates can match; others fall through and the loop moves on.
                switch (cer.KeyAlgorithm)
                {
                    case KeyAlgorithm.DSA:
                        if (kind == SshHostKeyAlgorithm.DSS)
                            return key;
                        continue;

                    case KeyAlgorithm.RSA:
                        if (kind == SshHostKeyAlgorithm.RSA)
                            return key;
                        continue;
                }
            }
        }

        return null;
    }

    // properties

    internal DiffieHellmanParameterCache HostKeys
    {
        get { return _dhParameterCache; }
        // The setter puts a new empty cache in place of null.
        set { _dhParameterCache = value ?? new DiffieHellmanParameterCache(); }
    }

    internal AccessPolicy ServerOptions
    {
        get { return _algorithmPolicy; }
        // The setter puts a default AccessPolicy in place of null, so the provider's property
        // reads do not fail after a null assignment.
        set { _algorithmPolicy = value ?? new AccessPolicy(); }
    }

    // helpers

    internal override IEnumerable<ClientSession> GetConnections()
    {
        // Copied under the lock so callers can enumerate without holding it while other
        // connections open or close; reserved null entries are left out.
        List<ClientSession> sessions = new List<ClientSession>();

        lock (_lock)
        {
            foreach (ClientSession session in _sessions.Values)
            {
                if (session != null)
                    sessions.Add(session);
            }
        }

        return sessions;
    }

    /// <summary>
    /// Adapts an SshPrivateKey to AsymmetricKeyProvider, signing with the algorithm name negotiated
    /// for the host key.
    /// </summary>
    private class PrivateKeySigner : AsymmetricKeyProvider
    {
        private readonly SshPrivateKey _key;
        private readonly string _algorithm;

        public PrivateKeySigner(SshPrivateKey key, string algorithm)
        {
            _key = key;
            _algorithm = algorithm;
        }

        public byte[] ExportKey() => _key.GetPublicKey();

        public byte[] SignData(byte[] data) => _key.CreateSignature(data, _algorithm, false);
    }

    /// <summary>
    /// Serves both as the connection provider for transports and, through GetAlgorithmProvider, as
    /// their algorithm provider; each call reads the host's current ServerOptions.
    /// </summary>
    private class AlgorithmProvider : ConnectionProvider, global::AlgorithmProvider
    {
        private readonly SshServer _node;
        private readonly ServerSessionHost _host;

        public AlgorithmProvider(SshServer node, ServerSessionHost host)
        {
            _node = node;
            _host = host;
        }

        bool global::AlgorithmProvider.TryGetDHGroupParameters(int keySize, out DiffieHellmanParameters parameters)
        {
            AccessPolicy policy = _host.ServerOptions;

            // Requests below the policy minimum are refused; for example, with a minimum of 2048 a
            // request for 1024 returns false with default parameters.
            if (keySize < policy.DHMinimalKeySize)
            {
                parameters = default(DiffieHellmanParameters);
                return false;
            }

            parameters = _host.HostKeys.GetParameters(keySize);
            return true;
        }

        int[] global::AlgorithmProvider.GetDHMinimalKeySizes()
        {
            return _host.HostKeys.GetSupportedKeySizesUpTo(_host.ServerOptions.DHMinimalKeySize);
        }

        string[] global::AlgorithmProvider.GetHostKeyAlgorithms()
        {
            AccessPolicy policy = _host.ServerOptions;
            SshHostKeyAlgorithm normalHks = SshHostKeyAlgorithm.None;
            SshHostKeyAlgorithm certifiedHks = SshHostKeyAlgorithm.None;

            // Collects one flag set for plain keys and one for certified keys; certificates other
            // than DSA or RSA add nothing.
            foreach (SshPrivateKey key in _node.Keys)
            {
                Certificate cer = key.Certificate;

                if (cer == null)
                {
                    normalHks |= key.KeyAlgorithm;
                    continue;
                }

                switch (cer.KeyAlgorithm)
                {
                    case KeyAlgorithm.DSA:
                        certifiedHks |= SshHostKeyAlgorithm.DSS;
                        break;

                    case KeyAlgorithm.RSA:
                        certifiedHks |= SshHostKeyAlgorithm.RSA;
                        break;
                }
            }

            return policy.GetHostKeyAlgorithms(false, normalHks, certifiedHks);
        }

        AsymmetricKeyProvider global::AlgorithmProvider.CreateHostKeySigner(string type)
        {
            // The key comes from GetSshPrivateKey using the same name that advertised it, so the
            // signer signs with the negotiated algorithm.
            return new PrivateKeySigner(GetSshPrivateKey(type), type);
        }

        private SshPrivateKey GetSshPrivateKey(string type)
        {
            // Several RSA signature names map to the same RSA key, since only the signature hash
            // changes, not the key; names not listed return null.
            switch (type)
            {
                case "ssh-rsa":
                case "rsa-sha2-512":
                case "rsa-sha2-256":
                case "ssh-rsa-sha256@ssh.com":
                    return _host.GetHostKeyFor(SshHostKeyAlgorithm.RSA);

                case "x509v3-sign-rsa":
                case "x509v3-sign-rsa-sha256@ssh.com":
                    return _host.GetHostKeyFor(SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate);

                case "ssh-dss":
                    return _host.GetHostKeyFor(SshHostKeyAlgorithm.DSS);

                case "x509v3-sign-dss":
                    return _host.GetHostKeyFor(SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate);

                case "ssh-ed25519":
                    return _host.GetHostKeyFor(SshHostKeyAlgorithm.ED25519);

                case "ecdsa-sha2-nistp256":
                    return _host.GetHostKeyFor(SshHostKeyAlgorithm.ECDsaNistP256);

                case "ecdsa-sha2-nistp384":
                    return _host.GetHostKeyFor(SshHostKeyAlgorithm.ECDsaNistP384);

                case "ecdsa-sha2-nistp521":
                    return _host.GetHostKeyFor(SshHostKeyAlgorithm.ECDsaNistP521);
            }

            return null;
        }

        IAuthHandler ConnectionProvider.CreateAuthHandler(SessionCore transport, EndPoint endPoint, string serviceName, string userName)
        {
            // UserData was set to the ClientSession in ServeCore before Start, so this cast
            // holds for transports created there.
            ClientSession session = (ClientSession)transport.UserData;
            return new UserAuthHandler2(_node, _host, session, endPoint, serviceName, userName);
        }

        global::AlgorithmProvider ConnectionProvider.GetAlgorithmProvider()
        {
            // The same instance serves both interfaces, so the policy checks here apply to the
            // transport that asked.
            return this;
        }

        string[] global::AlgorithmProvider.GetEncryptionAlgorithms()
        {
            return _host.ServerOptions.GetEncryptionAlgorithms(null);
        }

        CipherTransform global::AlgorithmProvider.CreateCipher(string name, bool encrypt)
        {
            // A null cipher name yields no transform.
            if (name == null)
                return null;

            return new CipherTransform(name, encrypt);
        }

        string[] global::AlgorithmProvider.GetMacAlgorithms(string cipher)
        {
            return _host.ServerOptions.GetMacAlgorithms(cipher);
        }

        MacAlgorithm global::AlgorithmProvider.CreateMac(string name)
        {
            return MacAlgorithm.Create(name);
        }

        string[] global::AlgorithmProvider.GetKexAlgorithms()
        {
            return _host.ServerOptions.GetKexAlgorithms(false);
        }

        /// <summary>
        /// Chooses the exchange hash from the KEX name; for example "ecdh-sha2-nistp384" gives
        /// SHA384, and a name not listed returns null.
        /// </summary>
        HashProvider global::AlgorithmProvider.GetKexHashAlgorithm(string algorithmName)
        {
            HashingAlgorithmId hashAlgorithm;

            switch (algorithmName)
            {
                case "diffie-hellman-group1-sha1":
                case "diffie-hellman-group14-sha1":
                case "diffie-hellman-group-exchange-sha1": hashAlgorithm = HashingAlgorithmId.SHA1; break;

                case "diffie-hellman-group-exchange-sha256":
                case "diffie-hellman-group14-sha256":
                case "curve25519-sha256":
                case "curve25519-sha256@libssh.org":
                case "ecdh-sha2-nistp256": hashAlgorithm = HashingAlgorithmId.SHA256; break;

                case "diffie-hellman-group15-sha512":
                case "diffie-hellman-group16-sha512":
                case "diffie-hellman-group17-sha512":
                case "diffie-hellman-group18-sha512": hashAlgorithm = HashingAlgorithmId.SHA512; break;

                case "ecdh-sha2-nistp521": hashAlgorithm = HashingAlgorithmId.SHA512; break;
                case "ecdh-sha2-nistp384": hashAlgorithm = HashingAlgorithmId.SHA384; break;

                default: return null;
            }

            return new HashProvider(hashAlgorithm);
        }

        string[] global::AlgorithmProvider.GetCompressionAlgorithms()
        {
            AccessPolicy policy = _host.ServerOptions;
            List<string> list = new List<string>();
            // "none" is always offered, and "zlib" is added only when the policy enables
            // compression.
            list.Add("none");

            if (policy.IsCompressionEnabled)
                list.Add("zlib");

            return list.ToArray();
        }

        int? global::AlgorithmProvider.GetCompressionLevel(string name)
        {
            // Only zlib has a level; any other name, including "none", returns null.
            if (name == "zlib")
                return _host.ServerOptions.CompressionLevel;

            return null;
        }
    }
}
