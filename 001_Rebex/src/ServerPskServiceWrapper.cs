/*
 * Forwards each PSK operation to a wrapped service: creating, storing and finding session tickets,
 * building key schedules and exposing the session dictionary. Subclasses override only the virtual
 * members they need. Disposal runs the subclass hook first, then disposes the wrapped service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

/// <summary>
/// Decorates <see cref="IPskServiceCore"/>.
/// </summary>
internal abstract class ServerPskServiceWrapper : IPskServiceCore, IPskTicketService, AeadCipher, IDisposable
{
    private readonly IPskServiceCore pskService;

    /// <summary>
    /// Null is rejected because every member dereferences the wrapped service.
    /// </summary>
    protected ServerPskServiceWrapper(IPskServiceCore serverPskServiceImpl)
    {
        if (serverPskServiceImpl == null)
            throw new ArgumentNullException(nameof(serverPskServiceImpl));

        this.pskService = serverPskServiceImpl;
    }

    /// <inheritdoc/>
    public virtual SessionTicket CreateSession(
        NewSessionTicket newSessionTicket,
        ChannelStateBase keySchedule,
        SessionId originalSessionData) => this.pskService.CreateSession(
            newSessionTicket, keySchedule, originalSessionData);

    /// <inheritdoc/>
    public virtual IEnumerable<PskTicketWithKeySchedule> BuildKeySchedules(
        IEnumerable<SessionTicket> tickets,
        Segment<byte> transcriptRawData,
        RecordCounter2 requestContext) =>
        this.pskService.BuildKeySchedules(tickets, transcriptRawData, requestContext);

    /// <inheritdoc/>
    public virtual SessionTicket StoreSession(
        SessionId originalSessionData,
        ChannelStateBase keySchedule) =>
        this.pskService.StoreSession(originalSessionData, keySchedule);

    /// <inheritdoc/>
    public virtual Optional<SessionTicket> FindSession(Segment<byte> identity) =>
        this.pskService.FindSession(identity);

    /// <inheritdoc/>
    public Optional<SessionTicket> FindSessionByIdentity(Segment<byte> identity) =>
        this.pskService.FindSessionByIdentity(identity);

    /// <summary>
    /// Exposes the wrapped service's session store so that subclasses can inspect or remove entries
    /// directly.
    /// </summary>
    public virtual ConcurrentDictionary<Guid, SessionTicket> Sessions =>
        this.pskService.Sessions;

    /// <inheritdoc/>
    public void Dispose()
    {
        Dispose(true);

        // Invocation order is meaningful. The wrapped service is disposed after this instance has released
        // its own resources.
        this.pskService.Dispose();
    }

    /// <summary>
    /// Empty hook for subclasses. It runs before the wrapped service is disposed, so a subclass can
    /// still use that service while it releases its own state.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }
}
