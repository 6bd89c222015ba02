/*
 * Server-side PSK handshake state that adds session tickets and key updates to the base handshake
 * processing. After the base handles an EntryNewStateMessage, two NewSessionTicket messages are
 * built against the current record and appended to the handshakes of the state carried by the
 * message. For key updates, the application record is replaced through the key schedule service. A
 * peer update is applied directly, a peer request is answered with a NotRequested KeyUpdate, and a
 * locally initiated update sends a Requested KeyUpdate. Records is the state these paths read and
 * replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class PskServerHandshake : HandshakeConnectionStateBase
{
	private readonly IKeyScheduleService _keyScheduleService;
	private readonly IPskTicketService _pskTicketService;

	public PskServerHandshake(ConnectionContext context, CipherSuiteRegistry registry, HandshakeConnectionStateBase next,
	                          IKeyScheduleService keyScheduleService, IPskTicketService serverPskSessionTicketService)
		: base(context, registry, next, ConnectionInfo.ServerPsk)
	{
		// Both services are required, and a null argument throws before the instance can process
		// any message.
		if (keyScheduleService == null) throw new ArgumentNullException("keyScheduleService");
		if (serverPskSessionTicketService == null) throw new ArgumentNullException("serverPskSessionTicketService");

		_keyScheduleService = keyScheduleService;
		_pskTicketService = serverPskSessionTicketService;
	}

	protected override AsyncResult<StateTransition> ProcessMessage(EntryNewStateMessage message)
	{
		// Runs base processing and then TryCompleteHandshake, in that order. Their results travel
		// along in the pair, but the final transition is built from the state in the message.
		AsyncResult<FlagPair<StateTransition, bool>> completed = DeferredExtensions.SelectMany(
			base.ProcessMessage(message),
			transition => TryCompleteHandshake(),
			(transition, isComplete) => new FlagPair<StateTransition, bool>(transition, isComplete));

		// Ticket issuing is chained after the completion step.
		AsyncResult<FlightPair<FlagPair<StateTransition, bool>, IEnumerable<HandshakeContext>>> withTickets = DeferredExtensions.SelectMany(
			completed,
			pair => IssueTickets(),
			(pair, flights) => new FlightPair<FlagPair<StateTransition, bool>, IEnumerable<HandshakeContext>>(pair, flights));

		// message.NextState.GetValue() sits inside the selector, so it is evaluated only when the
		// chain reaches this step.
		AsyncResult<ResultPair<FlightPair<FlagPair<StateTransition, bool>, IEnumerable<HandshakeContext>>, StateTransition>> withNextState = DeferredExtensions.Select(
			withTickets,
			pair => new ResultPair<FlightPair<FlagPair<StateTransition, bool>, IEnumerable<HandshakeContext>>, StateTransition>(pair, message.NextState.GetValue()));

		// The result takes the NextState of the message's state, followed by its handshakes and
		// then the ticket contexts. ToArray enumerates the lazy ticket sequence here, which issues
		// the two tickets.
		return DeferredExtensions.Select(
			withNextState,
			result => new StateTransition(
				result.Second.NextState,
				(Segment<HandshakeContext>)((IEnumerable<HandshakeContext>)result.Second.Handshakes).Concat(result.First.Second).ToArray()));
	}

	protected override AsyncResult<StateTransition> ProcessMessage(KeyUpdateMessage message)
	{
		// AcceptKeyUpdate always yields Unit, so the message reaches ProcessHandshakeMessage
		// before HandlePeerKeyUpdate changes the records.
		AsyncResult<KeyPair<Unit, HandshakeMessage>> processed = DeferredExtensions.SelectMany(
			AcceptKeyUpdate(message),
			unit => ProcessHandshakeMessage(message),
			(unit, handled) => new KeyPair<Unit, HandshakeMessage>(unit, handled));

		// The state stays on this handshake, and the optional response context becomes the
		// transition's handshakes.
		return DeferredExtensions.SelectMany(
			processed,
			pair => HandlePeerKeyUpdate(message),
			(pair, context) => new StateTransition(this, (Segment<HandshakeContext>)Enumerables.ToEnumerable(context).ToArray()));
	}

	protected override AsyncResult<StateTransition> ProcessMessage(InitKeyUpdateMessage message)
	{
		// The incoming InitKeyUpdateMessage is processed first, and only then is a requesting
		// KeyUpdate built and processed.
		AsyncResult<SecretPair<HandshakeMessage, KeyUpdateMessage>> requested = DeferredExtensions.SelectMany(
			ProcessHandshakeMessage(message),
			handled => RequestKeyUpdate(),
			(handled, update) => new SecretPair<HandshakeMessage, KeyUpdateMessage>(handled, update));

		// The outgoing KeyUpdate context carries the application channel as it was before
		// derivation, retained rather than disposed, with the flag set to false.
		return DeferredExtensions.SelectMany(
			requested,
			pair => BeginOwnKeyUpdate(),
			(pair, channel) => new StateTransition(this, (Segment<HandshakeContext>)new[]
			{
				new HandshakeContext(pair.Second, (Optional<ChannelStateBase>)channel.Retain(), false, ExtensionFlags2.None)
			}));
	}

	/// <summary>
	/// Builds a Requested KeyUpdate, serializes it, passes the serialized form through
	/// ProcessHandshakeMessage and returns the unserialized message.
	/// </summary>
	private AsyncResult<KeyUpdateMessage> RequestKeyUpdate()
	{
		AsyncResult<KeyUpdateMessage> update = DeferredExtensions.Return(new KeyUpdateMessage(KeyUpdateRequest.Requested));

		AsyncResult<IdentityPair<KeyUpdateMessage, HandshakeMessage>> serialized = DeferredExtensions.SelectMany(
			update,
			updateMessage => SerializeMessage(updateMessage),
			(updateMessage, serializedMessage) => new IdentityPair<KeyUpdateMessage, HandshakeMessage>(updateMessage, serializedMessage));

		return DeferredExtensions.SelectMany(
			serialized,
			pair => ProcessHandshakeMessage(pair.Second),
			(pair, handled) => pair.First);
	}

	private AsyncResult<ChannelStateBase> BeginOwnKeyUpdate()
	{
		// The application record is removed before Records is replaced with DeriveForUpdate of it.
		// The old channel goes back to the caller, which retains it for the outgoing KeyUpdate.
		ChannelStateBase current = RemoveRecord(HandshakeContext3.Application).GetValue();
		Records = (Optional<ChannelStateBase>)_keyScheduleService.DeriveForUpdate(current);
		return (AsyncResult<ChannelStateBase>)current;
	}

	private AsyncResult<IEnumerable<HandshakeContext>> IssueTickets()
	{
		// The channel is read once, so every ticket in the sequence is issued against the same
		// record.
		ChannelStateBase channel = Records.GetValue();
		// The sequence is lazy, so each enumeration issues two fresh tickets. Each serialization
		// chain is awaited synchronously through Result.
		return DeferredExtensions.Return(Enumerable.Range(0, 2).Select(index =>
		{
			var ticket = new NewSessionTicketMessage(_pskTicketService.IssueTicket(Context, channel).Ticket);
			return new HandshakeContext(
				DeferredExtensions.Bind<HandshakeMessage, HandshakeMessage>(SerializeMessage(ticket), ProcessHandshakeMessage).Result,
				(Optional<ChannelStateBase>)channel,
				false,
				ExtensionFlags2.None);
		}));
	}

	/// <summary>
	/// Accepts every KeyUpdate unconditionally and ignores the message.
	/// </summary>
	private static AsyncResult<Unit> AcceptKeyUpdate(KeyUpdateMessage message) => (AsyncResult<Unit>)Unit.Value;

	private AsyncResult<Optional<HandshakeContext>> HandlePeerKeyUpdate(KeyUpdateMessage message)
	{
		// A KeyUpdate not marked Requested only rotates keys and yields no context, while a
		// Requested one also produces a response context.
		if (message.KeyUpdate != KeyUpdateRequest.Requested) return (AsyncResult<Optional<HandshakeContext>>)ApplyPeerKeyUpdate();

		return DeferredExtensions.Select(RespondToKeyUpdate(), MaybeFactory.Some<HandshakeContext>);
	}

	private Optional<HandshakeContext> ApplyPeerKeyUpdate()
	{
		ChannelStateBase current = RemoveRecord(HandshakeContext3.Application).GetValue();
		Records = (Optional<ChannelStateBase>)_keyScheduleService.DeriveForPeerUpdate(current);
		// The response paths retain the removed channel for their outgoing message, but this path
		// disposes it once its successor has been derived.
		current.Dispose();
		return Optional<HandshakeContext>.None;
	}

	private AsyncResult<HandshakeContext> RespondToKeyUpdate()
	{
		// Pairs the channel removed by RotateForResponse with a NotRequested KeyUpdate.
		AsyncResult<TicketPair<ChannelStateBase, KeyUpdateMessage>> response = DeferredExtensions.Select(
			RotateForResponse(),
			channel => new TicketPair<ChannelStateBase, KeyUpdateMessage>(channel, new KeyUpdateMessage(KeyUpdateRequest.NotRequested)));

		AsyncResult<TicketKeyPair<TicketPair<ChannelStateBase, KeyUpdateMessage>, HandshakeMessage>> serialized = DeferredExtensions.SelectMany(
			response,
			pair => SerializeMessage(pair.Second),
			(pair, serializedMessage) => new TicketKeyPair<TicketPair<ChannelStateBase, KeyUpdateMessage>, HandshakeMessage>(pair, serializedMessage));

		// The response context carries the pre-rotation channel, retained, with the flag set to
		// true, unlike the locally initiated update.
		return DeferredExtensions.SelectMany(
			serialized,
			pair => ProcessHandshakeMessage(pair.Second),
			(pair, handled) => new HandshakeContext(pair.First.Second, (Optional<ChannelStateBase>)pair.First.First.Retain(), true, ExtensionFlags2.None));
	}

	private AsyncResult<ChannelStateBase> RotateForResponse()
	{
		Optional<ChannelStateBase> removed = RemoveRecord(HandshakeContext3.Application);
		// Records is mapped after the removal, so DeriveNext applies to whatever Records holds at
		// that point, while the removed channel is returned.
		Records = Enumerables.Map(Records, channel => _keyScheduleService.DeriveNext(channel));
		return (AsyncResult<ChannelStateBase>)removed.GetValue();
	}
}
