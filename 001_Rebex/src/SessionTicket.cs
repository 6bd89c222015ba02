using System;

/// <summary>
/// Represents a TLS PSK session ticket.
/// </summary>
internal class SessionTicket
{
    private string _id;
    public string Id
    {
        get => this._id;
        private set => this._id = value;
    }

    private NewSessionTicket _identity;
    public NewSessionTicket NewSessionTicket
    {
        get => this._identity;
        private set => this._identity = value;
    }

    public NewSessionTicket Ticket => this._identity;

    private SessionId _data;
    public SessionId SessionData
    {
        get => this._data;
        private set => this._data = value;
    }

    public ChainHolder Protocol => this.SessionData.CertificatePair;

    /// <summary>
    /// Gets the pre-shared key associated with this session ticket.
    /// </summary>
    [Sensitive]
    private readonly PreSharedKey2 _pskBinder;
    public PreSharedKey2 Psk => this._pskBinder;

    [Sensitive]
    private DateTime _creationUtcDate;
    public DateTime CreationDate
    {
        get => this._creationUtcDate;
        private set => this._creationUtcDate = value;
    }

    [Sensitive]
    private DateTime _expirationUtcDate;

    /// <summary>
    /// Gets the date and time at which the PSK expires.
    /// </summary>
    public DateTime ValidTo
    {
        get => this._expirationUtcDate;
        private set => this._expirationUtcDate = value;
    }
    
    /// <summary>
    /// Gets the age of the session ticket under the current date and time.
    /// </summary>
    public TimeSpan Age => this._getCurrentUtcDateTimeFunc() - this._creationUtcDate;

    /// <summary>
    /// Gets the age of the PSK in association with its obfuscated representation.
    /// </summary>
    public uint ObfuscatedAge
    {
        get
        {
            // A negative age, seen when the clock goes backwards, becomes a very large value once
            // it is cast to ulong before the wrap.
            var totalMilliseconds = (long) Age.TotalMilliseconds;
            var ticketAgeAdd = this.NewSessionTicket.AgeAdd;
            // The age is computed modulo 2^32; for example 5000 ms with AgeAdd 4294967290 wraps to
            // 4994.
            var ageMods = ((ulong) totalMilliseconds + ticketAgeAdd) %
                          4294967296UL; // 4294967296 = 2^32 (uint.MaxValue + 1)
            return (uint) ageMods;
        }
    }

    /// <summary>
    /// A ticket counts as expired from the exact instant ValidTo is reached, since the comparison
    /// is inclusive.
    /// </summary>
    public bool IsExpired => this._getCurrentUtcDateTimeFunc() >= this._expirationUtcDate;
    public bool IsValid => !this.IsExpired;

    /// <summary>
    /// Gets a value indicating whether this session ticket has already been used.
    /// </summary>
    public bool IsInUse => this._cannotBeUsedFlag.IsLocked;

    private readonly Func<DateTime> _getCurrentUtcDateTimeFunc;
    private readonly AtomicLatch _cannotBeUsedFlag;

    /// <summary>
    /// Initializes a new instance of the <see cref="SessionTicket"/> class.
    /// </summary>
    /// <param name="newSessionTicket">Specifies data about a new session ticket.</param>
    /// <param name="originalSessionData">Specifies the original (first) TLS handshake.</param>
    /// <param name="psk">Specifies the unique key that was shared by both the client and the server.</param>
    /// <param name="getCurrentUtcDateTimeFunc">Specifies a function that retrieves the current date.</param>
    public SessionTicket(
        NewSessionTicket newSessionTicket,
        SessionId originalSessionData,
        PreSharedKey2 psk,
        Func<DateTime> getCurrentUtcDateTimeFunc)
    {
        if (newSessionTicket == null)
            throw new ArgumentNullException(nameof(newSessionTicket));
        if (originalSessionData == null)
            throw new ArgumentNullException("tlsOriginalSessionData");
        if (getCurrentUtcDateTimeFunc == null)
            throw new ArgumentNullException(nameof(getCurrentUtcDateTimeFunc));
        if (!psk.IsValid)
            throw new ArgumentException(nameof(psk));

        // The Id combines the session Id with the Base64 ticket, so equal tickets from different
        // sessions get different Ids.
        this.Id = originalSessionData.Id +
            Convert.ToBase64String(newSessionTicket.Ticket.ToArray());
        this.NewSessionTicket = newSessionTicket;
        this._pskBinder = psk;
        this._getCurrentUtcDateTimeFunc = getCurrentUtcDateTimeFunc;
        this.SessionData = originalSessionData;
        this._creationUtcDate = this._getCurrentUtcDateTimeFunc();

        // The lifetime is capped at seven days; for example a 900000 s lifetime still expires
        // after 604800 s.
        var expirationDateFromIdentity = this.CreationDate.AddSeconds(newSessionTicket.Lifetime);
        var expirationDateFromSessionTicket = this.CreationDate.AddDays(7.0);

        this.ValidTo = expirationDateFromIdentity < expirationDateFromSessionTicket
            ? expirationDateFromIdentity
            : expirationDateFromSessionTicket;

        // Initialize the _cannotBeUsedFlag field to indicate this session ticket was not used.
        this._cannotBeUsedFlag = new AtomicLatch();
    }

    /// <summary>
    /// Tries to mark this session ticket as used so that it cannot be used again.
    /// </summary>
    public bool TryAcquire() => this._cannotBeUsedFlag.TryAcquire();

    public override string ToString() =>
        StringFormatter.Format("Id: {0}, CreationDate: {1}, ValidTo: {2}",
            new object[] { this.Id, this.CreationDate, this.ValidTo });
}
