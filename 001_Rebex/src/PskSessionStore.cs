/*
 * Keeps resumption session tickets in a concurrent dictionary keyed by a Guid whose bytes also
 * serve as the ticket id. StoreSession builds a NewSessionTicket with a lifetime, a random age
 * add, a counter-based nonce and a fresh Guid. The wrapped AeadCipher then creates the ticket, and
 * only after that is it stored. FindSession and RemoveSession rebuild the Guid from received
 * ticket bytes. Dispose also disposes the wrapped cipher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

internal class PskSessionStore : IPskServiceCore, IPskTicketService, AeadCipher, IDisposable
{
	private bool disposed;
	private readonly AeadCipher ticketService;
	private readonly RandomBytesGenerator randomGenerator;
	private readonly ConcurrentDictionary<Guid, SessionTicket> sessions;
	/// <summary>
	/// Incremented atomically for each stored session. Its 4 bytes, in platform byte order, form
	/// the ticket nonce.
	/// </summary>
	private int counter;

	public PskSessionStore(AeadCipher pskSessionTicketService, RandomBytesGenerator randomBytesGenerator)
	{
		if (pskSessionTicketService == null)
		{
			throw new ArgumentNullException("pskSessionTicketService");
		}

		if (randomBytesGenerator == null)
		{
			throw new ArgumentNullException("randomBytesGenerator");
		}

		ticketService = pskSessionTicketService;
		randomGenerator = randomBytesGenerator;
		sessions = new ConcurrentDictionary<Guid, SessionTicket>();
		counter = 0;
		disposed = false;
	}

	public ConcurrentDictionary<Guid, SessionTicket> Sessions
	{
		get
		{
			ThrowIfDisposed();
			return sessions;
		}
	}

	public SessionTicket CreateSession(NewSessionTicket newTicket, ChannelStateBase keySchedule, SessionId sessionId)
	{
		ThrowIfDisposed();
		return ticketService.CreateTicket(newTicket, keySchedule, sessionId);
	}

	public IEnumerable<PskTicketWithKeySchedule> BuildKeySchedules(IEnumerable<SessionTicket> tickets, Segment<byte> data, RecordCounter2 recordCounter)
	{
		ThrowIfDisposed();
		return ticketService.ProtectSessions(tickets, data, recordCounter);
	}

	public SessionTicket StoreSession(SessionId sessionId, ChannelStateBase keySchedule)
	{
		ThrowIfDisposed();
		if (sessionId == null)
		{
			throw new ArgumentNullException("tlsOriginalSessionData");
		}

		if (keySchedule == null)
		{
			throw new ArgumentNullException("keySchedule");
		}

		uint ageAdd = randomGenerator.NextUInt32();
		byte[] nonce = BitConverter.GetBytes(Interlocked.Increment(ref counter));
		Guid id = Guid.NewGuid();
		// Lifetime is 3600 seconds minus the existing ticket's age, floored at zero. An age of
		// 1000.4 s gives (uint)2599.6 = 2599, an age of 3600 s or more gives 0, and no prior
		// ticket gives 3600.
		NewSessionTicket newTicket = new NewSessionTicket(
			sessionId.Tickets.Match(
				existing => existing.Age.TotalSeconds >= 3600d ? 0U : (uint)(3600d - existing.Age.TotalSeconds),
				() => 3600U),
			ageAdd,
			nonce,
			id.ToByteArray());
		// The ticket is built before it is stored, so a failing CreateSession leaves the dictionary
		// unchanged.
		SessionTicket ticket = CreateSession(newTicket, keySchedule, sessionId);
		// The ticket is returned whatever TryAdd reports.
		sessions.TryAdd(id, ticket);
		return ticket;
	}

	public Optional<SessionTicket> RemoveSession(Segment<byte> ticketId)
	{
		ThrowIfDisposed();
		// Only the segment's own bytes are used here, as in FindSession; they must number exactly 16.
		Guid id = new Guid(ticketId.ToArray());
		// When no entry matches, the out value is default and is converted to the returned
		// Optional.
		sessions.TryRemove(id, out SessionTicket ticket);
		return ticket;
	}

	public Optional<SessionTicket> FindSession(Segment<byte> ticketId)
	{
		ThrowIfDisposed();
		// Unlike RemoveSession, this lookup leaves the entry in the dictionary.
		Guid id = new Guid(ticketId.ToArray());
		return Lookup.TryFind(sessions, id);
	}

	public void Dispose()
	{
		if (disposed)
		{
			return;
		}

		// The flag is set only after the wrapped cipher's Dispose returns, so if that call throws,
		// a later Dispose tries again.
		Dispose(true);
		disposed = true;
	}

	protected virtual void Dispose(bool disposing) => ticketService.Dispose();

	private void ThrowIfDisposed()
	{
		if (disposed)
		{
			ThrowHelper.ThrowObjectDisposed(GetType());
		}
	}
}
