/*
 * Issues, stores, finds and removes resumption tickets in an in-memory dictionary keyed by Guid.
 * StoreSession builds a NewSessionTicket whose ticket bytes are a fresh Guid. It passes that
 * ticket to the processor through the overridable CreatePskSession and files the result under the
 * same Guid. FindSession and RemoveSession later rebuild the Guid from presented bytes. Every
 * public member except Dispose throws after disposal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

/// <inheritdoc cref="CacheOwner" />
internal class ServerPskService : CacheOwner, IServerPskService, FourteenthResource, IDisposable
{
    #region Constants
    /// <summary>
    /// Upper bound for a new ticket's lifetime; a session that already carries a ticket only gets
    /// what remains of this hour.
    /// </summary>
    private const uint DefaultTicketLifetimeSeconds = 3600;
    #endregion

    #region Fields
    private bool _isDisposed;
    private readonly FourteenthResource _pskSessionTicketService;
    private readonly IRandomBytesGenerator _randomBytesGenerator;
    /// <summary>
    /// Store shared by StoreSession, FindSession, RemoveSession and the Sessions property, which
    /// hands this same instance to callers.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PskSessionTicket> _liveSessions;
    /// <summary>
    /// Source of per-ticket nonces; it is changed only through Interlocked.Increment, so concurrent
    /// StoreSession calls get distinct values until the int wraps.
    /// </summary>
    private int _liveSessions_counter;
    #endregion

    #region Constructor
    /// <summary>
    /// Initializes an instance of <see cref="ServerPskService"/> class.
    /// </summary>
    /// <param name="pskSessionTicketService">PSK ticket service.</param>
    /// <param name="randomBytesGenerator">Random number generator.</param>
    public ServerPskService(FourteenthResource pskSessionTicketService, IRandomBytesGenerator randomBytesGenerator)
    {
        if (pskSessionTicketService == null) throw new ArgumentNullException("pskSessionTicketService");
        if (randomBytesGenerator == null) throw new ArgumentNullException("randomBytesGenerator");

        _pskSessionTicketService = pskSessionTicketService;
        _randomBytesGenerator = randomBytesGenerator;
        _liveSessions_counter = 0;
        _isDisposed = false;
        _liveSessions = new ConcurrentDictionary<Guid, PskSessionTicket>();
    }
    #endregion

    /// <summary>
    /// Gets the stored sessions.
    /// </summary>
    public virtual ConcurrentDictionary<Guid, PskSessionTicket> Sessions
    {
        get
        {
            ValidateDisposeState();

            return _liveSessions;
        }
    }

    /// <inheritdoc />
    public virtual PskSessionTicket CreatePskSession(NewSessionTicket newSessionTicket, HandshakeStateBase keySchedule, ServerSessionData originalSessionData)
    {
        ValidateDisposeState();

        return _pskSessionTicketService.ReadSessionTicket(newSessionTicket, keySchedule, originalSessionData);
    }

    /// <inheritdoc />
    public virtual IEnumerable<PskTicketWithKeySchedule> CreateKeySchedules(
        IEnumerable<PskSessionTicket> previousSessionTickets, DataBuffer<byte> rawTranscript,
        RecordCounter curveManipulator)
    {
        ValidateDisposeState();

        return _pskSessionTicketService.CreatePskTicketsWithKeySchedule(previousSessionTickets, rawTranscript, curveManipulator);
    }

    /// <inheritdoc />
    public virtual PskSessionTicket StoreSession(ServerSessionData originalSessionData, HandshakeStateBase keySchedule)
    {
        ValidateDisposeState();

        // Validate input.
        if (originalSessionData == null) throw new ArgumentNullException("tlsOriginalSessionData");
        if (keySchedule == null) throw new ArgumentNullException("keySchedule");

        uint ageAddition = _randomBytesGenerator.GenerateRandomUInt32();
        // The first ticket gets the four bytes of 1, the next those of 2; BitConverter uses the
        // machine's byte order.
        byte[] nonce = BitConverter.GetBytes(Interlocked.Increment(ref _liveSessions_counter));
        Guid ticketId = Guid.NewGuid();

        // The lifetime is what is left of the previous ticket's hour, or a full hour when there is none.
        uint lifetime = originalSessionData.Tickets.Match<uint>(
            previousTicket =>
            {
                // Example: a previous ticket aged 1200.5 seconds leaves 2399.5, which the uint
                // cast truncates to 2399. An age of 3600 or more yields 0, and a session without a
                // ticket gets the full 3600.
                double ageSeconds = previousTicket.Age.TotalSeconds;
                if (ageSeconds >= DefaultTicketLifetimeSeconds)
                {
                    return 0u;
                }

                return (uint)(DefaultTicketLifetimeSeconds - ageSeconds);
            },
            () => DefaultTicketLifetimeSeconds);

        // The 16 Guid bytes make the ticket data non-empty, which NewSessionTicket requires.
        var ticket = new NewSessionTicket(lifetime, 
            ageAddition, 
            (DataBuffer<byte>)nonce,
            (DataBuffer<byte>)ticketId.ToByteArray());

        var result = CreatePskSession(ticket, keySchedule, originalSessionData);

        // The dictionary key is the Guid itself, while the returned ticket's Id is the session ID
        // joined with the Base64 of those bytes.
        _liveSessions.TryAdd(ticketId, result);

        return result;
    }

    /// <inheritdoc />
    public virtual Optional<PskSessionTicket> RemoveSession(DataBuffer<byte> ticketId)
    {
        ValidateDisposeState();

        // ticketId must hold exactly 16 bytes, or the Guid constructor throws. If the key is
        // absent, TryRemove leaves result null, and that null is converted to the returned
        // Optional.
        var internalTicketId = new Guid(ticketId.Span);

        PskSessionTicket result;
        _liveSessions.TryRemove(internalTicketId, out result);

        return result;
    }

    /// <inheritdoc />
    public virtual Optional<PskSessionTicket> FindSession(DataBuffer<byte> ticketId)
    {
        ValidateDisposeState();

        // Try to get.
        var id = new Guid(ticketId.ToByteArray());

        return DictionaryExtensions.GetValueOrNone<Guid, PskSessionTicket>(_liveSessions, id);
    }

    #region IPskTicketService Implementation
    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated calls return here, so the processor is disposed at most once.
        if (_isDisposed)
        {
            return;
        }

        Dispose(true);

        _isDisposed = true;
    }

    /// <summary>
    /// Releases unmanaged and managed resources.
    /// </summary>
    /// <param name="disposing">
    /// Indicates disposing call.
    /// <para/>
    /// <see langword="true"/> if disposing managed resources; otherwise false.
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
        // Overrides should call this base method so the processor is still disposed.
        _pskSessionTicketService.Dispose();
    }

    /// <summary>
    /// Validates dispose state of the instance.
    /// </summary>
    /// <exception cref="ObjectDisposedException">In the case the instance has been disposed.</exception>
    private void ValidateDisposeState()
    {
        if (_isDisposed)
        {
            ExceptionHelper.ThrowDisposed(GetType());
        }
    }
    #endregion
}
