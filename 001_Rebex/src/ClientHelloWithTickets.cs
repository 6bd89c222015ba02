using System;
using System.Collections.Generic;

/// <summary>
/// Joins a client hello message together with the tickets and their early secrets.
/// </summary>
internal class ClientHelloWithTickets
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ClientHelloWithTickets"/> class.
	/// </summary>
	/// <param name="newClientHelloMessage">The client hello message.</param>
	/// <param name="ticketsWithEarlySecrets">The tickets together with their early secrets.</param>
	public ClientHelloWithTickets(
		ClientHelloMessage newClientHelloMessage,
		IEnumerable<PskTicketWithKeySchedule> ticketsWithEarlySecrets)
	{
		// Both parts are required; an empty ticket sequence is allowed.
		if (newClientHelloMessage == null)
			throw new ArgumentNullException(nameof(newClientHelloMessage));

		if (ticketsWithEarlySecrets == null)
			throw new ArgumentNullException(nameof(ticketsWithEarlySecrets));

		this.ClientHello = newClientHelloMessage;
		this.EarlySecretTickets = ticketsWithEarlySecrets;
	}

	/// <summary>
	/// Gets the client hello message.
	/// </summary>
	public ClientHelloMessage ClientHello { get; private set; }

	/// <summary>
	/// Gets the tickets together with their early secrets.
	/// </summary>
	public IEnumerable<PskTicketWithKeySchedule> EarlySecretTickets { get; private set; }
}
