using System;
using System.Collections.Concurrent;

/// <summary>
/// The server's store of the PSK session tickets it issued, by ticket identity (a GUID).
/// </summary>
internal interface IPskServiceCore : AeadCipher
{
	ConcurrentDictionary<Guid, SessionTicket> Sessions { get; }

	/// <summary>
	/// Issues and keeps a new ticket for the session.
	/// </summary>
	SessionTicket StoreSession(SessionId originalSessionData, ChannelStateBase keySchedule);

	Optional<SessionTicket> FindSession(Segment<byte> identity);

	Optional<SessionTicket> FindSessionByIdentity(Segment<byte> identity) => FindSession(identity);

	Optional<SessionTicket> RemoveSession(Segment<byte> identity)
	{
		Sessions.TryRemove(new Guid(identity.ToArray()), out SessionTicket ticket);
		return ticket;
	}
}
