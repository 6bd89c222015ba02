/// <summary>
/// The server's PSK tickets as the handshake uses them: issued after the handshake, looked up and
/// consumed when a client offers one.
/// </summary>
internal interface IPskTicketService : IPskServiceCore
{
	Optional<SessionTicket> FindTicket(Segment<byte> identity) => FindSession(identity);

	Optional<SessionTicket> RemoveTicket(Segment<byte> identity) => RemoveSession(identity);

	SessionTicket IssueTicket(SessionId originalSessionData, ChannelStateBase keySchedule) => StoreSession(originalSessionData, keySchedule);
}
