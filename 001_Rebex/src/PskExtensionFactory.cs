/*
 * Builds the pre-shared-key extension of a client hello. CreatePskExtension offers one identity
 * and one binder per ticket, each binder built from the ticket's hash algorithm.
 * CreateClientHelloWithTickets derives early secrets for the tickets, computes binders over the
 * hello through ComputeBinders, and pairs the updated message with those tickets.
 */
using System.Collections.Generic;
using System.Linq;
using Rebex.Security.Cryptography;

internal static class PskExtensionFactory
{
	public static AsyncResult<ClientHelloWithTickets> CreateClientHelloWithTickets(
		ClientHelloMessage clientHello,
		ClientHandshakeSettings settings,
		IEnumerable<SessionTicket> tickets,
		Segment<PskIdentity> identities,
		AeadCipher cipher,
		BinderCalculator binderCalculator)
	{
		IEnumerable<PskTicketWithKeySchedule> ticketsWithEarlySecrets = cipher.DeriveEarlySecrets(
			tickets,
			Segment<byte>.Empty,
			settings.CreateParameters());

		// Then continues once the binder computation finishes, wrapping the updated message with
		// the same ticket sequence.
		return DeferredExtensions.Then<ClientHelloMessage, ClientHelloWithTickets>(
			ComputeBinders(clientHello, ticketsWithEarlySecrets, identities, Segment<byte>.Empty, binderCalculator),
			message => new ClientHelloWithTickets(message, ticketsWithEarlySecrets));
	}

	public static AsyncResult<ClientHelloMessage> ComputeBinders(
		ClientHelloMessage clientHello,
		IEnumerable<PskTicketWithKeySchedule> tickets,
		Segment<PskIdentity> identities,
		Segment<byte> transcriptPrefix,
		BinderCalculator binderCalculator)
	{
		// The binder input is the prefix followed by the hello's BinderBytes;
		// CreateClientHelloWithTickets passes an empty prefix, so only the hello bytes count.
		Segment<byte> transcriptHash = SegmentExtensions.Concat<byte>(transcriptPrefix, clientHello.BinderBytes);

		// One binder per ticket, kept in ticket order, from its derived key and its required hash
		// algorithm.
		BinderResult[] binders = tickets
			.Select(t => new Pair<BinderSecret, HashingAlgorithmId>(t.KeyScheduleResult.Keys.PrivateKey, t.RequiredHashAlgorithmId))
			.Select(p => binderCalculator.ComputeBinder((Secret)p.First, transcriptHash, p.Second))
			.ToArray();

		var extension = new PreSharedKeyExtension(new OfferedPsks(identities, (Segment<BinderResult>)binders));
		return (AsyncResult<ClientHelloMessage>)clientHello.AddPreSharedKey(extension);
	}

	public static PreSharedKeyExtension CreatePskExtension(IEnumerable<SessionTicket> tickets)
	{
		// Both arrays enumerate tickets in the same order, so identity n and binder n belong to
		// the same ticket.
		PskIdentity[] identities = tickets
			.Select(t => new PskIdentity(t.NewSessionTicket.Ticket, t.ObfuscatedAge))
			.ToArray();

		BinderResult[] binders = tickets
			.Select(t => new BinderResult(HashingAlgorithmIdExtensions.GetOrCreateBuffer(t.SessionData.HashAlgorithm)))
			.ToArray();

		var offeredPsks = new OfferedPsks((Segment<PskIdentity>)identities, (Segment<BinderResult>)binders);
		return new PreSharedKeyExtension(offeredPsks, true);
	}
}
