/*
 * Holds the settings for one handshake. The cipher suites, named groups and signature algorithms
 * are fixed at construction, while the remaining flags and lists start at defaults and can be
 * changed through setters. Every property accessor except Lifetime and CipherSuiteIds first calls
 * EnsureNotDisposed, so those two stay readable after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class HandshakeOptions : System.IDisposable
{
    private bool disposed;
    private ServerNameExtension credentials;
    private DataBuffer<ProtocolVersion> pskModes;
    private ResourceBundle receiveBuffer;
    private readonly DataBuffer<Tls13CipherSuite> cipherSuites;
    private readonly DataBuffer<ExtensionKind> namedGroups;
    private readonly DataBuffer<SignatureScheme> signatureAlgorithms;
    private bool allowEarlyData;
    private bool useSessionTickets;
    private bool sendPadding;
    private bool useTls13Compatibility;
    private Optional<TlsParameters> sessionCache;
    private DataBuffer<PskSessionTicket> clientExtensions;
    private DataBuffer<FlagKind> supportedVersions;
    /// <summary>
    /// Numeric ids derived once from cipherSuites in the constructor; since both fields are
    /// readonly, they stay in step.
    /// </summary>
    [Persisted]
    private readonly DataBuffer<ushort> cipherSuiteIds;
    /// <summary>
    /// Starts at TlsMessages.RecordCounterLimit and is the value CreateSession passes to
    /// RecordCounter.
    /// </summary>
    private ulong lifetime;

    public HandshakeOptions(DataBuffer<Tls13CipherSuite> cipherSuites, DataBuffer<ExtensionKind> namedGroups, DataBuffer<SignatureScheme> signatureAlgorithms)
    {
        // All three lists must be non-empty; an empty one throws ArgumentException naming that
        // parameter.
        if (cipherSuites.IsEmpty)
            throw new System.ArgumentException("Collection cannot be empty.", "cipherSuites");
        if (namedGroups.IsEmpty)
            throw new System.ArgumentException("Collection cannot be empty.", "namedGroups");
        if (signatureAlgorithms.IsEmpty)
            throw new System.ArgumentException("Collection cannot be empty.", "signatureAlgorithms");
        this.cipherSuites = cipherSuites;
        this.namedGroups = namedGroups;
        // Unless FeatureFlags3.LegacyRenegotiation is set, only the groups
        // NamedGroupRegistry.WhereSupported keeps are retained. A non-empty list that filters down
        // to nothing throws a separate ArgumentException with no parameter name.
        if (!FeatureFlags3.LegacyRenegotiation)
        {
            this.namedGroups = (DataBuffer<ExtensionKind>)System.Linq.Enumerable.ToArray<ExtensionKind>(NamedGroupRegistry.WhereSupported((System.Collections.Generic.IEnumerable<ExtensionKind>)namedGroups));
            if (this.namedGroups.Length == 0)
                throw new System.ArgumentException("NamedGroups collection is empty after removing FFDH groups.");
        }

        this.signatureAlgorithms = signatureAlgorithms;
        // The defaults set below are: early data off, session tickets on, padding off, no session
        // cache and no client extensions. Compatibility follows FeatureFlags3.StrictVersion.
        pskModes = (DataBuffer<ProtocolVersion>)new ProtocolVersion[] { ProtocolVersion.Tls13, ProtocolVersion.Tls12 };
        allowEarlyData = false;
        // This bundle is owned by these options and is released by Dispose(true) through
        // DisposeAll.
        receiveBuffer = new ResourceBundle();
        useSessionTickets = true;
        sendPadding = false;
        useTls13Compatibility = FeatureFlags3.StrictVersion;
        sessionCache = Optional<TlsParameters>.None;
        clientExtensions = DataBuffer<PskSessionTicket>.Empty;
        supportedVersions = (DataBuffer<FlagKind>)new FlagKind[] { FlagKind.Disabled, FlagKind.Enabled };
        // Each suite is cast to its ushort value, so a list of two suites yields two ids in the
        // same order.
        cipherSuiteIds = (DataBuffer<ushort>)System.Linq.Enumerable.ToArray<ushort>(System.Linq.Enumerable.Select<Tls13CipherSuite, ushort>((System.Collections.Generic.IEnumerable<Tls13CipherSuite>)cipherSuites, suite => (ushort)suite));
        lifetime = TlsMessages.RecordCounterLimit;
        disposed = false;
    }

    public ServerNameExtension Credentials
    {
        get
        {
            EnsureNotDisposed();
            return credentials;
        }

        set
        {
            EnsureNotDisposed();
            credentials = value;
        }
    }

    public DataBuffer<ProtocolVersion> PskModes
    {
        get
        {
            EnsureNotDisposed();
            return pskModes;
        }

        set
        {
            EnsureNotDisposed();
            pskModes = value;
        }
    }

    public Optional<TlsParameters> SessionCache
    {
        get
        {
            EnsureNotDisposed();
            return sessionCache;
        }

        set
        {
            EnsureNotDisposed();
            sessionCache = value;
        }
    }

    public DataBuffer<Tls13CipherSuite> CipherSuites
    {
        get
        {
            EnsureNotDisposed();
            return cipherSuites;
        }
    }

    public DataBuffer<ExtensionKind> NamedGroups
    {
        get
        {
            EnsureNotDisposed();
            return namedGroups;
        }
    }

    public DataBuffer<SignatureScheme> SignatureAlgorithms
    {
        get
        {
            EnsureNotDisposed();
            return signatureAlgorithms;
        }
    }

    public bool AllowEarlyData
    {
        get
        {
            EnsureNotDisposed();
            return allowEarlyData;
        }

        set
        {
            EnsureNotDisposed();
            allowEarlyData = value;
        }
    }

    public bool UseSessionTickets
    {
        get
        {
            EnsureNotDisposed();
            return useSessionTickets;
        }

        set
        {
            EnsureNotDisposed();
            useSessionTickets = value;
        }
    }

    public bool SendPadding
    {
        get
        {
            EnsureNotDisposed();
            return sendPadding;
        }

        set
        {
            EnsureNotDisposed();
            sendPadding = value;
        }
    }

    public bool UseTls13Compatibility
    {
        get
        {
            EnsureNotDisposed();
            return useTls13Compatibility;
        }

        set
        {
            EnsureNotDisposed();
            useTls13Compatibility = value;
        }
    }

    public DataBuffer<PskSessionTicket> ClientExtensions
    {
        get
        {
            EnsureNotDisposed();
            return clientExtensions;
        }

        set
        {
            EnsureNotDisposed();
            clientExtensions = value;
        }
    }

    public DataBuffer<FlagKind> SupportedVersions
    {
        get
        {
            EnsureNotDisposed();
            return supportedVersions;
        }

        set
        {
            EnsureNotDisposed();
            supportedVersions = value;
        }
    }

    public ulong Lifetime
    {
        get
        {
            return lifetime;
        }

        set
        {
            lifetime = value;
        }
    }

    public DataBuffer<ushort> CipherSuiteIds
    {
        get
        {
            return cipherSuiteIds;
        }
    }

    public ResourceBundle ReceiveBuffer
    {
        get
        {
            EnsureNotDisposed();
            return receiveBuffer;
        }
    }

    /// <summary>
    /// Repeated calls return early, so the receive buffer is disposed only once. The disposed flag
    /// is set only after Dispose(bool) returns.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        Dispose(true);
        disposed = true;
    }

    /// <summary>
    /// Overrides run while disposed is still false, so they can still use the guarded properties.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
            receiveBuffer.DisposeAll();
    }

    protected virtual void EnsureNotDisposed()
    {
        if (disposed)
            ExceptionHelper.ThrowDisposed(GetType());
    }

    /// <summary>
    /// Reads Lifetime at call time, so a later change to Lifetime affects only sessions created
    /// after it.
    /// </summary>
    public virtual RecordCounter CreateSession()
    {
        return new RecordCounter(this.Lifetime);
    }
}
