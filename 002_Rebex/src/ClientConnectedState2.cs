/*
 * Handles the handshake messages that arrive once the connection is established, and stays in this
 * same state after each one. A ClientHello produces a PSK session ticket that is recorded in the
 * connection settings. A CertificateRequest runs client authentication after the handshake. A
 * KeyUpdate, or a local pseudo-message, rotates the traffic keys. Each handler chains its steps
 * through ResultMonadExtensions, binding every step to the previous result, and ends with a
 * StateTransition that carries any outgoing handshake contexts. The key handlers read Stage3 keys
 * and replace the shared Payload through KeyScheduleService, so the order of reading and assigning
 * decides which keys go with an outgoing message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

internal class ClientConnectedState2 : HandshakeConnectionState
{
    /// <summary>
    /// Appended to the alert text when CheckPostHandshakeAuthAllowed rejects a CertificateRequest.
    /// </summary>
    private const string PostHandshakeAuthNotAllowedMessage =
        "Post-Handshake Authentication is not allowed. ClientHello does not contain post_handshake_auth extension.";

    private readonly ICertificateHandler certificateService;
    /// <summary>
    /// Its Compute method is passed as a delegate to BuildCertificateEntries when a
    /// CertificateRequest is answered.
    /// </summary>
    private readonly TenthResource clientVerifyFinishedDataService;
    private readonly KeyScheduleService keyScheduleService;
    private readonly FourteenthResource pskSessionTicketService;
    private readonly IConnectionSettings tlsConnectionInfo;

    /// <summary>
    /// The base expects a Certificate message type. Every dependency is required, and a null one
    /// throws ArgumentNullException before any field is set.
    /// </summary>
    public ClientConnectedState2(
        IHandshakeFactory factory,
        HandshakeConnectionState previousState,
        IMessageSerializer serializer,
        KeyScheduleService keyScheduleService,
        ICertificateHandler certificateService,
        TenthResource clientVerifyFinishedDataService,
        FourteenthResource pskSessionTicketService,
        IConnectionSettings tlsConnectionInfo)
        : base(factory, serializer, previousState, HandshakeMessageType.Certificate)
    {
        if (keyScheduleService == null) throw new ArgumentNullException(nameof(keyScheduleService));
        if (certificateService == null) throw new ArgumentNullException(nameof(certificateService));
        if (clientVerifyFinishedDataService == null) throw new ArgumentNullException(nameof(clientVerifyFinishedDataService));
        if (pskSessionTicketService == null) throw new ArgumentNullException(nameof(pskSessionTicketService));
        if (tlsConnectionInfo == null) throw new ArgumentNullException(nameof(tlsConnectionInfo));

        this.keyScheduleService = keyScheduleService;
        this.certificateService = certificateService;
        this.clientVerifyFinishedDataService = clientVerifyFinishedDataService;
        this.pskSessionTicketService = pskSessionTicketService;
        this.tlsConnectionInfo = tlsConnectionInfo;
    }

    /// <summary>
    /// The ClientHello is processed first, and the ticket is built only from that result. The
    /// ticket is not sent, only added to the connection settings, so the transition carries no
    /// messages.
    /// </summary>
    protected override TlsResult<StateTransition> DispatchMessage(ClientHelloMessage3 message)
    {
        return ResultMonadExtensions.SelectManyWithResult(
            ProcessMessage(message),
            processed => CreatePskSessionTicket(message),
            (processed, ticket) => new StateTransition(this));
    }

    protected override TlsResult<StateTransition> DispatchMessage(CertificateRequestMessage2 request)
    {
        // The hash service is reset before use and disposed when the method leaves, so nothing
        // hashed earlier carries into this exchange.
        using (var hashService = HashService.GetValue().Reset())
        {
            // Validation is bound first: post-handshake auth must be allowed, the request context
            // must be non-empty, and the signature algorithms and certificate authorities
            // extensions are checked. Only then is the request passed to ProcessMessage.
            var contextChecked = ResultMonadExtensions.SelectManyWithResult(
                CheckPostHandshakeAuthAllowed(),
                allowed => ClientAuthMessages.CheckIsNonEmptyCertificateRequestContext(request),
                (allowed, context) => new AuthResultPair<Unit, Unit>(allowed, context));

            var algorithmsChecked = ResultMonadExtensions.SelectManyWithResult(
                contextChecked,
                previous => ClientAuthMessages.CheckSignatureAlgorithmsExtension(request),
                (previous, algorithms) => new SignatureAlgorithmsPair<AuthResultPair<Unit, Unit>, Unit>(previous, algorithms));

            var authoritiesChecked = ResultMonadExtensions.SelectManyWithResult(
                algorithmsChecked,
                previous => ClientAuthMessages.CheckCertificateAuthorities(request),
                (previous, authorities) => new CertificateAuthoritiesPair<SignatureAlgorithmsPair<AuthResultPair<Unit, Unit>, Unit>, Unit>(previous, authorities));

            var stored = ResultMonadExtensions.SelectManyWithResult(
                authoritiesChecked,
                previous => ProcessMessage(request),
                (previous, processed) => new StoreMessagePair<CertificateAuthoritiesPair<SignatureAlgorithmsPair<AuthResultPair<Unit, Unit>, Unit>, Unit>, HandshakeMessage2>(previous, processed));

            // A fresh, empty list collects outgoing messages. The same list object is handed to
            // both ProcessClientCertificateRequest and BuildCertificateEntries, and it is the list
            // returned in the transition.
            var withMessages = ResultMonadExtensions.Select(
                stored,
                previous => new MessagesPair<StoreMessagePair<CertificateAuthoritiesPair<SignatureAlgorithmsPair<AuthResultPair<Unit, Unit>, Unit>, Unit>, HandshakeMessage2>, List<HandshakeContext2>>(previous, new List<HandshakeContext2>()));

            // The current secrets are taken from Payload here, so Payload must hold a value at
            // this point.
            var withSecrets = ResultMonadExtensions.Select(
                withMessages,
                previous => new SecretsPair<MessagesPair<StoreMessagePair<CertificateAuthoritiesPair<SignatureAlgorithmsPair<AuthResultPair<Unit, Unit>, Unit>, Unit>, HandshakeMessage2>, List<HandshakeContext2>>, HandshakeStateBase>(previous, Payload.GetValue()));

            var withCertificate = ResultMonadExtensions.SelectManyWithResult(
                withSecrets,
                secrets => ClientAuthMessages.ProcessClientCertificateRequest(
                    request,
                    DataBuffer<CertificateChain>.Empty2,
                    secrets.LastSecrets,
                    FeatureFlags3.DisableExtensions,
                    secrets.TransparentFifth.Messages,
                    certificateService,
                    hashService,
                    this,
                    ExtensionHolder.AnyAlgorithms,
                    ExtensionHolder.AnyAlgorithms,
                    Logger),
                (secrets, chain) => new ClientCertificatePair<SecretsPair<MessagesPair<StoreMessagePair<CertificateAuthoritiesPair<SignatureAlgorithmsPair<AuthResultPair<Unit, Unit>, Unit>, Unit>, HandshakeMessage2>, List<HandshakeContext2>>, HandshakeStateBase>, Optional<CertificateChain>>(secrets, chain));

            var finished = ResultMonadExtensions.SelectManyWithResult(
                withCertificate,
                certificate => ClientAuthMessages.BuildCertificateEntries(
                    certificate.TransparentSixth.TransparentFifth.Messages,
                    FeatureFlags3.DisableExtensions,
                    clientVerifyFinishedDataService.Compute,
                    certificate.TransparentSixth.LastSecrets,
                    false,
                    hashService,
                    this),
                (certificate, entries) => new CreateFinishedPair<ClientCertificatePair<SecretsPair<MessagesPair<StoreMessagePair<CertificateAuthoritiesPair<SignatureAlgorithmsPair<AuthResultPair<Unit, Unit>, Unit>, Unit>, HandshakeMessage2>, List<HandshakeContext2>>, HandshakeStateBase>, Optional<CertificateChain>>, List<HandshakeContext2>>(certificate, entries));

            // The local chain is stored last, only after the certificate messages have been built.
            return ResultMonadExtensions.SelectManyWithResult(
                finished,
                result => StoreLocalCertificateChain(result.TransparentSeventh.ClientCertificate),
                (result, unit) => new StateTransition(this, result.TransparentSeventh.TransparentSixth.TransparentFifth.Messages.ToArray()));
        }
    }

    protected override TlsResult<StateTransition> DispatchMessage(KeyUpdateMessage message)
    {
        // AcceptKeyUpdate always succeeds, so every KeyUpdate reaches ProcessMessage.
        // ProcessKeyUpdate then yields zero or one response context, and ToEnumerable turns that
        // into an array of zero or one element.
        var accepted = ResultMonadExtensions.SelectManyWithResult(
            AcceptKeyUpdate(message),
            unit => ProcessMessage(message),
            (unit, processed) => new KeyMessagePair<Unit, HandshakeMessage2>(unit, processed));

        return ResultMonadExtensions.SelectManyWithResult(
            accepted,
            pair => ProcessKeyUpdate(message),
            (pair, response) => new StateTransition(this, OptionalExtensions.ToEnumerable(response).ToArray()));
    }

    protected override TlsResult<StateTransition> DispatchMessage(InitKeyUpdatePseudoMessage message)
    {
        // A locally triggered update: the pseudo-message is processed, and a KeyUpdate is built
        // with Request set to Active, the value that makes ProcessKeyUpdate send a reply. Then
        // SealKeys runs, and the outgoing context carries the keys SealKeys returned, not the new
        // Payload.
        var initiated = ResultMonadExtensions.SelectManyWithResult(
            ProcessMessage(message),
            processed => CreateKeyUpdate(),
            (processed, keyUpdate) => new PseudoKeyMessagePair<HandshakeMessage2, KeyUpdateMessage>(processed, keyUpdate));

        return ResultMonadExtensions.SelectManyWithResult(
            initiated,
            pair => SealKeys(),
            (pair, keys) => new StateTransition(this, new[]
            {
                new HandshakeContext2(pair.KeyUpdateRequiredMessage, keys.Share(), false, FeatureFlags3.DisableExtensions)
            }));
    }

    /// <summary>
    /// Serializes the new KeyUpdate and runs the serialized form through ProcessMessage, but
    /// returns the unserialized message object for the caller to wrap.
    /// </summary>
    private TlsResult<KeyUpdateMessage> CreateKeyUpdate()
    {
        var serialized = ResultMonadExtensions.SelectManyWithResult(
            ResultMonadExtensions.WrapResult(new KeyUpdateMessage(ChangeCipherKind.Active)),
            keyUpdate => SerializeMessage(keyUpdate),
            (keyUpdate, message) => new KeyUpdateSerializedPair<KeyUpdateMessage, HandshakeMessage2>(keyUpdate, message));

        return ResultMonadExtensions.SelectManyWithResult(
            serialized,
            pair => ProcessMessage(pair.SerializedMessage),
            (pair, processed) => pair.KeyUpdateRequired);
    }

    private TlsResult<HandshakeStateBase> SealKeys()
    {
        // Keys are read before Payload is replaced by Seal, so the returned keys are the ones read
        // before sealing, and these go with the outgoing KeyUpdate.
        var keys = ReadAsync(KeyScheduleStage.Stage3).GetValue();
        Payload = keyScheduleService.Seal(keys);
        return keys;
    }

    private TlsResult<PskSessionTicket> CreatePskSessionTicket(ClientHelloMessage3 clientHello)
    {
        // Uses the PSK modes offered in the ClientHello, the current Payload, which must hold a
        // value, and the connection summary.
        var ticket = pskSessionTicketService.CreateKey(clientHello.GetPskModes(), Payload.GetValue(), ConnectionSummary);
        tlsConnectionInfo.Entries.Add(ticket);
        return ticket;
    }

    private TlsResult<Unit> CheckPostHandshakeAuthAllowed()
    {
        // A CertificateRequest is accepted only while IsOptionsLocked is true. Otherwise the
        // result is an unexpected_message alert whose text names this check.
        if (!IsOptionsLocked)
        {
            return TlsAlert.UnexpectedMessageAlert("ClientConnectedState/checkPostHandshakeAuthAllowed - " + PostHandshakeAuthNotAllowedMessage);
        }

        return Unit.Value;
    }

    private TlsResult<Optional<HandshakeContext2>> ProcessKeyUpdate(KeyUpdateMessage message)
    {
        // Any Request other than Active gets no reply: the keys are opened into Payload and None
        // is returned. Active instead triggers a reply KeyUpdate.
        if (message.Request != ChangeCipherKind.Active)
        {
            return OpenKeys();
        }

        return ResultMonadExtensions.Select(RespondToKeyUpdate(), context => ListFactory.Some(context));
    }

    private Optional<HandshakeContext2> OpenKeys()
    {
        var keys = ReadAsync(KeyScheduleStage.Stage3).GetValue();
        Payload = keyScheduleService.Open(keys);
        return Optional<HandshakeContext2>.None;
    }

    private TlsResult<HandshakeContext2> RespondToKeyUpdate()
    {
        // The reply is marked Inactive, which this same code answers through OpenKeys without
        // replying, so a reply never triggers another reply here.
        var withResponse = ResultMonadExtensions.Select(
            UnpadKeys(),
            keys => new OldKeysResponsePair<HandshakeStateBase, KeyUpdateMessage>(keys, new KeyUpdateMessage(ChangeCipherKind.Inactive)));

        var serialized = ResultMonadExtensions.SelectManyWithResult(
            withResponse,
            pair => SerializeMessage(pair.KeyUpdateResponse),
            (pair, message) => new KeyUpdateSerializationPair<OldKeysResponsePair<HandshakeStateBase, KeyUpdateMessage>, HandshakeMessage2>(pair, message));

        // The context carries the keys read before Unpad replaced Payload, with both flags set to
        // true, unlike the false flag used for a locally started update.
        return ResultMonadExtensions.SelectManyWithResult(
            serialized,
            pair => ProcessMessage(pair.SerializedKeyUpdate),
            (pair, processed) => new HandshakeContext2(pair.PairedFirst.KeyUpdateResponse, pair.PairedFirst.OldKeys.Share(), true, true));
    }

    private TlsResult<HandshakeStateBase> UnpadKeys()
    {
        // ReadAsync is called before Payload is mapped through Unpad, and its value is returned
        // afterwards.
        var keys = ReadAsync(KeyScheduleStage.Stage3);
        Payload = OptionalExtensions.Map(Payload, state => keyScheduleService.Unpad(state));
        return keys.GetValue();
    }

    /// <summary>
    /// Always returns success, so it never stops the KeyUpdate chain.
    /// </summary>
    private static TlsResult<Unit> AcceptKeyUpdate(KeyUpdateMessage message) => Unit.Value;

    private TlsResult<Unit> StoreLocalCertificateChain(Optional<CertificateChain> clientCertificate)
    {
        // With no chosen certificate there is nothing to record, and the connection options stay
        // as they are.
        if (clientCertificate.IsEmpty)
        {
            return Unit.Value;
        }

        // LocalCertificateChain and the options each receive the result of a separate Clone call.
        LocalCertificateChain = clientCertificate.GetValue().Clone();

        var localChain = OptionalExtensions.Map(LocalCertificateChain, chain => chain.Clone());
        // The remote chain is carried over from the current Options, so only the local side of the
        // pair changes.
        var remoteChain = OptionalExtensions.Flatten(OptionalExtensions.Map(tlsConnectionInfo.Options, pair => pair.RemoteChain));
        tlsConnectionInfo.Options = new CertificatePair(localChain, remoteChain);

        return Unit.Value;
    }
}
