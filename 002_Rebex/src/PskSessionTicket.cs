using System;

/// <summary>
/// This class represents a valid TLS session ticket.
/// </summary>
internal class PskSessionTicket
{

    /// <summary>
    /// This PSK is persisted with the ticket and is the only key material needed to resume from it.
    /// </summary>
    [Persisted]
    private PreSharedKey2 _cumulativeClientPsk;
    
    /// <summary>
    /// The clock is not persisted. A restored instance needs the clock to be supplied again before
    /// Age or IsValid can be used.
    /// </summary>
    private readonly Func<DateTime> _getCurrentUtcDateTimeFunc;

    [Persisted]
    private DateTime _creationDate;

    [Persisted]
    private DateTime _validTo;

    /// <summary>
    /// The flag is not persisted, so the once-only early data rule holds only for this in-memory
    /// instance.
    /// </summary>
    private readonly AtomicFlag _replayLocker = new AtomicFlag();

    #region Constructor
    /// <summary>
    /// Initializes an instance of <see cref="PskSessionTicket"/> class.
    /// </summary>
    /// <param name="newSessionTicket">Session ticket (sent by the server).</param>
    /// <param name="tlsOriginalSessionData">Session data (e.g. server/client capabilities).</param>
    /// <param name="cumulativeClientPsk">Pre-shared key associated with this ticket.</param>
    /// <param name="getCurrentUtcDateTimeFunc">Function used to get current UTC date/time - this instance could be created with precise date/time.</param>
    /// <exception cref="ArgumentNullException">If any of the fields is not specified.</exception>
    public PskSessionTicket(NewSessionTicket newSessionTicket, ServerSessionData tlsOriginalSessionData, PreSharedKey2 cumulativeClientPsk, Func<DateTime> getCurrentUtcDateTimeFunc)
    {
        if (newSessionTicket == null) throw new ArgumentNullException("newSessionTicket");
        if (tlsOriginalSessionData == null) throw new ArgumentNullException("tlsOriginalSessionData");
        if (getCurrentUtcDateTimeFunc == null) throw new ArgumentNullException("getCurrentUtcDateTimeFunc");

        // A PSK with no value is refused, so PreSharedKey and its conversions never throw for a
        // constructed ticket.
        if (cumulativeClientPsk.HasValue == false) throw new ArgumentException("psk");

        // The ID is the session ID followed by the Base64 form of the ticket bytes. Two tickets of
        // one session therefore differ only in their ticket part.
        Id = tlsOriginalSessionData.SessionId + Convert.ToBase64String(newSessionTicket.TicketData.ToByteArray());

        NewSessionTicket = newSessionTicket;
        OriginalSessionData = tlsOriginalSessionData;
        _cumulativeClientPsk = cumulativeClientPsk;
        _getCurrentUtcDateTimeFunc = getCurrentUtcDateTimeFunc;

        // Compute dates.
        CreationDate = getCurrentUtcDateTimeFunc();
        // Lifetime is in seconds. A value of 0 makes the ticket expire at the moment of creation.
        DateTime ticketExpiredOn = CreationDate.AddSeconds(newSessionTicket.Lifetime);
        // Validity is capped at seven days whatever lifetime was sent. For example, a lifetime of
        // 3600 gives ValidTo = creation + 1 h.
        DateTime sevenDays = CreationDate.AddDays(7);

        // Set valid to date - it's the smallest ticket/7 date.
        ValidTo = (ticketExpiredOn < sevenDays) ? ticketExpiredOn : sevenDays;
    }
    #endregion

    /// <summary>
    /// Gets the ticket ID.
    /// </summary>
    public string Id { get; private set; }

    /// <summary>
    /// Gets a server-generated session ticket.
    /// </summary>
    public NewSessionTicket NewSessionTicket { get; private set; }

    /// <summary>
    /// Gets the original session data (from which this ticket was created).
    /// </summary>
    public ServerSessionData OriginalSessionData { get; private set; }

    /// <summary>
    /// Gets the certificate pair of the original session.
    /// </summary>
    public CertificatePair CertificatePair
    {
        get { return OriginalSessionData.CertificatePair; }
    }

    /// <summary>
    /// Gets the pre-shared key associated with this ticket.
    /// </summary>
    public PreSharedKey2 PreSharedKey
    {
        get { return _cumulativeClientPsk; }
    }

    /// <summary>
    /// Gets the date on which this session was created.
    /// </summary>
    public DateTime CreationDate
    {
        get { return _creationDate; }
        private set { _creationDate = value; }
    }

    /// <summary>
    /// Gets the date til which this session is valid.
    /// </summary>
    public DateTime ValidTo
    {
        get { return _validTo; }
        private set { _validTo = value; }
    }

    /// <summary>
    /// Gets a value that indicates how much time has passed since this session ticket has been created.
    /// </summary>
    public TimeSpan Age
    {
        // Age depends on the injected clock and is negative if that clock is earlier than the
        // creation time.
        get { return _getCurrentUtcDateTimeFunc() - _creationDate; }
    }

    /// <summary>
    /// Gets a 'PskObfuscatedTicketAge' value representing this ticket age.
    /// </summary>
    public uint ObfuscatedTicketAge
    {
        get
        {
            // The age is truncated to whole milliseconds before AgeAddition is added.
            long timeSinceCreationMilliseconds = (long)Age.TotalMilliseconds;
            long ticketAgeAdd = NewSessionTicket.AgeAddition;

            long value = timeSinceCreationMilliseconds + ticketAgeAdd;
            const ulong unsignedOverflowLimit = 4294967296ul; // 2^32 overflow
            // This wraps into the 32-bit range. For example, an age of 1000 ms with an AgeAddition
            // of 4294967000 gives 704.
            uint result = (uint)((ulong)value % unsignedOverflowLimit);

            return result;
        }
    }

    /// <summary>
    /// Gets a value that indicates whether this instance is valid or not.
    /// </summary>
    public bool IsValid
    {
        // The comparison is strict, so the ticket is already invalid at the exact ValidTo instant.
        get { return _validTo > _getCurrentUtcDateTimeFunc(); }
    }

    /// <summary>
    /// Gets a value that indicates whether this instance is expired or not.
    /// </summary>
    public bool IsExpired
    {
        get { return IsValid == false; }
    }

    /// <summary>
    /// Gets a value that indicates whether the early data of this ticket has been used.
    /// </summary>
    public bool EarlyDataEnabled
    {
        // This is true once early data has been claimed, not while it is still available.
        get { return _replayLocker.IsSet; }
    }

    /// <summary>
    /// Tries to use the early data of this ticket. The early data is allowed to be used only once.
    /// </summary>
    /// <returns>True if the instance has been used for the first time; otherwise, false.</returns>
    public bool TryUseEarlyData()
    {
        // Only the first caller gets true. Every later call, including concurrent ones, gets
        // false.
        return _replayLocker.TryAcquire();
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return StringFormatter.Format("Id: {0}, CreationDate: {1}, ValidTo: {2}", Id, CreationDate, ValidTo);
    }
}
