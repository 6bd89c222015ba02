/*
 * Validates a TLS 1.3 ClientHello on the server side and decides whether to answer with a
 * ServerHello or a HelloRetryRequest. DispatchMessage chains the checks through the TlsResult
 * monad: legacy version, supported versions, compression, SNI, ALPN, cipher suite, PSK ticket,
 * named group, then the two signature-scheme lists. The first failing step returns its alert, and
 * every later step is skipped. The values collected along the way feed isHelloRetryRequired and
 * then createResponse, which either records a HelloRetryRequest or builds a
 * ServerHelloPseudoMessage for the next state. The PSK service and the notify service are shared
 * collaborators that the selection and response steps call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Cryptography;

internal class ServerReceivedClientHelloState : HandshakeConnectionState
{
    /// <summary>
    /// Alert wording for each check. The methods embed the same text in their alert strings, each
    /// prefixed with the class and method name so the failing check can be found from the alert.
    /// </summary>
    private const string supportedVersionExtMultipleMsg = "SupportedVersions extension - invalid number of extensions (expected 1).";
    private const string supportedVersionExtWrongDataMsg = "SupportedVersions extension - SupportedVersions does not have valid Versions property.";
    private const string supportedVersionExtMissingTls13Msg = "SupportedVersions extension - expected Tls13 version.";

    public const string NoCommonCipherSuiteMessage = "No common cipher suite found.";
    public const string RetryCipherSuiteMismatchMessage = "(Updated second) ClientHello does not contain cipher suite selected by the HelloRetryRequest message.";

    public const string NoCommonNamedGroupMessage = "No common named group found.";

    public const string NoCommonSignatureAlgorithmsMessage = "No common signature algorithms.";

    private const string selectNamedGroupKeyShareExtMultipleMsg = "KeyShare extension - invalid number of extensions (expected 1).";
    private const string selectNamedGroupSupGroupsMultipleMsg = "SupportedGroups (named group) extension - invalid number of extensions (expected 1).";
    private const string selectNamedKeyExtNotEmptyMsg = "SupportedGroups (named group) extension - invalid number of extensions (expected 1 because Key Share Extension is not empty).";

    private const string checkSignatureAlgoMultipleMsg = "Signature algorithms extension - invalid number of extensions (expected 1).";
    private const string checkSignatureAlgoCertMultipleMsg = "Signature algorithms cert extension - invalid number of extensions (expected 0 or 1).";

    private const string checkLegacyComprMustBeZeroMsg = "ClientHello.LegacyCompressionMethods must contain exactly one byte, set to zero.";

    private const string selectPskPskMultipleMsg = "PresharedKey extension - invalid number of extensions (expected 0 or 1).";
    private const string selectPskPskMiddleMsg = "PresharedKey must be the last extension in the ClientHello.";
    private const string selectPskPskModeMultipleMsg = "PresharedKey exchange modes extension  - invalid number of extensions (expected 1 beacuse PresharedKeyExtension is present).";

    private const string checkLegacyVersionMustBeTlsMsg = "The ClientHello legacy_version field must be set to 0x0303 (TLS 1.2).";

    private const string parseAlpnMultipleMsg = "Application-Layer Protocol Negotiation extension (ALPN) - invalid number of extensions (expected 0 or 1).";
    private const string parseAlpnNullNotAllowedMsg = "Application-Layer Protocol Negotiation extension (ALPN) - empty extension data is not allowed.";

    private const string parseSniMultipleMsg = "Server Name Indication extension (SNI) - invalid number of extensions (expected 0 or 1).";
    private const string parseSniNullNotAllowedMsg = "Server Name Indication extension (SNI) - empty extension data is not allowed.";
    private const string parseSniTypesMustBeUniqueMsg = "Server Name Indication extension - server name types shall be unique.";

    /// <summary>
    /// Maps a negotiated cipher suite to its hash algorithm and creates hash providers. Both the
    /// PSK filter and the retry transcript hash depend on this mapping.
    /// </summary>
    private readonly HashServiceProvider hashServiceProviderError;

    /// <summary>
    /// Looks up PSK session tickets by the identity the client offers, and removes a ticket once it
    /// has been picked.
    /// </summary>
    private readonly IServerPskService pskSessionTicketService;
    /// <summary>
    /// Is told the server name, ALPN list and whether a PSK was chosen, before the ServerHello is
    /// built. The ServerHello takes its final server name and application protocol from the object
    /// handed to it.
    /// </summary>
    private readonly ClientHelloNotifyService clientHelloNotifyService;

    public ServerReceivedClientHelloState(
        IHandshakeFactory handshakeFactory,
        IMessageSerializer messageSerializer,
        HandshakeConnectionState parentState,
        HashServiceProvider hashServiceProvider,
        IServerPskService serverPskSessionTicketService,
        ClientHelloNotifyService clientHelloNotifyService)
        : base(handshakeFactory, messageSerializer, parentState, HandshakeMessageType.ServerHelloDone)
    {
        // Each collaborator is checked before any field is set, so a constructed state never holds
        // a null service.
        if (hashServiceProvider == null)
            throw new ArgumentNullException(nameof(hashServiceProvider));

        if (serverPskSessionTicketService == null)
            throw new ArgumentNullException(nameof(serverPskSessionTicketService));

        if (clientHelloNotifyService == null)
            throw new ArgumentNullException(nameof(clientHelloNotifyService));

        this.hashServiceProviderError = hashServiceProvider;

        this.pskSessionTicketService = serverPskSessionTicketService;
        this.clientHelloNotifyService = clientHelloNotifyService;
    }

    protected override TlsResult<StateTransition> DispatchMessage(EntryNewStatePseudoMessage message)
    {
        // Runs the base entry handling first, then pairs its result with the most recent
        // ClientHello. After a HelloRetryRequest, Last picks the second, updated ClientHello
        // rather than the first.
        var withClientHello = ResultMonadExtensions.Select(
            base.DispatchMessage(message),
            transition => new { Transition = transition, ClientHello = this.GetMessagesOfType<ClientHelloMessage2>().Last<ClientHelloMessage2>() });
        // The transition from the base dispatch is dropped. The returned transition is the one
        // produced by handling the ClientHello.
        return ResultMonadExtensions.SelectManyWithResult(
            withClientHello,
            pair => this.HandleMessage(pair.ClientHello),
            (pair, transition) => transition);
    }

    protected override TlsResult<StateTransition> DispatchMessage(ClientHelloMessage2 message)
    {
        // The legacy_version check runs first; its value is only a gate. The negotiated version
        // comes from the SupportedVersions extension.
        var version = ResultMonadExtensions.SelectManyWithResult(
            checkLegacyVersion(message),
            legacyVersion => checkSupportedVersionExtension(message),
            (legacyVersion, selectedVersion) => new { SelectedVersion = selectedVersion });
        // Compression only has to pass validation; the accumulated state flows on unchanged.
        var compression = ResultMonadExtensions.SelectManyWithResult(
            version,
            state => checkLegacyCompression(message),
            (state, legacyCompression) => state);
        var serverNames = ResultMonadExtensions.SelectManyWithResult(
            compression,
            state => parseSni(message),
            (state, sni) => new { state.SelectedVersion, ServerNames = sni });
        var alpnNames = ResultMonadExtensions.SelectManyWithResult(
            serverNames,
            state => parseAlpn(message),
            (state, alpn) => new { state.SelectedVersion, state.ServerNames, AlpnNames = alpn });
        // Assumes a StartPseudoMessage was recorded for this handshake. GetValue reads it without
        // a presence check, and its Options supply the server's allowed suites, groups and
        // signature schemes.
        var start = ResultMonadExtensions.Select(
            alpnNames,
            state => new { state.SelectedVersion, state.ServerNames, state.AlpnNames, StartMessage = this.GetSingleMessageOfType<StartPseudoMessage>().GetValue() });
        var settings = ResultMonadExtensions.Select(
            start,
            state => new { state.SelectedVersion, state.ServerNames, state.AlpnNames, state.StartMessage, Settings = state.StartMessage.Options });
        // The cipher suite is chosen before the PSK because a ticket is only usable when its hash
        // algorithm matches the suite's hash.
        var cipherSuite = ResultMonadExtensions.SelectManyWithResult(
            settings,
            state => this.trySelectCipherSuiteId(message, state.Settings),
            (state, selected) => new { state.SelectedVersion, state.ServerNames, state.AlpnNames, state.StartMessage, state.Settings, CipherSuite = selected });
        var psk = ResultMonadExtensions.SelectManyWithResult(
            cipherSuite,
            state => this.TrySelectPskSessionTicket(message, state.CipherSuite, state.ServerNames),
            (state, selected) => new { state.SelectedVersion, state.ServerNames, state.AlpnNames, state.StartMessage, state.Settings, state.CipherSuite, Psk = selected });
        // Group selection receives the PSK result because a ClientHello without SupportedGroups is
        // acceptable only when a PSK allowing PSK-only key exchange was selected.
        var namedGroup = ResultMonadExtensions.SelectManyWithResult(
            psk,
            state => SelectNamedGroup(message, state.Settings, state.Psk),
            (state, selected) => new { state.SelectedVersion, state.ServerNames, state.AlpnNames, state.StartMessage, state.Settings, state.CipherSuite, state.Psk, Group = selected });
        var signSchemes = ResultMonadExtensions.SelectManyWithResult(
            namedGroup,
            state => checkSignatureAlgorithmsExtension(message, state.Settings),
            (state, selected) => new { state.SelectedVersion, state.ServerNames, state.AlpnNames, state.StartMessage, state.Settings, state.CipherSuite, state.Psk, state.Group, SignSchemes = selected });
        // Settings is not carried past this point; only the values createResponse needs are kept.
        var signSchemesCert = ResultMonadExtensions.SelectManyWithResult(
            signSchemes,
            state => checkSignatureAlgorithmsCertExtension(message, state.Settings, state.SignSchemes),
            (state, selected) => new { state.SelectedVersion, state.ServerNames, state.AlpnNames, state.StartMessage, state.CipherSuite, state.Psk, state.Group, state.SignSchemes, SignSchemesCert = selected });
        // The retry decision is taken only after every check has passed. A malformed ClientHello
        // therefore gets an alert, never a HelloRetryRequest.
        var retry = ResultMonadExtensions.Select(
            signSchemesCert,
            state => new { state.SelectedVersion, state.ServerNames, state.AlpnNames, state.StartMessage, state.CipherSuite, state.Psk, state.Group, state.SignSchemes, state.SignSchemesCert, HelloRetryRequired = isHelloRetryRequired(state.Group, state.Psk) });
        // Logging sits inside the chain so it runs only for a successfully negotiated ClientHello,
        // and it passes the state through unchanged.
        var logged = ResultMonadExtensions.Select(
            retry,
            state =>
            {
                this.logNegotiation(state.HelloRetryRequired, state.SelectedVersion, state.Group, state.CipherSuite, state.Psk);
                return state;
            });
        return ResultMonadExtensions.SelectManyWithResult(
            logged,
            state => this.createResponse(message, state.SelectedVersion, state.CipherSuite, state.Group, state.Psk, state.SignSchemes, state.SignSchemesCert, state.StartMessage, state.ServerNames, state.AlpnNames, state.HelloRetryRequired),
            (state, transition) => transition);
    }

    /// <summary>
    /// Zero SNI extensions yield None. Duplicates, an empty list, or repeated name types yield
    /// illegal_parameter. Otherwise the parsed extension is wrapped as Some, so getServerName can
    /// rely on at least one entry.
    /// </summary>
    private static TlsResult<Optional<ServerNameExtension2>> parseSni(ClientHelloMessage2 clientHello)
    {
        IEnumerable<Extension> serverNameAsIEnumerable = clientHello.FindExtensions(ExtensionType.ServerName);
        if (!serverNameAsIEnumerable.Any<Extension>())
        {
            return Optional<ServerNameExtension2>.None;
        }
        if (serverNameAsIEnumerable.Count<Extension>() != 1)
        {
            return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/parseSniExtension - Server Name Indication extension (SNI) - invalid number of extensions (expected 0 or 1).");
        }
        ServerNameExtension2 sni = serverNameAsIEnumerable.Single<Extension>().As<ServerNameExtension2>();
        if (sni.IsEmpty())
        {
            return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/parseSniExtension - Server Name Indication extension (SNI) - empty extension data is not allowed.");
        }
        if (!sni.HasUniqueNames)
        {
            return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/parseSniExtension - Server Name Indication extension - server name types shall be unique.");
        }
        return ListFactory.Some<ServerNameExtension2>(sni);
    }

    /// <summary>
    /// The extension is accepted only when it carries a protocol list with at least one name. Both
    /// a non-list form and an empty list fall through to the same illegal_parameter alert.
    /// </summary>
    private static TlsResult<Optional<AlpnExtension>> parseAlpn(ClientHelloMessage2 clientHello)
    {
        IEnumerable<Extension> appLayerProtoNegAsIEnumerable = clientHello.FindExtensions(ExtensionType.ApplicationLayerProtocolNegotiation);
        if (!appLayerProtoNegAsIEnumerable.Any<Extension>())
        {
            return Optional<AlpnExtension>.None;
        }
        if (appLayerProtoNegAsIEnumerable.Count<Extension>() != 1)
        {
            return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/parseAlpnExtension - Application-Layer Protocol Negotiation extension (ALPN) - invalid number of extensions (expected 0 or 1).");
        }
        AlpnExtension alpn = appLayerProtoNegAsIEnumerable.Single<Extension>().As<AlpnExtension>();
        if (alpn.IsProtocolList)
        {
            DataBuffer<string> protocolNames = alpn.ProtocolNames;
            if (!protocolNames.IsEmpty)
            {
                return ListFactory.Some<AlpnExtension>(alpn);
            }
        }
        return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/parseAlpnExtension - Application-Layer Protocol Negotiation extension (ALPN) - empty extension data is not allowed.");
    }

    /// <summary>
    /// Returns Unit so it can be used inside a Select. For a retry it logs a single line and stops.
    /// Otherwise it logs the version, key exchange group and suite, and for a resumed session it
    /// also logs the PSK mode.
    /// </summary>
    private Unit logNegotiation(bool helloRetryRequired, ProtocolVersion selectedVersion, KeyShareSelection keyShareSelection, Tls13CipherSuite cipherSuite, Optional<PskBinderContext> selectedPsk)
    {
        if (helloRetryRequired)
        {
            this.Logger.Write(LogLevel.Info, "TLS", "Sending Hello Retry Request.");
            return Unit.Value;
        }
        LogWriter.Write(this.Logger, LogLevel.Info, "TLS", "Negotiating {0}, {1}, {2}.", new object[] { TlsValueHelpers.GetProtocolDisplayName(selectedVersion), TlsValueHelpers.GetKeyExchangeDescription(keyShareSelection.NamedGroup), TlsValueHelpers.GetCipherSuiteDescription(cipherSuite) });
        if (!selectedPsk.IsSome)
        {
            return Unit.Value;
        }
        // The mode label follows whether a client key share was selected: Enabled when one was,
        // Disabled for a PSK-only resumption.
        FlagKind pskMode = keyShareSelection.KeyShare.IsSome ? FlagKind.Enabled : FlagKind.Disabled;
        LogWriter.Write(this.Logger, LogLevel.Info, "TLS", "Resuming session using PSK ticket in {0} mode.", new object[] { TlsValueHelpers.GetPskKeyExchangeModeDescription(pskMode) });
        // The ticket dates are written at Debug level, but only when the logger has Verbose
        // enabled.
        if (!LogWriter.IsEnabled(this.Logger, LogLevel.Verbose))
        {
            return Unit.Value;
        }
        PskSessionTicket sessionTicket = selectedPsk.GetValue().SessionTicket;
        this.Logger.Write(LogLevel.Debug, "TLS", StringFormatter.Format("PSK session ticket (created: {0:yyyy-MM-dd HH:mm:ss}, valid to: {1:yyyy-MM-dd HH:mm:ss}).", new object[] { sessionTicket.CreationDate, sessionTicket.ValidTo }));
        return Unit.Value;
    }

    /// <summary>
    /// Without SNI no ticket is considered, so resumption requires the client to send a server
    /// name. A PreSharedKey extension must appear at most once and as the last extension. It also
    /// requires exactly one PskKeyExchangeModes extension; a missing or duplicated one gives
    /// handshake_failure.
    /// </summary>
    private TlsResult<Optional<PskBinderContext>> TrySelectPskSessionTicket(ClientHelloMessage2 clientHello, Tls13CipherSuite agreedCipherSuiteId, Optional<ServerNameExtension2> serverNames)
    {
        if (serverNames.IsNone)
        {
            return ListFactory.None<PskBinderContext>();
        }
        ServerNameExtension2 sentServerNames = serverNames.GetValue();
        IEnumerable<Extension> pskExtsAsIEnumerable = clientHello.FindExtensions(ExtensionType.PreSharedKey);
        if (!pskExtsAsIEnumerable.Any<Extension>())
        {
            return ListFactory.None<PskBinderContext>();
        }
        if (pskExtsAsIEnumerable.Count<Extension>() > 1)
        {
            return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/trySelectPskSessionTicket - PresharedKey extension - invalid number of extensions (expected 0 or 1).");
        }
        // Reads the last element of Extensions. This is reached only after FindExtensions found a
        // PreSharedKey, so the list has at least one item.
        if (clientHello.Extensions[clientHello.Extensions.Count - 1].Type != ExtensionType.PreSharedKey)
        {
            return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/trySelectPskSessionTicket - PresharedKey must be the last extension in the ClientHello.");
        }
        IEnumerable<Extension> pskExchExtsAsIEnumerable = clientHello.FindExtensions(ExtensionType.PskKeyExchangeModes);
        if (pskExchExtsAsIEnumerable.Count<Extension>() != 1)
        {
            return TlsAlert.HandshakeFailureAlert("ServerReceivedClientHelloState/trySelectPskSessionTicket - PresharedKey exchange modes extension  - invalid number of extensions (expected 1 beacuse PresharedKeyExtension is present).");
        }
        KeyExchangeModesExtension keyExchangeModes = pskExchExtsAsIEnumerable.Single<Extension>().As<KeyExchangeModesExtension>();
        PreSharedKeyExtension receivedPreSharedKeyExtension = pskExtsAsIEnumerable.Single<Extension>().As<PreSharedKeyExtension>();
        // Tickets created under a different hash than the agreed suite's are skipped. For example,
        // with a SHA-256 suite, a ticket from a SHA-384 session never matches.
        HashingAlgorithmId hashAlgorithm = this.hashServiceProviderError.GetHashAlgorithm(agreedCipherSuiteId);
        OfferedPsks offeredPsks = receivedPreSharedKeyExtension.OfferedPskList;
        // Each offered identity is paired with the binder at the same index, and the index is kept
        // in the context. The Select is lazy, so FindTicket and the validity filter run only up to
        // the first identity that matches.
        IEnumerable<Optional<PskBinderContext>> candidates = offeredPsks.Identities.Select((IdentityEntry identity, int index) =>
            OptionalExtensions.Select(
                OptionalExtensions.Where(
                    this.pskSessionTicketService.FindTicket(identity.Identity),
                    ticket => ticket.OriginalSessionData.HashAlgorithm == hashAlgorithm && ticket.IsValid && ticket.TryUseEarlyData()),
                ticket => new PskBinderContext(ticket, receivedPreSharedKeyExtension.OfferedPskList.Binders[index], index, keyExchangeModes)));
        // FirstOrDefault yields the default when no identity matches; the null-coalescing operator
        // turns that into None.
        Optional<PskBinderContext> selected = candidates.FirstOrDefault<Optional<PskBinderContext>>(candidate => candidate.IsSome) ?? Optional<PskBinderContext>.None;
        // The chosen context still has to share a server name with the original session before it
        // is used.
        return OptionalExtensions.Select(selected, context => this.filterByServerName(context, sentServerNames));
    }

    /// <summary>
    /// The ticket is removed from the service before the name comparison, so a selected ticket is
    /// taken out whether or not the names match. When the original session's names share no entry
    /// with the names sent now, null is returned instead of the context.
    /// </summary>
    private PskBinderContext filterByServerName(PskBinderContext context, ServerNameExtension2 sentServerNames)
    {
        this.pskSessionTicketService.RemoveTicket(context.SessionTicket.NewSessionTicket.Ticket);
        if (!context.SessionTicket.OriginalSessionData.ServerNames.Intersect<ServerNameExtension>(sentServerNames.Entries).Any<ServerNameExtension>())
        {
            return null;
        }
        return context;
    }

    /// <summary>
    /// A missing SupportedVersions raises missing_extension, while duplicates raise
    /// illegal_parameter. Only TLS 1.3 (Tls13) is accepted. A list without it fails the
    /// handshake rather than falling back to an older version.
    /// </summary>
    private static TlsResult<ProtocolVersion> checkSupportedVersionExtension(ClientHelloMessage2 clientHello)
    {
        IEnumerable<Extension> supportedVersionExtsAsIEnumerable = clientHello.FindExtensions(ExtensionType.SupportedVersions);
        if (!supportedVersionExtsAsIEnumerable.Any<Extension>())
        {
            return TlsAlert.MissingExtensionAlert("ServerReceivedClientHelloState/checkSupportedVersionExtension - SupportedVersions extension - invalid number of extensions (expected 1).");
        }
        if (supportedVersionExtsAsIEnumerable.Count<Extension>() != 1)
        {
            return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/checkSupportedVersionExtension - SupportedVersions extension - invalid number of extensions (expected 1).");
        }
        SupportedVersionsExtension supportedVersionExt = supportedVersionExtsAsIEnumerable.Single<Extension>().As<SupportedVersionsExtension>();
        // A SupportedVersions extension that does not carry a version list is rejected with
        // illegal_parameter.
        if (!supportedVersionExt.HasVersionList)
        {
            return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/checkSupportedVersionExtension - SupportedVersions extension - SupportedVersions does not have valid Versions property.");
        }
        // Only presence matters, not position. A list such as [Tls12, Tls13] still selects Tls13.
        if (supportedVersionExt.Versions.Exists((ProtocolVersion a) => a == ProtocolVersion.Tls13))
        {
            return ProtocolVersion.Tls13;
        }
        return TlsAlert.HandshakeFailureAlert("ServerReceivedClientHelloState/checkSupportedVersionExtension - SupportedVersions extension - expected Tls13 version.");
    }

    /// <summary>
    /// Passes only when the client offers exactly one method and that method is 0. For example, [0]
    /// passes, while [1] or [0, 1] get illegal_parameter.
    /// </summary>
    private static TlsResult<DataBuffer<byte>> checkLegacyCompression(ClientHelloMessage2 clientHello)
    {
        DataBuffer<byte> legacyCompressionMethodsRO = clientHello.CompressionMethods;
        if (legacyCompressionMethodsRO.Count == 1 && legacyCompressionMethodsRO[0] == 0)
        {
            return clientHello.CompressionMethods;
        }
        return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/checkLegacyCompression - ClientHello.LegacyCompressionMethods must contain exactly one byte, set to zero.");
    }

    private static TlsResult<ProtocolVersion> checkLegacyVersion(ClientHelloMessage2 clientHello)
    {
        // Only the fixed TLS 1.2 legacy value is accepted; the real version is taken from
        // SupportedVersions.
        if (clientHello.LegacyVersion != ProtocolVersion.Tls12)
        {
            return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/checkLegacyVersion - The ClientHello legacy_version field must be set to 0x0303 (TLS 1.2).");
        }
        return clientHello.LegacyVersion;
    }

    /// <summary>
    /// Two paths. For a retry it builds the HelloRetryRequest, hashes the first ClientHello into
    /// its truncated form, and serializes and processes the request, with any failure stopping the
    /// chain. For a normal handshake it notifies the service and moves on to the CertificateVerify
    /// state with the negotiated ServerHello data.
    /// </summary>
    private TlsResult<StateTransition> createResponse(ClientHelloMessage2 clientHello, ProtocolVersion selectedVersion, Tls13CipherSuite cipherSuiteId, KeyShareSelection keyShareSelection, Optional<PskBinderContext> selectedPsk, DataBuffer<SignatureScheme> signSchemes, DataBuffer<SignatureScheme> signSchemesCert, StartPseudoMessage startMessage, Optional<ServerNameExtension2> serverNameArr, Optional<AlpnExtension> alpnNameArr, bool helloRetryRequired)
    {
        if (helloRetryRequired)
        {
            // NamedGroup.Value cannot be null here. The null-group selection only occurs with a
            // PSK supporting PSK-only key exchange, and isHelloRetryRequired returns false in that
            // case.
            var helloRetry = ResultMonadExtensions.SelectManyWithResult(
                this.createHelloRetryRequest(clientHello, cipherSuiteId, keyShareSelection.NamedGroup.Value),
                helloRetryRequest => this.computeTruncatedHello(clientHello, cipherSuiteId),
                (helloRetryRequest, truncatedHello) => helloRetryRequest);
            var serialized = ResultMonadExtensions.SelectManyWithResult(
                helloRetry,
                helloRetryRequest => this.SerializeMessage(helloRetryRequest),
                (helloRetryRequest, serializedMessage) => helloRetryRequest);
            var processed = ResultMonadExtensions.SelectManyWithResult(
                serialized,
                helloRetryRequest => this.ProcessMessage(helloRetryRequest),
                (helloRetryRequest, processedMessage) => helloRetryRequest);
            // The next state is the single child whose message type is CertificateRequest. Single
            // throws unless exactly one such child exists.
            var nextState = ResultMonadExtensions.Select(
                processed,
                helloRetryRequest => new { HelloRetryRequest = helloRetryRequest, NextState = this.Children.Single<IHandshakeMessage>(child => child.MessageType == HandshakeMessageType.CertificateRequest) });
            return ResultMonadExtensions.Select(
                nextState,
                state => new StateTransition(state.NextState, state.HelloRetryRequest));
        }
        // The service is notified before the ServerHello data is built, so the ServerName and
        // ApplicationProtocol read back from the notification are those left after Notify returns.
        MessageVisitor notification = createNotification(serverNameArr, alpnNameArr, selectedPsk);
        this.clientHelloNotifyService.Notify(notification);
        // The hash algorithm is derived again from the suite here; it is not carried through the
        // pipeline.
        ServerHelloPseudoMessage negotiated = new ServerHelloPseudoMessage(selectedVersion, cipherSuiteId, this.hashServiceProviderError.GetHashAlgorithm(cipherSuiteId), keyShareSelection.KeyShare, selectedPsk, signSchemes, signSchemesCert, startMessage, serverNameArr, notification.ServerName, notification.ApplicationProtocol);
        return new StateTransition(this.HandshakeConnectionStateFactory.Create(this, HandshakeMessageType.CertificateVerify, this.ProtocolSettings), negotiated);
    }

    /// <summary>
    /// A null server name means no SNI was sent. An empty protocol list means no ALPN. The flag is
    /// true when no PSK was selected.
    /// </summary>
    private static MessageVisitor createNotification(Optional<ServerNameExtension2> serverNames, Optional<AlpnExtension> alpnNames, Optional<PskBinderContext> selectedPsk)
    {
        string serverName = getServerName(serverNames);
        DataBuffer<string> protocolNames = getAlpnNames(alpnNames);
        bool isPskMissing = selectedPsk.IsNone;
        return new MessageVisitor(serverName, protocolNames, isPskMissing);
    }

    /// <summary>
    /// FirstItem is safe here because parseSni rejected empty SNI lists. Only the first entry's
    /// host name is reported.
    /// </summary>
    private static string getServerName(Optional<ServerNameExtension2> serverNames)
    {
        if (!serverNames.IsSome)
        {
            return null;
        }
        ServerNameExtension2 extension = serverNames.GetValue();
        DataBuffer<ServerNameExtension> entries = extension.Entries;
        ServerNameExtension firstEntry = entries.FirstItem();
        return firstEntry.HostName;
    }

    /// <summary>
    /// Repeats the IsProtocolList check so a value that is not a list maps to the empty buffer
    /// instead of being read.
    /// </summary>
    private static DataBuffer<string> getAlpnNames(Optional<AlpnExtension> alpnNames)
    {
        if (alpnNames.IsSome && alpnNames.GetValue().IsProtocolList)
        {
            return alpnNames.GetValue().ProtocolNames;
        }
        return DataBuffer<string>.Empty;
    }

    /// <summary>
    /// A client key share for the chosen group means no retry is needed. With neither a share nor a
    /// PSK, a retry is required. With a PSK but no share, a retry is needed unless the client
    /// allows PSK-only key exchange. For example, a client allowing only PSK with DHE and sending
    /// no matching share gets a HelloRetryRequest.
    /// </summary>
    private static bool isHelloRetryRequired(KeyShareSelection keyShareSelection, Optional<PskBinderContext> selectedPsk)
    {
        if (!keyShareSelection.KeyShare.IsNone)
        {
            return false;
        }
        if (selectedPsk.IsNone)
        {
            return true;
        }
        KeyExchangeModesExtension keyExchangeModes = selectedPsk.GetValue().Transcript;
        return !keyExchangeModes.SupportsPskKe();
    }

    /// <summary>
    /// A retry is allowed only while no ServerHello is recorded. A second ClientHello that would
    /// again need a retry gets unexpected_message. The request uses legacy version TLS 1.2, the
    /// fixed HelloRetryRequest random, the client's session id, and compression 0. Its extensions
    /// state TLS 1.3 and the group the client must resend a share for.
    /// </summary>
    private TlsResult<ServerHelloMessage> createHelloRetryRequest(ClientHelloMessage2 clientHello, Tls13CipherSuite cipherSuiteId, ExtensionKind namedGroup)
    {
        if (!this.GetSingleMessageOfType<ServerHelloMessage>().IsSome)
        {
            return new ServerHelloMessage(
                ProtocolVersion.Tls12,
                (DataBuffer<byte>)Tls13Labels.HelloRetryRequestHash,
                clientHello.SessionId,
                (ushort)cipherSuiteId,
                0,
                (DataBuffer<Extension>)new Extension[]
                {
                    new SupportedVersionsExtension(ProtocolVersion.Tls13, AlertDescription2.HelloRetryRequest),
                    new KeyShareRetryExtension(namedGroup)
                });
        }
        return TlsAlert.UnexpectedMessageAlert();
    }

    /// <summary>
    /// The hash provider is disposed when the using block exits, after ComputeTruncatedHello has
    /// returned its result.
    /// </summary>
    private TlsResult<ClientHelloMessage2> computeTruncatedHello(ClientHelloMessage2 clientHello, Tls13CipherSuite cipherSuiteId)
    {
        HashingAlgorithmId hashAlgorithm = this.hashServiceProviderError.GetHashAlgorithm(cipherSuiteId);
        using (HashProvider hashProvider = this.hashServiceProviderError.CreateHashProvider(hashAlgorithm))
        {
            return clientHello.ComputeTruncatedHello(hashProvider);
        }
    }

    /// <summary>
    /// Signature algorithms are mandatory: a missing extension gives missing_extension, and more
    /// than one gives illegal_parameter.
    /// </summary>
    private static TlsResult<DataBuffer<SignatureScheme>> checkSignatureAlgorithmsExtension(ClientHelloMessage2 clientHello, HandshakeOptions options)
    {
        IEnumerable<Extension> signatureExtsAsIEnumerable = clientHello.FindExtensions(ExtensionType.SignatureAlgorithms);
        if (!signatureExtsAsIEnumerable.Any<Extension>())
        {
            return TlsAlert.MissingExtensionAlert("ServerReceivedClientHelloState/checkSignatureAlgorithmsExtension - Signature algorithms extension - invalid number of extensions (expected 1).");
        }
        if (signatureExtsAsIEnumerable.Count<Extension>() == 1)
        {
            return selectCommonSigAlgos(signatureExtsAsIEnumerable.Single<Extension>(), options);
        }
        return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/checkSignatureAlgorithmsExtension - Signature algorithms extension - invalid number of extensions (expected 1).");
    }

    /// <summary>
    /// When the client sends no signature_algorithms_cert, the already-agreed signature list is
    /// reused for certificates.
    /// </summary>
    private static TlsResult<DataBuffer<SignatureScheme>> checkSignatureAlgorithmsCertExtension(ClientHelloMessage2 clientHello, HandshakeOptions options, DataBuffer<SignatureScheme> signSchemes)
    {
        IEnumerable<Extension> signatureExtsCertAsIEnumerable = clientHello.FindExtensions(ExtensionType.SignatureAlgorithmsCert);
        if (!signatureExtsCertAsIEnumerable.Any<Extension>())
        {
            return signSchemes;
        }
        if (signatureExtsCertAsIEnumerable.Count<Extension>() == 1)
        {
            return selectCommonSigAlgos(signatureExtsCertAsIEnumerable.Single<Extension>(), options);
        }
        return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/checkSignatureAlgorithmsCertExtension - Signature algorithms cert extension - invalid number of extensions (expected 0 or 1).");
    }

    /// <summary>
    /// The intersection keeps the server's order from options, not the client's. For example,
    /// server [A, B, C] and client [C, A] give [A, C]. An empty result is handshake_failure.
    /// </summary>
    private static TlsResult<DataBuffer<SignatureScheme>> selectCommonSigAlgos(Extension extension, HandshakeOptions options)
    {
        SignatureSchemeListExtension signatureSchemeList = extension.As<SignatureSchemeListExtension>();
        DataBuffer<SignatureScheme> commonSchemes = ArrayExtensions2.AsSegment<SignatureScheme>(options.SignatureAlgorithms.Intersect<SignatureScheme>(signatureSchemeList.SignatureSchemes).ToArray<SignatureScheme>());
        if (commonSchemes.IsEmpty)
        {
            return TlsAlert.HandshakeFailureAlert("ServerReceivedClientHelloState/selectCommonSignatureAlgorithms - No common signature algorithms.");
        }
        return commonSchemes;
    }

    /// <summary>
    /// After a HelloRetryRequest, the suite it announced is reused, and the updated ClientHello
    /// must still offer it. Otherwise the first client suite that the server also allows is chosen.
    /// For example, client [X, Y] and server [Y, X] select X.
    /// </summary>
    private TlsResult<Tls13CipherSuite> trySelectCipherSuiteId(ClientHelloMessage2 clientHello, HandshakeOptions options)
    {
        ushort preferredCipherSuite = 0;
        ServerHelloMessage helloRetryRequest = this.GetMessagesOfType<ServerHelloMessage>().FirstOrDefault<ServerHelloMessage>(message => message.IsHelloRetryRequest);
        if (helloRetryRequest != null)
        {
            preferredCipherSuite = helloRetryRequest.CipherSuite;
        }
        // A stored suite value of 0 counts as no retry, since 0 is also the value used when no
        // HelloRetryRequest was found.
        if (preferredCipherSuite != 0)
        {
            if (!clientHello.CipherSuites.Exists((ushort it) => it == preferredCipherSuite))
            {
                return TlsAlert.HandshakeFailureAlert("ServerReceivedClientHelloState/selectCipherSuite - (Updated second) ClientHello does not contain cipher suite selected by the HelloRetryRequest message.");
            }
            return (Tls13CipherSuite)preferredCipherSuite;
        }
        else
        {
            IEnumerable<ushort> commonCipherSuitesAsIEnumerable = clientHello.CipherSuites.Intersect<ushort>(options.CipherSuiteIds);
            if (!commonCipherSuitesAsIEnumerable.Any<ushort>())
            {
                return TlsAlert.HandshakeFailureAlert("ServerReceivedClientHelloState/selectCipherSuite - No common cipher suite found.");
            }
            return (Tls13CipherSuite)commonCipherSuitesAsIEnumerable.First<ushort>();
        }
    }

    /// <summary>
    /// Requires exactly one KeyShare extension. SupportedGroups may be omitted only with a selected
    /// PSK allowing PSK-only key exchange, and only when the key share list is empty; that case
    /// returns no group and no share. Otherwise it takes the first client group the server allows
    /// and looks for the client's share of that group.
    /// </summary>
    private static TlsResult<KeyShareSelection> SelectNamedGroup(ClientHelloMessage2 clientHello, HandshakeOptions options, Optional<PskBinderContext> selectedPsk)
    {
        IEnumerable<Extension> supportedGroupsExts = clientHello.FindExtensions(ExtensionType.SupportedGroups);
        IEnumerable<Extension> keyShareExts = clientHello.FindExtensions(ExtensionType.KeyShare);
        if (!keyShareExts.Any<Extension>())
        {
            return TlsAlert.MissingExtensionAlert("ServerReceivedClientHelloState/selectNamedGroup - KeyShare extension - invalid number of extensions (expected 1).");
        }
        if (keyShareExts.Count<Extension>() != 1)
        {
            return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/selectNamedGroup - KeyShare extension - invalid number of extensions (expected 1).");
        }
        KeyShareClientExtension keyShareExtension = keyShareExts.Single<Extension>().As<KeyShareClientExtension>();
        if (!supportedGroupsExts.Any<Extension>())
        {
            if (selectedPsk.IsNone || !selectedPsk.GetValue().Transcript.SupportsPskKe())
            {
                return TlsAlert.MissingExtensionAlert("ServerReceivedClientHelloState/selectNamedGroup - SupportedGroups (named group) extension - invalid number of extensions (expected 1).");
            }
        }
        // This branch can only be reached when the previous check let a PSK-only resumption
        // through.
        if (!supportedGroupsExts.Any<Extension>() && !keyShareExtension.Entries.HasItems())
        {
            return new KeyShareSelection(null, Optional<KeyShareEntry>.None);
        }
        if (!supportedGroupsExts.Any<Extension>() && keyShareExtension.Entries.HasItems())
        {
            return TlsAlert.MissingExtensionAlert("ServerReceivedClientHelloState/selectNamedGroup - SupportedGroups (named group) extension - invalid number of extensions (expected 1 because Key Share Extension is not empty).");
        }
        if (supportedGroupsExts.Count<Extension>() != 1)
        {
            return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/selectNamedGroup - SupportedGroups (named group) extension - invalid number of extensions (expected 1).");
        }
        NamedGroupExtension namedGroupExtension = supportedGroupsExts.Single<Extension>().As<NamedGroupExtension>();
        // Intersect keeps the client's group order, so the client's first group that the server
        // supports is selected.
        ExtensionKind[] commonNamedGroups = namedGroupExtension.Groups.Intersect<ExtensionKind>(options.NamedGroups).ToArray<ExtensionKind>();
        if (!commonNamedGroups.Any<ExtensionKind>())
        {
            return TlsAlert.HandshakeFailureAlert("ServerReceivedClientHelloState/selectNamedGroup - No common named group found.");
        }
        ExtensionKind selectedCommonNamedGroup = commonNamedGroups.First<ExtensionKind>();
        IEnumerable<KeyShareEntry> keyShareExchangesAsIEnumerable = keyShareExtension.Entries.Where<KeyShareEntry>(entry => entry.Group == selectedCommonNamedGroup);
        // The client offered no share for the selected group. The group is still returned with no
        // share, which leads isHelloRetryRequired to ask for one unless PSK-only key exchange
        // applies.
        if (!keyShareExchangesAsIEnumerable.Any<KeyShareEntry>())
        {
            return new KeyShareSelection(selectedCommonNamedGroup, Optional<KeyShareEntry>.None);
        }
        // Two shares for the same group are rejected as illegal_parameter.
        if (keyShareExchangesAsIEnumerable.Count<KeyShareEntry>() != 1)
        {
            return TlsAlert.IllegalParameterAlert("ServerReceivedClientHelloState/selectNamedGroup - KeyShare extension - invalid number of extensions (expected 1).");
        }
        KeyShareEntry keyShareExchangePair = keyShareExchangesAsIEnumerable.Single<KeyShareEntry>();
        return new KeyShareSelection(selectedCommonNamedGroup, (Optional<KeyShareEntry>)keyShareExchangePair);
    }

    /// <summary>
    /// The result of group selection. NamedGroup is null only in the PSK-only case with no
    /// SupportedGroups. KeyShare is None when the client sent no share for the chosen group.
    /// </summary>
    private struct KeyShareSelection
    {
        public KeyShareSelection(ExtensionKind? namedGroup, Optional<KeyShareEntry> keyShare)
            : this()
        {
            NamedGroup = namedGroup;
            KeyShare = keyShare;
        }

        public ExtensionKind? NamedGroup { get; private set; }

        public Optional<KeyShareEntry> KeyShare { get; private set; }
    }
}
