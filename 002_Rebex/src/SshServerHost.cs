/*
 * Runs an SSH server endpoint: it accepts sockets, gives each connection a session id, builds a
 * configured transport, tracks live sessions and sends subsystem and tunneling requests to service
 * modules keyed by subsystem name. HandleSocket reserves an id under _lock with a null
 * placeholder, creates the transport and its SessionContext, stores the context and then starts
 * the transport; OnConnectionClosed removes the entry again. The nested ServerAlgorithmProvider is
 * handed to every transport and answers its negotiation queries (key exchange, host keys, ciphers,
 * MACs, compression) from Settings, DhGroups and the server's key list, and it creates per-user
 * authenticators. The Settings and DhGroups setters replace null with fresh defaults.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Rebex;
using Rebex.Security.Cryptography;
using Rebex.Net;
using Rebex.Security.Certificates;

#pragma warning disable 1591

internal class SshServerHost : ModuleSession
{
    /// <summary>
    /// Guards _sessions and _nextSessionId, which are touched from concurrent HandleSocket calls,
    /// from close handlers and from GetChannels.
    /// </summary>
    private readonly object _lock = new object();

    private readonly Server3 _server;
    private readonly Type _serviceType;
    private readonly int _serverId;
    /// <summary>
    /// The last id handed out; HandleSocket masks it to 20 bits, so it wraps within 0..0xFFFFF.
    /// </summary>
    private int _nextSessionId;
    private AlgorithmProvider _algorithms;
    private DiffieHellmanKeyCache _dhCache;
    /// <summary>
    /// Maps a session id to its context; a null value marks an id reserved while its transport is
    /// still being created.
    /// </summary>
    private readonly Dictionary<int, SessionContext> _sessions;
    private readonly ServerAlgorithmProvider _algorithmProvider;
    /// <summary>
    /// Keyed by SubsystemName, so at most one module can serve each name.
    /// </summary>
    private readonly Dictionary<string, ServiceModule> _sshModules;

    public SshServerHost(Server3 server) : base(server)
    {
        this._server = server;
        this._serviceType = this._server.GetType();
        this._serverId = this._server.Id;

        this._sessions = new Dictionary<int, SessionContext>();
        this._algorithms = new AlgorithmProvider();
        // The provider keeps a reference to this host, so negotiation always reads the host's
        // current Settings and DhGroups.
        this._algorithmProvider = new ServerAlgorithmProvider(server, this);
        this._sshModules = new Dictionary<string, ServiceModule>();
    }

    // adding/removing a module

    protected internal override void AddModule(ProtocolModule module)
    {
        // Only ServiceModule instances can be hosted; anything else is rejected before any state
        // changes.
        if (!(module is ServiceModule sshModule))
            throw new NotSupportedException("This module cannot be hosted as an SSH subsystem.");

        if (this._sshModules.ContainsKey(sshModule.SubsystemName))
            throw new InvalidOperationException("Module of same kind is already bound.");

        this._sshModules.Add(sshModule.SubsystemName, sshModule);
        base.AddModule(sshModule);
    }

    protected internal override bool RemoveModule(ProtocolModule module)
    {
        // The name is dropped from the local map only when the base class confirms the removal.
        var result = base.RemoveModule(module);

        if (result)
            this._sshModules.Remove(((ServiceModule)module).SubsystemName);

        return result;
    }

    internal override ChannelResult OpenSubsystem(ServerUser user,
        SessionContext session, string name, out string errorMessage)
    {
        // A null name is treated as a shell request and resolves to the module registered under
        // "shell".
        if (name == null)
            name = "shell";

        ChannelResult result = null;

        this._sshModules.TryGetValue(name, out var module);

        if (module != null)
        {
            var context = new SubsystemContext(this._server, module, this, session, user);

            this._server.LogSessionFormat(LogLevel.Debug, this._serviceType, session.Timeout,
                "Starting {0}({1}) subsystem.", new object[] { module.GetType().Name, context.InstanceId });

            // The module may return null, with or without its own error message.
            result = module.CreateSubsystem(context, out errorMessage);
        }
        else
            errorMessage = "The '" + name + "' subsystem is not enabled.";

        // After this step a failure always carries a message (the module's or a generic one) and a
        // success never does; for example an unregistered "sftp" yields "The 'sftp' subsystem is
        // not enabled." and a null result.
        if (result == null)
            errorMessage = errorMessage ?? "Unable to initialize '" + name + "' subsystem.";
        else
            errorMessage = null;

        if (errorMessage!=null)
            this._server.LogSessionFormat(LogLevel.Debug, this._serviceType, session.Timeout,
                "Rejected '{0}' subsystem.", new object[] { name });

        return result;
    }

    internal override bool TryOpenSubsystem(ServerUser user, SessionContext session,
        string host, int port, Action<ChannelResult> callback)
    {
        // Tunneling is served only if the module registered as "tunneling" is a TunnelingModule;
        // that module is only named in the log, while TunnelForwarder opens the connection and
        // reports through the callback.
        if (this._sshModules.TryGetValue("tunneling", out var sshModule) && sshModule is TunnelingModule module)
        {
            var instanceId = SubsystemContext.NextInstanceId();
            this._server.LogSessionFormat(LogLevel.Debug, this._serviceType, session.Timeout,
                "Starting {0}({1}) subsystem.",
                new object[] { module.GetType().Name, instanceId });

            return TunnelForwarder.OpenTunnel(this._server, user, session, instanceId, host,
                port, callback);
        }

        this._server.LogSessionFormat(LogLevel.Debug, this._serviceType, session.Timeout,
            "Rejected tunneling request to '{0}:{1}'. Tunneling not enabled.", new object[] { host, port });
        // Returning false rejects the request on the spot; the callback is not invoked on this
        // path.
        return false;
    }

    internal override void OnClosed()
    {
        // GetChannels returns a copied list, so sessions that remove themselves from _sessions
        // while disconnecting do not disturb this loop.
        foreach (var session in GetChannels())
            session.Disconnect();
        base.OnClosed();
    }

    internal DiffieHellmanKeyCache DhGroups
    {
        get => this._dhCache;
        // Null resets to a new, empty cache, so the getter never yields null after a set.
        set => this._dhCache = value ?? new DiffieHellmanKeyCache();
    }

    internal AlgorithmProvider Settings
    {
        get => this._algorithms;
        // Null resets to default algorithm settings.
        set => this._algorithms = value ?? new AlgorithmProvider();
    }

    #region Session handling

    /// <summary>
    /// Runs once per accepted socket in two phases: if setup fails, the socket is closed and the
    /// reserved id is freed; if startup fails, the id is freed and the error is either logged as a
    /// client abort or raised.
    /// </summary>
    protected internal override void HandleSocket(Socket socket)
    {
        SessionTransport transport;
        SessionContext session;
        EndPoint remote;
        int num = -1;
        try
        {
            // obtaining peer information
            remote = socket.RemoteEndPoint;
            this._server.LogFormat(LogLevel.Debug, "Accepted connection from {0}.", new object[] { remote });

            // The validation hook can veto the peer before any session id is reserved.
            if (!this._server.RaiseValidating(remote))
            {
                this._server.LogFormat(LogLevel.Debug, "Rejecting connection from {0}.", new object[] { remote });
                socket.Close();
                return;
            }

            // acquire an unused ID
            var sessionLock = this._lock;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(sessionLock, ref lockTaken);

                do
                {
                    // The mask keeps ids in 0..0xFFFFF, and the loop skips ids still in use after
                    // a wrap; for example, after 0xFFFFF the next candidate is 0, then 1 if 0 is
                    // taken.
                    this._nextSessionId = (this._nextSessionId + 1)&0xFFFFF;
                } while (this._sessions.ContainsKey(this._nextSessionId));

                num = this._nextSessionId;
                // The null placeholder reserves the id against concurrent connections until the
                // real context exists; GetChannels skips these placeholders.
                this._sessions.Add(num, null);
            }
            finally
            {
                if ( lockTaken)
                    Monitor.Exit(sessionLock);
            }

            // remove the reservation and insert the real object

            transport = this.CreateSession(socket, num);

            if (transport == null)
                throw new NotSupportedException("Unsupported protocol.");

            session = new SessionContext(transport);

            // Tag links the transport back to its context; OnConnectionClosed and
            // CreateAuthenticator read it through this link.
            transport.Tag = session;

            lock (this._lock)
            {
                this._sessions[num] = session;
            }
        }
        catch (Exception x)
        {
            this._server.LogFormat(LogLevel.Info, "Error while initializing session: {0}", new object[] { x });
            socket.Close();
            lock (this._lock)
            {
                // If setup failed before an id was reserved, num is still -1, and removing that
                // absent key does nothing.
                this._sessions.Remove(num);
            }
            return;
        }

        // startup for the sockets thread
        try
        {
            this._server.LogSessionFormat(LogLevel.Info, this._serviceType, num, "Started on connection from {0}.",
                new object[] { remote });

            transport.LogWriter = this._server.LogWriter;
            // The handler is attached before Start, so a close that happens during startup still
            // removes the session.
            transport.Closed += this.OnConnectionClosed;

            transport.Start();
        }
        catch (Exception x)
        {
            lock (this._lock)
            {
                this._sessions.Remove(num);
            }

            // filter out 'aborted' connection exceptions
            var e = x as SocketException;
            // 10053 and 10054 are the Winsock codes for a connection aborted or reset by the peer;
            // any other failure, including non-socket ones that map to 0, is raised as an error.
            var errorCode = e != null ? Defaults2.GetErrorCode(e) : 0;

            if (errorCode == 10053 || errorCode == 10054)
            {
                this._server.LogSessionFormat(LogLevel.Info, this._serviceType, num, "Connection from {0} aborted " +
                                                              "by client before negotiation.", new object[] { remote });
            }
            else
            {
                this._server.RaiseError(session, this._serviceType, x);
            }
        }
    }

    private void OnConnectionClosed(object sender, ValueEventArgs<Exception> e)
    {
        var transport = (SessionTransport)sender;
        var session = (SessionContext)transport.Tag;
        var id = transport.Id;

        lock (this._lock)
        {
            // The entry is removed under the transport's Id.
            this._sessions.Remove(id);
        }

        // log
        if (e.Value != null && !(e.Value is SshException2 x && x.IsFatal))
            this._server.RaiseError(session, this._serviceType, e.Value);
        this._server.LogSessionFormat(LogLevel.Info, this._serviceType, id, "Closed connection from {0}.",
            new object[] { session.RemoteEndPoint });

        this._server.RaiseSessionEstablished(session);
    }

    /// <summary>
    /// Copies the server's current Config values and a settings object made from the current
    /// Settings into a new ServerSession, so later changes reach only new connections through this
    /// path.
    /// </summary>
    private SessionTransport CreateSession(Socket socket, int sessionId)
    {
        var session = new ServerSession(socket, this._serviceType, this._serverId, sessionId, this._algorithmProvider)
        {
            Label = this._server.Config.Label,
            AlgorithmSettings = this._algorithms.CreateSettings(),
            MaxAttempts = this._server.Config.MaxAttempts,
            IdleTimeout = this._server.Config.IdleTimeout,
            KeepAliveInterval = this._server.Config.KeepAliveInterval,
            MaxPacketSize = this._server.Config.MaxPacketSize,
            WindowSize = this._server.Config.WindowSize,
            ReceiveTimeout = this._server.Config.ReceiveTimeout,
            Banner = this._server.Config.Banner
        };

        return session;
    }

    /// <summary>
    /// The Certificate flag chooses between plain keys and certificate-backed keys; the first
    /// matching entry in the server's Keys wins, and null means no key fits.
    /// </summary>
    private SshPrivateKey GetPrivateKeyFromArray(SshHostKeyAlgorithm algo)
    {
        SshPrivateKey result = null;

        var certificate = (algo & SshHostKeyAlgorithm.Certificate) == SshHostKeyAlgorithm.Certificate;
        // The flag is cleared so the remaining value can be compared with a plain key algorithm or
        // a certificate's key type.
        algo &= ~SshHostKeyAlgorithm.Certificate;

        foreach (var key in this._server.Keys)
        {
            if (key.Certificate == null)
            {
                if (certificate)
                    continue;

                if (key.KeyAlgorithm == algo)
                {
                    result = key;
                    break;
                }
            }
            else
            {
                if (!certificate)
                    continue;

                var certAlgo = key.Certificate.KeyAlgorithm;
                // Certificate keys match only as RSA to RSA or DSA to DSS; for example,
                // RSA|Certificate picks the first key whose certificate holds an RSA key, and
                // certificates of any other type never match.
                if (certAlgo != KeyAlgorithm.RSA)
                {
                    if (certAlgo == KeyAlgorithm.DSA && algo == SshHostKeyAlgorithm.DSS)
                    {
                        result = key;
                        break;
                    }
                }
                else if (algo == SshHostKeyAlgorithm.RSA)
                {
                    result = key;
                    break;
                }
            }
        }

        return result;
    }

    #endregion

    internal override IEnumerable<SessionContext> GetChannels()
    {
        // The contexts are copied while the lock is held, so callers can iterate the result
        // without the lock, and reserved null slots are left out.
        var list = new List<SessionContext>();
        lock (this._lock)
        {
            foreach (var ps in this._sessions.Values)
                if (ps != null)
                    list.Add(ps);
        }
        return list;
    }

    /// <summary>
    /// Pairs a private key with the negotiated signature algorithm name, so one RSA key can sign as
    /// ssh-rsa or as rsa-sha2-256 depending on what was agreed.
    /// </summary>
    private class HostKeySigner : IHostKeySigner
    {
        private readonly SshPrivateKey _privateKey;
        private readonly string _signatureAlgorithm;

        public HostKeySigner(SshPrivateKey privateKey, string alg)
        {
            this._privateKey = privateKey;
            this._signatureAlgorithm = alg;
        }

        public byte[] GetPublicKeyBlob() => this._privateKey.GetPublicKeyBlob();

        public byte[] SignData(byte[] data) => this._privateKey.Sign(data, this._signatureAlgorithm, false);
    }

    private class ServerAlgorithmProvider : AuthenticatorFactory, IServerAlgorithms
    {
        private readonly Server3 _server;
        private readonly SshServerHost _host;

        public ServerAlgorithmProvider(Server3 server, SshServerHost host)
        {
            this._server = server;
            this._host = host;
        }

        bool IServerAlgorithms.TryGetDhParameters(int size, out DiffieHellmanParameters parameters)
        {
            var settings = this._host.Settings;

            // Sizes below the configured DhKeySize are refused; for example, with DhKeySize 2048 a
            // request for 1024 returns false and default parameters.
            if (size < settings.DhKeySize)
            {
                parameters = default(DiffieHellmanParameters);
                return false;
            }

            parameters = this._host.DhGroups.GetParameters(size);
            return true;
        }

        int[] IServerAlgorithms.GetDhGroupSizes()
        {
            // The offered group sizes come from the cache, bounded by Settings.DhKeySize.
            return this._host.DhGroups.GetSizesUpTo(this._host.Settings.DhKeySize);
        }

        string[] IServerAlgorithms.GetHostKeyAlgorithms()
        {
            var settings = this._host.Settings;
            // One mask collects the algorithms of plain keys and the other the RSA/DSS types of
            // certificate keys, so Settings can offer only host key algorithms that some
            // configured key can serve.
            var loselessMask = SshHostKeyAlgorithm.None;
            var compMask = SshHostKeyAlgorithm.None;

            foreach (var key in this._server.Keys)
            {
                if (key.Certificate == null)
                    loselessMask |= key.KeyAlgorithm;
                else
                {
                    var algo = key.Certificate.KeyAlgorithm;
                    if (algo == KeyAlgorithm.RSA)
                    {
                        compMask |= SshHostKeyAlgorithm.RSA;
                    }
                    else if (algo == KeyAlgorithm.DSA)
                        compMask |= SshHostKeyAlgorithm.DSS;
                }
            }

            return settings.SupportedHostKeyAlgorithms(false,
                loselessMask, compMask);
        }

        IHostKeySigner IServerAlgorithms.GetHostKeySigner(string algo)
        {
            // The negotiated name both selects the key and becomes the signature algorithm the
            // signer uses.
            return new HostKeySigner(this.SupportedPrivateKey(algo), algo);
        }

        private SshPrivateKey SupportedPrivateKey(string algo)
        {
            SshPrivateKey result = null;

            // All RSA signature variants share the same plain RSA key, the x509v3 names add the
            // Certificate flag, and unlisted names leave the result null.
            switch (algo)
            {
                case "rsa-sha2-512":
                case "rsa-sha2-256":
                case "ssh-rsa-sha256@ssh.com":
                case "ssh-rsa":
                    result = this._host.GetPrivateKeyFromArray(SshHostKeyAlgorithm.RSA);
                    break;

                case "ssh-dss":
                    result = this._host.GetPrivateKeyFromArray(SshHostKeyAlgorithm.DSS);
                    break;

                case "x509v3-sign-rsa-sha256@ssh.com":
                case "x509v3-sign-rsa":
                    result = this._host.GetPrivateKeyFromArray(SshHostKeyAlgorithm.RSA |
                                                               SshHostKeyAlgorithm.Certificate);
                    break;

                case "x509v3-sign-dss":
                    result = this._host.GetPrivateKeyFromArray(SshHostKeyAlgorithm.DSS |
                                                               SshHostKeyAlgorithm.Certificate);
                    break;

                case "ssh-ed25519":
                    result = this._host.GetPrivateKeyFromArray(SshHostKeyAlgorithm.ED25519);
                    break;

                case "ecdsa-sha2-nistp256":
                    result = this._host.GetPrivateKeyFromArray(SshHostKeyAlgorithm.ECDsaNistP256);
                    break;

                case "ecdsa-sha2-nistp384":
                    result = this._host.GetPrivateKeyFromArray(SshHostKeyAlgorithm.ECDsaNistP384);
                    break;

                case "ecdsa-sha2-nistp521":
                    result = this._host.GetPrivateKeyFromArray(SshHostKeyAlgorithm.ECDsaNistP521);
                    break;
            }

            return result;
        }

        IAuthenticator AuthenticatorFactory.CreateAuthenticator(SessionTransport transport, EndPoint remoteEndpoint,
            string serviceName, string userName)
        {
            // HandleSocket sets Tag to the SessionContext before the transport starts, so the cast
            // finds it here.
            var session = (SessionContext)transport.Tag;

            return new SshUserAuthenticator(this._server, this._host, session, remoteEndpoint, serviceName,
                userName);
        }

        IServerAlgorithms AuthenticatorFactory.GetServerAlgorithms() => this;

        string[] IServerAlgorithms.GetEncryptionAlgorithms() =>
            this._host.Settings.GetEncryptionAlgorithms(null);

        Cipher IServerAlgorithms.CreateCipher(string name, bool encrypt)
        {
            // A null name produces no cipher object.
            return name == null ?
                null :
                new Cipher(name, encrypt);
        }

        string[] IServerAlgorithms.GetMacAlgorithms(string cipher) =>
            this._host.Settings.GetMacAlgorithms(cipher);

        AlgorithmName IServerAlgorithms.GetMacAlgorithm(string name) =>
            AlgorithmName.FromName(name);

        string[] IServerAlgorithms.GetKeyExchangeAlgorithms() =>
            this._host.Settings.GetKeyExchangeAlgorithms(false);

        HashProvider IServerAlgorithms.GetKeyExchangeHash(string name)
        {
            HashingAlgorithmId id;

            // Each key exchange name maps to the hash it uses; unlisted names return null, not a
            // default hash.
            switch (name)
            {
                case "diffie-hellman-group1-sha1":
                case "diffie-hellman-group14-sha1":
                case "diffie-hellman-group-exchange-sha1":
                    id = HashingAlgorithmId.SHA1;
                    break;

                case "ecdh-sha2-nistp256":
                case "curve25519-sha256":
                case "curve25519-sha256@libssh.org":
                case "diffie-hellman-group-exchange-sha256":
                case "diffie-hellman-group14-sha256":
                    id = HashingAlgorithmId.SHA256;
                    break;

                case "ecdh-sha2-nistp384":
                    id = HashingAlgorithmId.SHA384;
                    break;

                case "ecdh-sha2-nistp521":
                case "diffie-hellman-group15-sha512":
                case "diffie-hellman-group16-sha512":
                case "diffie-hellman-group17-sha512":
                case "diffie-hellman-group18-sha512":
                    id = HashingAlgorithmId.SHA512;
                    break;

                default:
                    return null;
            }

            return new HashProvider(id);
        }

        string[] IServerAlgorithms.GetCompressionAlgorithms()
        {
            var settings = this._host.Settings;
            // "none" is always offered first; "zlib" is appended only when PermitCompression is
            // set.
            var result = new List<string> { "none" };

            if (settings.PermitCompression)
                result.Add("zlib");

            return result.ToArray();
        }

        int? IServerAlgorithms.GetCompressionLevel(string name)
        {
            // Only "zlib" has a level, taken from Settings; every other name returns null.
            return name != "zlib" ? (int?)null : this._host.Settings.CompressionLevel;
        }
    }
}
