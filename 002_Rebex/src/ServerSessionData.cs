using System;
using System.Linq;
using Rebex.Security.Cryptography;

/// <summary>
/// This class represents TLS session data.
/// </summary>
internal class ServerSessionData : IEquatable<ServerSessionData>
{
    #region Constants
    /// <summary>
    /// Format of the session identifier.
    /// </summary>
    public const string SessionIdFormat = "##{0}-{1}##";
    #endregion

    #region Fields
    private string _sessionId;

    private long _tlsVersionId;

    private CertificatePair _certificatePair;

    private DataBuffer<ServerNameExtension> _originalSessionServerNames;

    private HashingAlgorithmId _selectedPreSharedSupportedHash;

    private Optional<PskSessionTicket> _debugTicketIdAsGuid;
    #endregion

    #region Constructor
    /// <summary>
    /// Initializes an instance of <see cref="ServerSessionData"/> class.
    /// </summary>
    /// <param name="tlsVersionId">Epoch of the session.</param>
    /// <param name="endPointRole">End-point role.</param>
    /// <param name="certificatePair">Certificate pair.</param>
    /// <param name="originalSessionServerNames">Original session server names.</param>
    /// <param name="selectedPreSharedSupportedHash">
    /// Selected pre-shared supported hash - a supported hash (usually taken from 
    /// client hello).
    /// </param>
    /// <param name="debugTicketIdAsGuid">Ticket of the session, if any.</param>
    /// <exception cref="ArgumentNullException">If the certificate pair is not specified.</exception>
    /// <exception cref="ArgumentException">If any of the specified fields is not valid and brand-new instance of the class can't be created.</exception>
    public ServerSessionData(long tlsVersionId, ReadPhase endPointRole, CertificatePair certificatePair, DataBuffer<ServerNameExtension> originalSessionServerNames,
        HashingAlgorithmId selectedPreSharedSupportedHash, Optional<PskSessionTicket> debugTicketIdAsGuid)
    {
        // Validate input
        if (certificatePair == null) throw new ArgumentNullException("certificatePair");

        // An empty server name list is accepted. Only invalid entries are rejected.
        bool hasInvalidServerName = originalSessionServerNames.Any(snd => !snd.IsValid);
        if (hasInvalidServerName) throw new ArgumentException("originalSessionServerNames");
        if (endPointRole == ReadPhase.Invalid) throw new ArgumentException("endPointRole");
        // In the Header role, a certificate is required.
        if (endPointRole == ReadPhase.Header && certificatePair.Certificate.IsEmpty) throw new ArgumentException("certificatePair");

        Epoch = tlsVersionId;
        // The session ID depends only on the epoch. For example, epoch 5 gives "##TLS 1.3-5##", so
        // equal epochs compare as equal sessions.
        SessionId = StringFormatter.Format(SessionIdFormat, "TLS 1.3", Epoch);
        CertificatePair = certificatePair;
        ServerNames = originalSessionServerNames;
        HashAlgorithmId = selectedPreSharedSupportedHash;
        // A null Optional is normalised to None. Tickets is read by StoreSession to shorten the
        // next lifetime.
        Tickets = debugTicketIdAsGuid ?? Optional<PskSessionTicket>.None;
    }
    #endregion

    /// <summary>
    /// Gets the Session ID.
    /// </summary>
    public string SessionId
    {
        get { return _sessionId; }
        private set { _sessionId = value; }
    }

    /// <summary>
    /// Gets the epoch of the session.
    /// </summary>
    public long Epoch
    {
        get { return _tlsVersionId; }
        private set { _tlsVersionId = value; }
    }

    /// <summary>
    /// Gets the certificate pair.
    /// </summary>
    public CertificatePair CertificatePair
    {
        get { return _certificatePair; }
        private set { _certificatePair = value; }
    }

    /// <summary>
    /// Gets the server names of the original session.
    /// </summary>
    public DataBuffer<ServerNameExtension> ServerNames
    {
        get { return _originalSessionServerNames; }
        private set { _originalSessionServerNames = value; }
    }

    /// <summary>
    /// Gets the selected supported hashing algorithm ID.
    /// </summary>
    public HashingAlgorithmId HashAlgorithmId
    {
        get { return _selectedPreSharedSupportedHash; }
        private set { _selectedPreSharedSupportedHash = value; }
    }

    /// <summary>
    /// Gets the ticket of the session, if any.
    /// </summary>
    public Optional<PskSessionTicket> Tickets
    {
        get { return _debugTicketIdAsGuid; }
        private set { _debugTicketIdAsGuid = value; }
    }

    #region Equality check
    /// <summary>
    /// Indicates whether the current object is equal to another object of the same type.
    /// </summary>
    /// <param name="other">An object to compare with this object.</param>
    /// <returns>true if the current object is equal to the other parameter; otherwise, false.</returns>
    public bool Equals(ServerSessionData other)
    {
        if (ReferenceEquals(null, other)) return false;
        if (ReferenceEquals(this, other)) return true;
        // Equality is by session ID alone. Certificates, names and hash are ignored.
        return string.Equals(SessionId, other.SessionId);
    }

    /// <summary>
    /// Indicates whether this instance and a specified object are equal.
    /// </summary>
    /// <param name="obj">Another object to compare to.</param>
    /// <returns>True if a <paramref name="obj"/> and this instance are the same type and represent the same value; otherwise, false.</returns>
    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((ServerSessionData) obj);
    }

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>A 32-bit signed integer hash code.</returns>
    public override int GetHashCode()
    {
        // This stays consistent with Equals, because both use SessionId only.
        return SessionId.GetHashCode();
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return StringFormatter.Format("SessionId: {0}", SessionId);
    }
    #endregion
}
