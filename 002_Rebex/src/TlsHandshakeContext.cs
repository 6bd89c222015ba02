/// <summary>
/// Represents the state shared during the TLS handshake.
/// </summary>
internal class TlsHandshakeContext : IConnectionSettings
{
    /// <summary>
    /// A single atomic flag backs both IsEnabled and the Validate/IsClosed pair.
    /// </summary>
    private readonly AtomicFlag flag;
    private Optional<CertificatePair> options;
    private Optional<Rebex.Net.TlsCipher> cipherSuites;
    private ThreadSafeList<PskSessionTicket> entries;

    private string hostName;

    /// <summary>
    /// Initializes a new instance of the <see cref="TlsHandshakeContext"/> class.
    /// </summary>
    public TlsHandshakeContext()
    {
        this.flag = new AtomicFlag();

        this.Options = Optional<CertificatePair>.nen;
        this.CipherSuites = Optional<Rebex.Net.TlsCipher>.nen;
        // The list exists from construction and cannot be replaced, so every holder of the context
        // shares one collection.
        this.Entries = new ThreadSafeList<PskSessionTicket>();

        // Starts as empty rather than null, so readers need no null check before a name is
        // assigned.
        this.HostName = string.Empty;
    }

    public Optional<CertificatePair> Options
    {
        get { return this.options; }

        set { this.options = value; }
    }

    /// <summary>
    /// Gets the selected <see cref="Rebex.Net.TlsCipher"/> if one was selected by the peer.
    /// </summary>
    public Optional<Rebex.Net.TlsCipher> CipherSuites
    {
        get { return this.cipherSuites; }
        set { this.cipherSuites = value; }
    }

    public ThreadSafeList<PskSessionTicket> Entries
    {
        get { return this.entries; }

        private set { this.entries = value; }
    }

    public bool IsEnabled => this.flag.IsSet;

    public string HostName
    {
        get { return this.hostName; }

        set { this.hostName = value; }
    }

    /// <summary>
    /// Succeeds only for the call that sets the flag; later calls return false until it is
    /// released.
    /// </summary>
    public bool Validate() => this.flag.TryAcquire();
    /// <summary>
    /// Returns true only when this call clears a flag that was set, so the release takes effect
    /// once.
    /// </summary>
    public bool IsClosed() => this.flag.TryRelease();
}
