/*
 * Handles the key-update state of the handshake. It reacts to a received KeyUpdate, starts a key
 * update when asked, and on entering a new state adds two session-ticket messages after that
 * state's own handshakes. Each dispatch chains its steps through ResultMonadExtensions, so each
 * later step works on the value the step before it produced. Key material lives in the inherited
 * Payload. Each path reads the application-stage keys with ReadAsync and then replaces Payload
 * with keys derived by the key schedule service, so the read has to come before the replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class PskSessionTicketHandler : HandshakeConnectionState
{
    /// <summary>
    /// Derives the sending, receiving and next keys that replace Payload during a key update.
    /// </summary>
    private readonly KeyScheduleService keyScheduleService;

    /// <summary>
    /// Issues the session tickets that CreateSessionTickets builds from the connection summary and
    /// the current Payload.
    /// </summary>
    private readonly IServerPskService serverPskSessionTicketService;

    /// <summary>
    /// コンストラクター
    /// </summary>
    public PskSessionTicketHandler(IHandshakeFactory factory, IMessageSerializer serializer, HandshakeConnectionState next, KeyScheduleService keyScheduleService, IServerPskService serverPskSessionTicketService)
        : base(factory, serializer, next, HandshakeMessageType.KeyUpdate)
    {
        // Both services are checked here, so a missing one fails when the handler is built rather
        // than at the first key update or ticket.
        if (keyScheduleService is null) throw new ArgumentNullException(nameof(keyScheduleService));

        if (serverPskSessionTicketService is null)
        {
            throw new ArgumentNullException(nameof(serverPskSessionTicketService));
        }

        this.keyScheduleService = keyScheduleService;
        this.serverPskSessionTicketService = serverPskSessionTicketService;
    }

    /// <summary>
    /// The transition from the base dispatch and the validation result only act as gates. The
    /// returned transition comes from message.NewState, with that state's handshakes first and the
    /// two tickets after them, so a new state carrying 3 handshakes yields 5.
    /// </summary>
    protected override TlsResult<StateTransition> DispatchMessage(EntryNewStatePseudoMessage message)
    {
        var validated = ResultMonadExtensions.SelectManyWithResult(
            base.DispatchMessage(message),
            transition => ValidateHandshake(),
            (transition, isValid) => transition);
        var withTickets = ResultMonadExtensions.SelectManyWithResult(
            validated,
            transition => CreateSessionTickets(),
            (transition, tickets) => tickets);
        var withNewState = ResultMonadExtensions.Select(
            withTickets,
            tickets => (tickets, newState: message.NewState.GetValue()));
        return ResultMonadExtensions.Select(
            withNewState,
            entry => new StateTransition(entry.newState.NextState, Enumerable.Concat<HandshakeContext2>(entry.newState.Handshakes, entry.tickets).ToArray()));
    }

    /// <summary>
    /// Accepts the key update and processes it, then stays in this state with zero or one outgoing
    /// context, depending on whether a response is sent.
    /// </summary>
    protected override TlsResult<StateTransition> DispatchMessage(KeyUpdateMessage message)
    {
        var processed = ResultMonadExtensions.SelectManyWithResult(
            AcceptKeyUpdate(message),
            unit => ProcessMessage(message),
            (unit, handshake) => handshake);
        return ResultMonadExtensions.SelectManyWithResult(
            processed,
            handshake => RespondToKeyUpdate(message),
            (handshake, response) => new StateTransition(this, OptionalExtensions.ToEnumerable(response).ToArray()));
    }

    /// <summary>
    /// Sends an update request and then rotates the sending keys, staying in this state. The single
    /// context carries the request together with the keys that were current before the rotation.
    /// </summary>
    protected override TlsResult<StateTransition> DispatchMessage(InitKeyUpdatePseudoMessage message)
    {
        var keyUpdate = ResultMonadExtensions.SelectManyWithResult(
            ProcessMessage(message),
            processed => SendKeyUpdateRequest(),
            (processed, update) => update);
        return ResultMonadExtensions.SelectManyWithResult(
            keyUpdate,
            update => UpdateSendingKeys(),
            (update, previousKeys) => new StateTransition(this, new[] { new HandshakeContext2(update, previousKeys.Share(), false, FeatureFlags3.EnableSni) }));
    }

    /// <summary>
    /// Builds a request-type update, serializes and processes it, and returns the message object
    /// itself rather than its serialized form.
    /// </summary>
    private TlsResult<KeyUpdateMessage> SendKeyUpdateRequest()
    {
        var serialized = ResultMonadExtensions.SelectManyWithResult(
            ResultMonadExtensions.WrapResult(new KeyUpdateMessage(ChangeCipherKind.Active)),
            update => SerializeMessage(update),
            (update, message) => (update, message));
        return ResultMonadExtensions.SelectManyWithResult(
            serialized,
            entry => ProcessMessage(entry.message),
            (entry, processed) => entry.update);
    }

    private TlsResult<HandshakeStateBase> UpdateSendingKeys()
    {
        // The current keys are read before Payload is replaced. They are returned rather than
        // disposed, because the caller shares them into the outgoing context.
        HandshakeStateBase current = ReadAsync(KeyScheduleStage.Application).GetValue();
        this.Payload = this.keyScheduleService.DeriveSendingKeys(current);
        return current;
    }

    private TlsResult<IEnumerable<HandshakeContext2>> CreateSessionTickets()
    {
        // Payload is read once, so both tickets are issued against the same key state.
        var state = this.Payload.GetValue();
        // Range(0, 2) yields two tickets. Select is deferred, so the tickets are issued and
        // serialized only when the sequence is enumerated, which here happens at ToArray in
        // DispatchMessage.
        return ResultMonadExtensions.WrapResult(Enumerable.Range(0, 2).Select(index =>
        {
            var ticketMessage = new ClientHelloMessage3(this.serverPskSessionTicketService.IssueSessionTicket(ConnectionSummary, state).Content);
            return new HandshakeContext2(ResultMonadExtensions.Bind(SerializeMessage(ticketMessage), message => ProcessMessage(message)).Value, state, false, FeatureFlags3.EnableSni);
        }));
    }

    /// <summary>
    /// Accepts every key update; Unit.Default converts implicitly to a successful result.
    /// </summary>
    private static TlsResult<Unit> AcceptKeyUpdate(KeyUpdateMessage keyUpdate) => Unit.Default;

    private TlsResult<Optional<HandshakeContext2>> RespondToKeyUpdate(KeyUpdateMessage keyUpdate)
    {
        // Any request value other than Active updates only the receiving keys and sends nothing
        // back; Active triggers a response.
        if (keyUpdate.Request != ChangeCipherKind.Active) return UpdateReceivingKeys();
        return ResultMonadExtensions.Select(SendKeyUpdateResponse(), response => ListFactory.Some(response));
    }

    private Optional<HandshakeContext2> UpdateReceivingKeys()
    {
        HandshakeStateBase current = ReadAsync(KeyScheduleStage.Application).GetValue();
        this.Payload = this.keyScheduleService.DeriveReceivingKeys(current);
        // The previous keys are disposed here, since no outgoing message holds them.
        current.Dispose();
        return Optional<HandshakeContext2>.None;
    }

    private TlsResult<HandshakeContext2> SendKeyUpdateResponse()
    {
        // AdvanceKeys runs first, so the response is tied to the keys in use before the rotation.
        // The reply carries Inactive and is marked true, unlike the context built on the request
        // path.
        var response = ResultMonadExtensions.Select(
            AdvanceKeys(),
            previousKeys => (previousKeys, update: new KeyUpdateMessage(ChangeCipherKind.Inactive)));
        var serialized = ResultMonadExtensions.SelectManyWithResult(
            response,
            pair => SerializeMessage(pair.update),
            (pair, message) => (pair, message));
        return ResultMonadExtensions.SelectManyWithResult(
            serialized,
            entry => ProcessMessage(entry.message),
            (entry, processed) => new HandshakeContext2(entry.pair.update, entry.pair.previousKeys.Share(), true, FeatureFlags3.EnableSni));
    }

    private TlsResult<HandshakeStateBase> AdvanceKeys()
    {
        Optional<HandshakeStateBase> current = ReadAsync(KeyScheduleStage.Application);
        // Map leaves Payload as None when it holds no value. Otherwise Payload becomes the next
        // keys, after the current ones were captured above.
        this.Payload = OptionalExtensions.Map(this.Payload, state => this.keyScheduleService.DeriveNextKeys(state));
        return current.GetValue();
    }
}
