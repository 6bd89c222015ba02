/*
 * Wraps another CacheOwner and forwards each ticket-service call to it. A subclass can override
 * the virtual members to add behavior around the inner service and inherit plain pass-through for
 * the rest. The wrapper holds no session state of its own: sessions, lookups and key schedules all
 * come from the wrapped instance. Disposal runs the subclass's Dispose(bool) hook first and then
 * disposes the wrapped service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

/// <inheritdoc cref="CacheOwner" />
internal abstract class DelegatingPskService : CacheOwner, IServerPskService, FourteenthResource, IDisposable
{

    #region Fields
    /// <summary>
    /// Target of all delegation; it is set once in the constructor and is never null afterwards.
    /// </summary>
    private readonly CacheOwner _serverPskServiceImpl;
    #endregion

    #region Constructor
    protected DelegatingPskService(CacheOwner serverPskServiceImpl)
    {
        // Rejecting null here means no forwarding member needs its own null check.
        if (serverPskServiceImpl == null) throw new ArgumentNullException("serverPskServiceImpl");

        _serverPskServiceImpl = serverPskServiceImpl;
    }
    #endregion

    #region IPsKTicketService Implementation
    /// <inheritdoc />
    public virtual PskSessionTicket CreatePskSession(NewSessionTicket newSessionTicket, HandshakeStateBase keySchedule, ServerSessionData originalSessionData)
    {
        return _serverPskServiceImpl.CreatePskSession(newSessionTicket, keySchedule, originalSessionData);
    }

    /// <inheritdoc />
    public virtual IEnumerable<PskTicketWithKeySchedule> CreateKeySchedules(
        IEnumerable<PskSessionTicket> previousSessionTickets, DataBuffer<byte> rawTranscript,
        RecordCounter curveManipulator)
    {
        return _serverPskServiceImpl.CreateKeySchedules(previousSessionTickets, rawTranscript, curveManipulator);
    }

    /// <inheritdoc />
    public virtual PskSessionTicket StoreSession(ServerSessionData originalSessionData, HandshakeStateBase keySchedule)
    {
        return _serverPskServiceImpl.StoreSession(originalSessionData, keySchedule);
    }

    /// <inheritdoc />
    public virtual Optional<PskSessionTicket> RemoveSession(DataBuffer<byte> ticketId)
    {
        return _serverPskServiceImpl.RemoveSession(ticketId);
    }

    /// <inheritdoc />
    public Optional<PskSessionTicket> FindSession(DataBuffer<byte> ticketId)
    {
        return _serverPskServiceImpl.FindSession(ticketId);
    }

    /// <inheritdoc />
    public virtual ConcurrentDictionary<Guid, PskSessionTicket> Sessions
    {
        // Returns the inner service's dictionary reference itself, so changes made through it
        // affect the wrapped service's store.
        get { return _serverPskServiceImpl.Sessions; }
    }

    /// <inheritdoc cref="System.IDisposable.Dispose" />
    public void Dispose()
    {
        // The hook runs before the inner service is disposed, so an override can still call
        // through to it during cleanup.
        Dispose(true);
        _serverPskServiceImpl.Dispose();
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
    { }
    #endregion
}
