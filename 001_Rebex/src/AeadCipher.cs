using System;
using System.Collections.Generic;

/// <summary>
/// Makes the PSK session tickets of a TLS 1.3 connection (RFC 8446 section 4.6.1) and the key
/// schedules of offered tickets (the early secret of each ticket's PSK, section 7.1).
/// </summary>
internal interface AeadCipher : IDisposable
{
	SessionTicket CreateSession(NewSessionTicket newSessionTicket, ChannelStateBase keySchedule, SessionId originalSessionData);

	IEnumerable<PskTicketWithKeySchedule> BuildKeySchedules(IEnumerable<SessionTicket> tickets, Segment<byte> transcriptRawData, RecordCounter2 requestContext);

	SessionTicket CreateTicket(NewSessionTicket newSessionTicket, ChannelStateBase keySchedule, SessionId originalSessionData)
		=> CreateSession(newSessionTicket, keySchedule, originalSessionData);

	IEnumerable<PskTicketWithKeySchedule> ProtectSessions(IEnumerable<SessionTicket> tickets, Segment<byte> transcriptRawData, RecordCounter2 requestContext)
		=> BuildKeySchedules(tickets, transcriptRawData, requestContext);

	IEnumerable<PskTicketWithKeySchedule> DeriveEarlySecrets(IEnumerable<SessionTicket> tickets, Segment<byte> transcriptRawData, RecordCounter2 requestContext)
		=> BuildKeySchedules(tickets, transcriptRawData, requestContext);
}
