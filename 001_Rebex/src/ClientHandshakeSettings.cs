using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
///     Represents the client handshake settings.
/// </summary>
internal class ClientHandshakeSettings
    : IDisposable {
    /// <summary>
    ///     Value indicating whether the component has been disposed.
    /// </summary>
    private bool _IsDisposed;

    /// <summary>
    ///     The server name.
    /// </summary>
    private ServerName2 _Protocol;

    /// <summary>
    ///     The supported protocol versions.
    /// </summary>
    private Segment<ProtocolVersion> _PskKeyExchangeModes;

    /// <summary>
    ///     The handshake transcript.
    /// </summary>
    private ResourceSet _Transcript;

    /// <summary>
    ///     The allowed cipher suites.
    /// </summary>
    private readonly Segment<CipherSuite> _CipherSuites;

    /// <summary>
    ///     The named groups for key exchange.
    /// </summary>
    private readonly Segment<NamedGroup> _NamedGroups;

    /// <summary>
    ///     The allowed signature algorithms.
    /// </summary>
    private readonly Segment<SignatureScheme> _SignatureAlgorithms;

    /// <summary>
    ///     Indicates whether session tickets are enabled.
    /// </summary>
    private bool _EnableSessionTickets;

    /// <summary>
    ///     Indicates whether early data is enabled.
    /// </summary>
    private bool _EnableEarlyData;

    /// <summary>
    ///     Indicates whether post-handshake authentication is enabled.
    /// </summary>
    private bool _EnablePostHandshakeAuth;

    /// <summary>
    ///     Indicates whether compression is enabled.
    /// </summary>
    private bool _EnableCompression;

    /// <summary>
    ///     The providers.
    /// </summary>
    private Optional<Provider> _Providers;

    /// <summary>
    ///     The custom extensions.
    /// </summary>
    private Segment<SessionTicket> _CustomExtensions;

    /// <summary>
    ///     The pre-shared key exchange modes.
    /// </summary>
    private Segment<PskKeyExchangeMode> _CertificateCompressors;

    /// <summary>
    ///     The cipher suite identifiers.
    /// </summary>
    [Sensitive]
    private Segment<ushort> _CipherSuiteIds;

    /// <summary>
    ///     The handshake flags.
    /// </summary>
    private ulong _Flags;

    /// <summary>
    ///     Initializes a new instance of the
    ///     <see cref="ClientHandshakeSettings" />
    ///     class.
    /// </summary>
    /// <param name="cipherSuites">
    ///     The allowed TLS 1.3 cipher suites to use.
    /// </param>
    /// <param name="namedGroups">
    ///     The groups that the client supports for key exchange.
    /// </param>
    /// <param name="signatureAlgorithms">
    ///     The allowed TLS 1.3 signature algorithms.
    /// </param>
    /// <exception cref="ArgumentException">
    ///     A collection is empty.
    /// </exception>
    public ClientHandshakeSettings(Segment<CipherSuite> cipherSuites, Segment<NamedGroup> namedGroups, Segment<SignatureScheme> signatureAlgorithms) {
        // Check empty.

        if (cipherSuites.IsEmpty) throw new ArgumentException("Collection cannot be empty.", nameof(cipherSuites));

        // Check empty.

        if (namedGroups.IsEmpty) throw new ArgumentException("Collection cannot be empty.", nameof(namedGroups));

        // Check empty.

        if (signatureAlgorithms.IsEmpty) throw new ArgumentException("Collection cannot be empty.", nameof(signatureAlgorithms));

        _CipherSuites = cipherSuites;
        _NamedGroups = namedGroups;

        // Remove unsupported named groups

        if (!ExtensionFlags2.IsFfdhSupported) {
            // When FFDH is unsupported, the groups are filtered. The unfiltered assignment above
            // remains in place only when FFDH is supported.
            _NamedGroups = (Segment<NamedGroup>)NamedGroupTable.FilterSupportedGroups((IEnumerable<NamedGroup>)namedGroups).ToArray();
            // Filtering can remove every group, so the check is repeated here even though the
            // input was already known to be non-empty.
            if (_NamedGroups.Count == 0)
                throw new ArgumentException("NamedGroups collection is empty after removing FFDH groups.");
        }

        _SignatureAlgorithms = signatureAlgorithms;

        // Configure initial state

        _PskKeyExchangeModes = (Segment<ProtocolVersion>)new[] { ProtocolVersion.Tls13, ProtocolVersion.Tls12 };
        _EnableSessionTickets = false;
        _Transcript = new ResourceSet();
        _EnableEarlyData = true;
        _EnablePostHandshakeAuth = false;
        _EnableCompression = ExtensionFlags2.IsCompressionSupported;
        _Providers = Optional<Provider>.None;
        _CustomExtensions = Segment<SessionTicket>.Empty;
        _CertificateCompressors = (Segment<PskKeyExchangeMode>)new[] { PskKeyExchangeMode.PskKe, PskKeyExchangeMode.PskDheKe };
        // The identifiers come from the caller's full cipher suite list in the same order, so they
        // stay aligned with CipherSuites.
        _CipherSuiteIds = (Segment<ushort>)((IEnumerable<CipherSuite>)cipherSuites).Select(cipherSuite => (ushort)cipherSuite).ToArray();
        _Flags = Defaults.HandshakeFlags;
        // When the constructor finishes, the transcript is owned by this object and is released by
        // Dispose.
        _IsDisposed = false;
    }

    /// <summary>
    ///     The server name.
    /// </summary>
    public ServerName2 Protocol {
        get {
            // Check state
            EnsureNotDisposed();

            return _Protocol;
        }
        set {
            // Check state
            EnsureNotDisposed();

            _Protocol = value;
        }
    }

    /// <summary>
    ///     The supported protocol versions.
    /// </summary>
    public Segment<ProtocolVersion> PskKeyExchangeModes {
        get {
            // Check state
            EnsureNotDisposed();

            return _PskKeyExchangeModes;
        }
        set {
            // Check state
            EnsureNotDisposed();

            _PskKeyExchangeModes = value;
        }
    }

    /// <summary>
    ///     The providers.
    /// </summary>
    public Optional<Provider> Providers {
        get {
            // Check state
            EnsureNotDisposed();

            return _Providers;
        }
        set {
            // Check state
            EnsureNotDisposed();

            _Providers = value;
        }
    }

    /// <summary>
    ///     The allowed cipher suites.
    /// </summary>
    public Segment<CipherSuite> CipherSuites {
        get {
            // Check state
            EnsureNotDisposed();

            return _CipherSuites;
        }
    }

    /// <summary>
    ///     The named groups for key exchange.
    /// </summary>
    public Segment<NamedGroup> NamedGroups {
        get {
            // Check state
            EnsureNotDisposed();

            return _NamedGroups;
        }
    }

    /// <summary>
    ///     The allowed signature algorithms.
    /// </summary>
    public Segment<SignatureScheme> SignatureAlgorithms {
        get {
            // Check state
            EnsureNotDisposed();

            return _SignatureAlgorithms;
        }
    }

    /// <summary>
    ///     Indicates whether session tickets are enabled.
    /// </summary>
    public bool EnableSessionTickets {
        get {
            // Check state
            EnsureNotDisposed();

            return _EnableSessionTickets;
        }
        set {
            // Check state
            EnsureNotDisposed();

            _EnableSessionTickets = value;
        }
    }

    /// <summary>
    ///     Indicates whether early data is enabled.
    /// </summary>
    public bool EnableEarlyData {
        get {
            // Check state
            EnsureNotDisposed();

            return _EnableEarlyData;
        }
        set {
            // Check state
            EnsureNotDisposed();

            _EnableEarlyData = value;
        }
    }

    /// <summary>
    ///     Indicates whether post-handshake authentication is enabled.
    /// </summary>
    public bool EnablePostHandshakeAuth {
        get {
            // Check state
            EnsureNotDisposed();

            return _EnablePostHandshakeAuth;
        }
        set {
            // Check state
            EnsureNotDisposed();

            _EnablePostHandshakeAuth = value;
        }
    }

    /// <summary>
    ///     Indicates whether compression is enabled.
    /// </summary>
    public bool EnableCompression {
        get {
            // Check state
            EnsureNotDisposed();

            return _EnableCompression;
        }
        set {
            // Check state
            EnsureNotDisposed();

            _EnableCompression = value;
        }
    }

    /// <summary>
    ///     The custom extensions.
    /// </summary>
    public Segment<SessionTicket> CustomExtensions {
        get {
            // Check state
            EnsureNotDisposed();

            return _CustomExtensions;
        }
        set {
            // Check state
            EnsureNotDisposed();

            _CustomExtensions = value;
        }
    }

    /// <summary>
    ///     Specifies key exchange modes agreed to use during the session.
    /// </summary>
    public Segment<PskKeyExchangeMode> CertificateCompressors {
        get {
            // Check state
            EnsureNotDisposed();

            return _CertificateCompressors;
        }
        set {
            // Check state
            EnsureNotDisposed();

            _CertificateCompressors = value;
        }
    }

    /// <summary>
    ///     The handshake flags.
    /// </summary>
    public ulong Flags {
        // Unlike the other properties, Flags does not check disposal, so it can still be read or
        // written after Dispose.
        get => _Flags;
        set => _Flags = value;
    }

    /// <summary>
    ///     The cipher suite identifiers.
    /// </summary>
    public Segment<ushort> CipherSuiteIds => _CipherSuiteIds;

    /// <summary>
    ///     The handshake transcript.
    /// </summary>
    public ResourceSet Transcript {
        get {
            // Check state
            EnsureNotDisposed();

            return _Transcript;
        }
    }

    /// <summary>
    ///     Disposes the component.
    /// </summary>
    public void Dispose() {
        // Check state

        if (_IsDisposed) return;

        // Dispose component.
        Dispose(disposing: true);

        // The flag is set only after the inner dispose returns, so if that dispose throws, a later
        // Dispose call will try again.
        _IsDisposed = true;
    }

    /// <summary>
    ///     Disposes the component.
    /// </summary>
    /// <param name="disposing">
    ///     Indicates whether the component is disposing.
    /// </param>
    protected virtual void Dispose(bool disposing) {
        // Check resources

        if (disposing) _Transcript.Dispose4();
    }

    /// <summary>
    ///     Throws an exception if the component is disposed.
    /// </summary>
    protected virtual void EnsureNotDisposed() {
        // Check state
        if (_IsDisposed) ThrowHelper.ThrowObjectDisposed(GetType());
    }

    /// <summary>
    ///     Creates the record counter parameters.
    /// </summary>
    /// <returns>
    ///     The parameters built from the flags.
    /// </returns>
    public virtual RecordCounter2 CreateParameters() => new RecordCounter2(Flags);
}
