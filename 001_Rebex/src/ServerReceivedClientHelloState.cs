/*
 * Validates a TLS 1.3 ClientHello on the server side and negotiates handshake parameters from it.
 * The entry-state overload of ProcessMessage takes the latest ClientHello from the outgoing
 * messages and hands it to HandleMessage. The ClientHello overload checks the legacy fields,
 * parses SNI and ALPN, then selects a cipher suite, an optional PSK ticket, a named group with key
 * share, and the common signature schemes. That order matters because later steps consume earlier
 * results. The outcome is either a HelloRetryRequest with a return to the ServerStart state in
 * history, or a ServerNegotiatedParamsMessage with a move to the ServerNegotiated state.
 */
using Rebex;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using System;
using System.Linq;

internal class ServerReceivedClientHelloState : HandshakeConnectionStateBase {
    /// <summary>
    /// These texts are appended to a "ServerReceivedClientHelloState/method - " prefix when an
    /// error is built, so every failure names both the check and the method that raised it.
    /// </summary>
    private const string SupportedVersionsCountMessage = "SupportedVersions extension - invalid number of extensions (expected 1).";
    private const string SupportedVersionsInvalidMessage = "SupportedVersions extension - SupportedVersions does not have valid Versions property.";
    private const string SupportedVersionsTls13Message = "SupportedVersions extension - expected Tls13 version.";
    /// <summary>
    /// The four public messages cover negotiation failures where the two sides share nothing, or
    /// where the client changed its cipher suite after a retry. The private ones cover malformed or
    /// duplicated extensions.
    /// </summary>
    public const string NoCommonCipherSuiteMessage = "No common cipher suite found.";
    public const string UpdatedCipherSuiteMismatchMessage = "(Updated second) ClientHello does not contain cipher suite selected by the HelloRetryRequest message.";
    public const string NoCommonNamedGroupMessage = "No common named group found.";
    public const string NoCommonSignatureAlgorithmsMessage = "No common signature algorithms.";
    private const string KeyShareCountMessage = "KeyShare extension - invalid number of extensions (expected 1).";
    private const string SupportedGroupsCountMessage = "SupportedGroups (named group) extension - invalid number of extensions (expected 1).";
    private const string SupportedGroupsKeyShareMessage = "SupportedGroups (named group) extension - invalid number of extensions (expected 1 because Key Share Extension is not empty).";
    private const string SignatureAlgorithmsCountMessage = "Signature algorithms extension - invalid number of extensions (expected 1).";
    private const string SignatureAlgorithmsCertCountMessage = "Signature algorithms cert extension - invalid number of extensions (expected 0 or 1).";
    private const string LegacyCompressionMessage = "ClientHello.LegacyCompressionMethods must contain exactly one byte, set to zero.";
    private const string PreSharedKeyCountMessage = "PresharedKey extension - invalid number of extensions (expected 0 or 1).";
    private const string PreSharedKeyLastMessage = "PresharedKey must be the last extension in the ClientHello.";
    private const string PskKeyExchangeModesCountMessage = "PresharedKey exchange modes extension  - invalid number of extensions (expected 1 beacuse PresharedKeyExtension is present).";
    private const string LegacyVersionMessage = "The ClientHello legacy_version field must be set to 0x0303 (TLS 1.2).";
    private const string AlpnCountMessage = "Application-Layer Protocol Negotiation extension (ALPN) - invalid number of extensions (expected 0 or 1).";
    private const string AlpnEmptyMessage = "Application-Layer Protocol Negotiation extension (ALPN) - empty extension data is not allowed.";
    private const string SniCountMessage = "Server Name Indication extension (SNI) - invalid number of extensions (expected 0 or 1).";
    private const string SniEmptyMessage = "Server Name Indication extension (SNI) - empty extension data is not allowed.";
    private const string SniUniqueNamesMessage = "Server Name Indication extension - server name types shall be unique.";
    /// <summary>
    /// Maps a cipher suite to its hash algorithm id. It is used for PSK ticket matching, binder
    /// calculation and the negotiated parameters message.
    /// </summary>
    private readonly IHashServiceProvider hashService;
    /// <summary>
    /// Looks up PSK session tickets by identity and removes a ticket once it has been chosen for
    /// resumption.
    /// </summary>
    private readonly IPskTicketService pskTicketService;
    /// <summary>
    /// Gets the connection settings built from SNI, ALPN and PSK use before the negotiated message
    /// is created. ExpectedChain and Alias are read from those settings after this call.
    /// </summary>
    private readonly Digest clientHelloNotifyService;
    public ServerReceivedClientHelloState(ConnectionContext context, CipherSuiteRegistry cipherSuiteRegistry, HandshakeConnectionStateBase previousState, IHashServiceProvider hashServiceProvider, IPskTicketService serverPskSessionTicketService, Digest notifyService) : base(context, cipherSuiteRegistry, previousState, ConnectionInfo.ServerReceivedClientHello) {
        // All three services are used on the negotiation path, so a missing one is rejected at
        // construction rather than partway through a handshake.
        if (hashServiceProvider == null) throw new ArgumentNullException("hashServiceProvider");
        if (serverPskSessionTicketService == null) throw new ArgumentNullException("serverPskSessionTicketService");
        if (notifyService == null) throw new ArgumentNullException("clientHelloNotifyService");
        hashService = hashServiceProvider;
        pskTicketService = serverPskSessionTicketService;
        clientHelloNotifyService = notifyService;
    }
    /// <summary>
    /// Base processing runs first. The last outgoing ClientHello is then taken, so after a retry
    /// the most recent hello is the one handled.
    /// </summary>
    protected override AsyncResult<StateTransition> ProcessMessage(EntryNewStateMessage message) {
        return from transition in base.ProcessMessage(message)
               let clientHello = GetOutgoingMessages<ClientHelloMessage>().Last()
               from result in HandleMessage(clientHello)
               select result;
    }
    /// <summary>
    /// Each step receives the results of earlier ones. The cipher suite fixes the hash used to
    /// match PSK tickets. The PSK decides whether a missing supported_groups extension is
    /// acceptable. The signature_algorithms result is the fallback for signature_algorithms_cert.
    /// </summary>
    protected override AsyncResult<StateTransition> ProcessMessage(ClientHelloMessage clientHello) {
        return from legacyVersion in CheckLegacyVersion(clientHello)
               from selectedVersion in CheckSupportedVersionExtension(clientHello)
               from legacyCompression in CheckLegacyCompression(clientHello)
               from sniExtension in ParseSniExtension(clientHello)
               from alpnExtension in ParseAlpnExtension(clientHello)
               let startPseudoMessage = GetSingleOutgoingMessage<ServerHandshakeStartMessage>().GetValue()
               let handshakeSettings = startPseudoMessage.HandshakeSettings
               from selectedCipherSuite in SelectCipherSuite(clientHello, handshakeSettings)
               from selectedPskSessionTicket in TrySelectPskSessionTicket(clientHello, selectedCipherSuite, sniExtension)
               from selectedNamedGroup in SelectNamedGroup(clientHello, handshakeSettings, selectedPskSessionTicket)
               from commonSignatureAlgorithms in CheckSignatureAlgorithmsExtension(clientHello, handshakeSettings)
               from commonSignatureAlgorithmsCert in CheckSignatureAlgorithmsCertExtension(clientHello, handshakeSettings, commonSignatureAlgorithms)
               let isHelloRetryRequestRequired = IsHelloRetryRequestRequired(selectedNamedGroup, selectedPskSessionTicket)
               let logged = LogNegotiation(isHelloRetryRequestRequired, selectedVersion, selectedNamedGroup, selectedCipherSuite, selectedPskSessionTicket)
               from transition in CreateTransition(clientHello, selectedVersion, selectedCipherSuite, selectedNamedGroup, selectedPskSessionTicket, commonSignatureAlgorithms, commonSignatureAlgorithmsCert, startPseudoMessage, sniExtension, alpnExtension, isHelloRetryRequestRequired)
               select transition;
    }
    /// <summary>
    /// An absent SNI extension is not an error and yields None. A duplicated extension, an empty
    /// one, or one with repeated name types fails with an illegal parameter error.
    /// </summary>
    private static AsyncResult<Optional<ServerNameExtension>> ParseSniExtension(ClientHelloMessage clientHello) {
        var extensions = clientHello.GetExtensions(ExtensionType.ServerName).ToList();
        if (!extensions.Any()) return Optional<ServerNameExtension>.None;
        var count = extensions.Count;
        if (1 != count) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/parseSniExtension - " + SniCountMessage);
        var extension = extensions.Single().As<ServerNameExtension>();
        if (extension.IsEmpty()) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/parseSniExtension - " + SniEmptyMessage);
        if (!extension.HasUniqueNames) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/parseSniExtension - " + SniUniqueNamesMessage);
        return MaybeFactory.Some(extension);
    }
    /// <summary>
    /// An absent ALPN extension yields None. A present one must carry a non-empty protocol list,
    /// otherwise the ClientHello is rejected.
    /// </summary>
    private static AsyncResult<Optional<AppLayerProtocolNegotiationExtension>> ParseAlpnExtension(ClientHelloMessage clientHello) {
        var extensions = clientHello.GetExtensions(ExtensionType.ApplicationLayerProtocolNegotiation).ToList();
        if (!extensions.Any()) return Optional<AppLayerProtocolNegotiationExtension>.None;
        var count = extensions.Count;
        if (1 != count) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/parseAlpnExtension - " + AlpnCountMessage);
        var extension = extensions.Single().As<AppLayerProtocolNegotiationExtension>();
        if (!extension.HasProtocolList || extension.ProtocolNames.IsEmpty) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/parseAlpnExtension - " + AlpnEmptyMessage);
        return MaybeFactory.Some(extension);
    }
    /// <summary>
    /// Returns Unit so it can sit in a let clause of the negotiation query. When a retry is needed,
    /// only that is logged, because nothing has been finally negotiated yet.
    /// </summary>
    private Unit LogNegotiation(bool isHelloRetryRequestRequired, ProtocolVersion version, KeyShareSelection keyShare, CipherSuite cipherSuite, Optional<OfferedPsk> psk) {
        if (isHelloRetryRequestRequired) {
            Logger.Write(LogLevel.Info, "TLS", "Sending Hello Retry Request.");
            return Unit.Value;
        }
        LogHelper.Write(Logger, LogLevel.Info, "TLS", "Negotiating {0}, {1}, {2}.", new object[] { TlsHelpers.GetProtocolDisplayName(version), TlsHelpers.GetKeyExchangeDescription(keyShare.SelectedGroup), TlsHelpers.GetCipherSuiteDescription(cipherSuite) });
        if (psk.HasValue) {
            // A selected key share entry means the PSK is combined with (EC)DHE. Without one, the
            // resumption is PSK-only.
            PskKeyExchangeMode mode = keyShare.OfferedShares.HasValue ? PskKeyExchangeMode.PskDheKe : PskKeyExchangeMode.PskKe;
            LogHelper.Write(Logger, LogLevel.Info, "TLS", "Resuming session using PSK ticket in {0} mode.", new object[] { TlsHelpers.GetPskKeyExchangeModeDescription(mode) });
            // Ticket dates are formatted only when verbose logging is on, so the extra lookup and
            // formatting is skipped otherwise.
            if (LogHelper.IsEnabled(Logger, LogLevel.Verbose)) {
                var ticket = psk.GetValue().SessionTicket;
                Logger.Write(LogLevel.Verbose, "TLS", StringFormatter.Format("PSK session ticket (created: {0:yyyy-MM-dd HH:mm:ss}, valid to: {1:yyyy-MM-dd HH:mm:ss}).", new object[] { ticket.CreationDate, ticket.ValidTo }));
            }
        }
        return Unit.Value;
    }
    /// <summary>
    /// Resumption is attempted only when the client sent SNI, because the chosen ticket must be
    /// tied to one of the requested names. With no pre_shared_key extension the result is None.
    /// With one, it must appear once, come last among all extensions, and be paired with exactly
    /// one psk_key_exchange_modes extension.
    /// </summary>
    private AsyncResult<Optional<OfferedPsk>> TrySelectPskSessionTicket(ClientHelloMessage clientHello, CipherSuite cipherSuite, Optional<ServerNameExtension> serverNameExtension) {
        if (serverNameExtension.IsNone) return MaybeFactory.None<OfferedPsk>();
        var serverNames = serverNameExtension.GetValue();
        var pskExtensions = clientHello.GetExtensions(ExtensionType.PreSharedKey).ToList();
        if (!pskExtensions.Any()) return MaybeFactory.None<OfferedPsk>();
        if (pskExtensions.Count > 1) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/trySelectPskSessionTicket - " + PreSharedKeyCountMessage);
        if (clientHello.Extensions.Last().Type != ExtensionType.PreSharedKey) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/trySelectPskSessionTicket - " + PreSharedKeyLastMessage);
        var modesExtensions = clientHello.GetExtensions(ExtensionType.PskKeyExchangeModes).ToList();
        if (modesExtensions.Count != 1) return ErrorFactory.HandshakeFailure("ServerReceivedClientHelloState/trySelectPskSessionTicket - " + PskKeyExchangeModesCountMessage);
        var keyExchangeModes = modesExtensions.Single().As<PskKeyExchangeModesExtension>();
        var pskExtension = pskExtensions.Single().As<PreSharedKeyExtension>();
        // Only tickets created with this cipher suite's hash algorithm can match, so the suite
        // must be chosen before this method runs.
        var hashAlgorithm = this.hashService.GetHashAlgorithmId(cipherSuite);
        var offeredPsks = pskExtension.Psks;
        // Identities are tried in the client's order, and the index pairs each identity with the
        // binder at the same position. Enumerable.Select is lazy and FirstOrDefault stops at the
        // first identity that yields a ticket, so tickets for later identities are never looked up
        // or acquired. If none match, FirstOrDefault gives null.
        var candidate = Enumerable.Select(offeredPsks.Identities, (identity, index) => {
            // A ticket counts only if its hash matches, it has not expired, and TryAcquire
            // succeeds. TryAcquire runs last, so it is reached only for tickets that already
            // passed the other two tests.
            var ticket = Enumerables.Where(this.pskTicketService.FindTicket(identity.Identity), x => x.SessionData.HashAlgorithm == hashAlgorithm && !x.IsExpired && x.TryAcquire());
            return Enumerables.Select(ticket, x => new OfferedPsk(x, pskExtension.Psks.Binders[index], index, keyExchangeModes)); // The selected PSK must be used with the HKDF hash function, so it must be available.
        }).FirstOrDefault(x => x.HasValue);
        // A null candidate is turned into None.
        return Enumerables.Select(candidate is object ? candidate : Optional<OfferedPsk>.None, psk => {
            // The ticket is removed from the service before the SNI comparison. A chosen ticket is
            // therefore consumed even when the name check then rejects it.
            this.pskTicketService.RemoveTicket(psk.SessionTicket.NewSessionTicket.Ticket);
            // The ticket is kept only if its session data's PeerCertificates share at least one
            // element with the names sent in SNI. Otherwise the selector returns null.
            if (psk.SessionTicket.SessionData.PeerCertificates.Intersect(serverNames.Names).Any()) return psk;
            return null;
        });
    }
    /// <summary>
    /// Only TLS 1.3 is negotiated. An absent supported_versions extension counts as a missing
    /// extension. A duplicated one, or one without a version list, is an illegal parameter. A list
    /// without TLS 1.3, such as one naming only TLS 1.2, is a handshake failure.
    /// </summary>
    private static AsyncResult<ProtocolVersion> CheckSupportedVersionExtension(ClientHelloMessage clientHello) {
        var extensions = clientHello.GetExtensions(ExtensionType.SupportedVersions).ToList();
        if (!extensions.Any()) return ErrorFactory.MissingExtension("ServerReceivedClientHelloState/checkSupportedVersionExtension - " + SupportedVersionsCountMessage);
        if (1 != extensions.Count) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/checkSupportedVersionExtension - " + SupportedVersionsCountMessage);
        var extension = extensions.Single().As<SupportedVersionsExtension>();
        if (!extension.HasVersionList) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/checkSupportedVersionExtension - " + SupportedVersionsInvalidMessage);
        var versions = extension.Versions;
        if (versions.Contains(ProtocolVersion.Tls13)) return ProtocolVersion.Tls13;   // Tls13
        return ErrorFactory.HandshakeFailure("ServerReceivedClientHelloState/checkSupportedVersionExtension - " + SupportedVersionsTls13Message);
    }
    /// <summary>
    /// Only a single zero byte passes. An empty list, a list of two bytes, or a single non-zero
    /// byte is rejected.
    /// </summary>
    private static AsyncResult<Segment<byte>> CheckLegacyCompression(ClientHelloMessage clientHello) {
        if (clientHello.CompressionMethods.Count != 1 || clientHello.CompressionMethods[0] != 0) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/checkLegacyCompression - " + LegacyCompressionMessage);
        return clientHello.CompressionMethods;
    }
    /// <summary>
    /// In TLS 1.3 the real version comes from supported_versions, so this field must hold exactly
    /// the TLS 1.2 value. It is returned unchanged.
    /// </summary>
    private static AsyncResult<ProtocolVersion> CheckLegacyVersion(ClientHelloMessage clientHello) {
        if (clientHello.LegacyVersion != ProtocolVersion.Tls12) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/checkLegacyVersion - " + LegacyVersionMessage);
        return clientHello.LegacyVersion;
    }
    /// <summary>
    /// On the retry path, the HelloRetryRequest is built, binders are calculated over the
    /// ClientHello, and the request is serialized and processed as a handshake message. The
    /// transition then goes back to the ServerStart state in history, so the next ClientHello is
    /// handled again from the start. Otherwise, negotiated values go forward to the
    /// ServerNegotiated state.
    /// </summary>
    private AsyncResult<StateTransition> CreateTransition(ClientHelloMessage clientHello, ProtocolVersion version, CipherSuite cipherSuite, KeyShareSelection keyShare, Optional<OfferedPsk> psk, Segment<SignatureScheme> signatureAlgorithms, Segment<SignatureScheme> signatureAlgorithmsCert, ServerHandshakeStartMessage startMessage, Optional<ServerNameExtension> sniExtension, Optional<AppLayerProtocolNegotiationExtension> alpnExtension, bool isHelloRetryRequestRequired) {
        if (isHelloRetryRequestRequired) {
            // SelectedGroup.Value is not null here. A null group comes only from the branch with
            // no supported_groups, which requires a PSK allowing PSK-only mode, and
            // IsHelloRetryRequestRequired returns false for that case.
            return from helloRetryRequestMessage in CreateHelloRetryRequest(clientHello, cipherSuite, keyShare.SelectedGroup.Value)
                   from updatedClientHello in CalculateBinders(clientHello, cipherSuite)
                   from serializedMessage in SerializeMessage(helloRetryRequestMessage)
                   from processedMessage in ProcessHandshakeMessage(helloRetryRequestMessage)
                   let entryState = StateHistory.Single(x => x.StateId == ConnectionInfo.ServerStart)
                   select new StateTransition(entryState, helloRetryRequestMessage);
        }
        // The notify service must see the settings before the message is built, because
        // ExpectedChain and Alias are read from them afterwards.
        var settings = CreateConnectionSettings(sniExtension, alpnExtension, psk);
        clientHelloNotifyService.HandleExtension(settings);
        var message = new ServerNegotiatedParamsMessage(version, cipherSuite, hashService.GetHashAlgorithmId(cipherSuite), keyShare.OfferedShares, psk, signatureAlgorithms, signatureAlgorithmsCert, startMessage, sniExtension, settings.ExpectedChain, settings.Alias);
        return new StateTransition(StateFactory.Create(this, ConnectionInfo.ServerNegotiated, MessageFlags), message);
    }
    private static ConnectionSettings CreateConnectionSettings(Optional<ServerNameExtension> sniExtension, Optional<AppLayerProtocolNegotiationExtension> alpnExtension, Optional<OfferedPsk> psk) {
        string hostName = GetServerHostName(sniExtension);
        Segment<string> protocolNames = GetProtocolNames(alpnExtension);
        // The third argument is true when no PSK was selected, that is, on a full handshake.
        return new ConnectionSettings(hostName, protocolNames, psk.IsNone);
    }
    /// <summary>
    /// Returns null when SNI is absent. Otherwise it returns the host name of the first entry;
    /// ParseSniExtension has already ensured the name list is not empty.
    /// </summary>
    private static string? GetServerHostName(Optional<ServerNameExtension> sniExtension) {
        if (!sniExtension.HasValue) return null;
        var extension = sniExtension.GetValue();
        return extension!.Names!.FirstItem()!.HostName;
    }
    /// <summary>
    /// A missing extension or a missing protocol list both produce an empty segment rather than
    /// null.
    /// </summary>
    private static Segment<string> GetProtocolNames(Optional<AppLayerProtocolNegotiationExtension> alpnExtension) {
        if (!alpnExtension.HasValue) return Segment<string>.Empty;
        var extension = alpnExtension.GetValue();
        if (!extension!.HasProtocolList) return Segment<string>.Empty;
        return extension.ProtocolNames;
    }
    /// <summary>
    /// No retry is needed when a key share entry for the chosen group was found. Without one, a
    /// retry is needed unless a PSK was selected whose key exchange modes allow PSK-only mode. For
    /// example, a PSK offering only the DHE mode plus no usable key share gives true.
    /// </summary>
    private static bool IsHelloRetryRequestRequired(KeyShareSelection keyShare, Optional<OfferedPsk> psk) {
        if (!keyShare.OfferedShares.IsNone) return false;
        if (psk.IsNone) return true;
        // BinderData holds the psk_key_exchange_modes extension passed into OfferedPsk when the
        // ticket was selected.
        var keyExchangeModes = psk.GetValue().BinderData;
        if (keyExchangeModes.SupportsPskKe()) return false;
        return true;
    }
    private AsyncResult<ServerHelloMessage> CreateHelloRetryRequest(ClientHelloMessage clientHello, CipherSuite cipherSuite, NamedGroup namedGroup) {
        // Only one HelloRetryRequest is allowed per handshake. If a ServerHello is already among
        // the outgoing messages, an unexpected message error is returned instead. The request uses
        // the TLS 1.2 legacy version, the fixed retry random, the echoed session id, and no
        // compression. Its extensions say TLS 1.3 and name the group whose key share the client
        // must send.
        if (false == this.GetSingleOutgoingMessage<ServerHelloMessage>().HasValue) return new ServerHelloMessage(ProtocolVersion.Tls12, Tls13Constants.HelloRetryRequestHash, clientHello.SessionId, (ushort)cipherSuite, 0, new Extension[] {
            new SupportedVersionsExtension(ProtocolVersion.Tls13, HandshakeType.ServerHello),
            new KeyShareHelloRetryRequestExtension(namedGroup)
        });
        return ErrorFactory.UnexpectedMessage(null);
    }
    /// <summary>
    /// The hash provider matches the selected cipher suite and is disposed when the using block
    /// ends.
    /// </summary>
    private AsyncResult<ClientHelloMessage> CalculateBinders(ClientHelloMessage clientHello, CipherSuite cipherSuite) {
        var hashAlgorithm = hashService.GetHashAlgorithmId(cipherSuite);
        using (var hashProvider = hashService.CreateHashProvider(hashAlgorithm)) {
            return clientHello.CalculateBinders(hashProvider);
        }
    }
    /// <summary>
    /// signature_algorithms is required and must appear exactly once. Its schemes are then narrowed
    /// to those the server also supports.
    /// </summary>
    private static AsyncResult<Segment<SignatureScheme>> CheckSignatureAlgorithmsExtension(ClientHelloMessage clientHello, ClientHandshakeSettings settings) {
        var extensions = clientHello.GetExtensions(ExtensionType.SignatureAlgorithms).ToList();
        if (!extensions.Any()) return ErrorFactory.MissingExtension("ServerReceivedClientHelloState/checkSignatureAlgorithmsExtension - " + SignatureAlgorithmsCountMessage);
        if (1 == extensions.Count) return SelectCommonSignatureAlgorithms(extensions.Single(), settings);
        return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/checkSignatureAlgorithmsExtension - " + SignatureAlgorithmsCountMessage);
    }
    /// <summary>
    /// signature_algorithms_cert is optional. When absent, the schemes from signature_algorithms
    /// also apply to certificates. When present once, it is narrowed in the same way.
    /// </summary>
    private static AsyncResult<Segment<SignatureScheme>> CheckSignatureAlgorithmsCertExtension(ClientHelloMessage clientHello, ClientHandshakeSettings settings, Segment<SignatureScheme> commonSignatureAlgorithms) {
        var extensions = clientHello.GetExtensions(ExtensionType.SignatureAlgorithmsCert).ToList();
        if (!extensions.Any()) return commonSignatureAlgorithms;
        if (1 == extensions.Count) return SelectCommonSignatureAlgorithms(extensions.Single(), settings);
        return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/checkSignatureAlgorithmsCertExtension - " + SignatureAlgorithmsCertCountMessage);
    }
    private static AsyncResult<Segment<SignatureScheme>> SelectCommonSignatureAlgorithms(Extension extension, ClientHandshakeSettings settings) {
        // Intersect keeps the order of its first sequence, so the result follows the server's
        // preference. For example, server [A, B, C] and client [C, A] give [A, C].
        var signatureSchemes = Enumerable.Intersect(settings.SignatureAlgorithms, extension.As<SignatureSchemeListExtension>().SignatureSchemes).ToArray();
        // An empty intersection ends the handshake, since no scheme could be used for signing.
        if (signatureSchemes.Length == 0) return ErrorFactory.HandshakeFailure("ServerReceivedClientHelloState/selectCommonSignatureAlgorithms - " + NoCommonSignatureAlgorithmsMessage);
        return ArrayExtensions2.AsSegment(signatureSchemes);
    }
    private AsyncResult<CipherSuite> SelectCipherSuite(ClientHelloMessage clientHello, ClientHandshakeSettings settings) {
        // If a HelloRetryRequest was already sent, its cipher suite is binding. The second
        // ClientHello must list it and no new choice is made.
        var helloRetryRequest = this.GetOutgoingMessages<ServerHelloMessage>().FirstOrDefault(x => x.IsHelloRetryRequest);
        ushort selectedCipherSuite = 0;
        if (null != helloRetryRequest) selectedCipherSuite = helloRetryRequest.CipherSuite;
        if (0 != selectedCipherSuite) {
            if (false == clientHello.CipherSuites.Any(x => x == selectedCipherSuite)) return ErrorFactory.HandshakeFailure("ServerReceivedClientHelloState/selectCipherSuite - " + UpdatedCipherSuiteMismatchMessage);
            return (CipherSuite)selectedCipherSuite;
        }
        // The client's list is the first sequence, so the result follows client preference. For
        // example, client [B, A] and server [A, B] give B.
        var commonCipherSuites = clientHello.CipherSuites.Intersect(settings.CipherSuiteIds);
        if (false == commonCipherSuites.Any()) return ErrorFactory.HandshakeFailure("ServerReceivedClientHelloState/selectCipherSuite - " + NoCommonCipherSuiteMessage);
        return (CipherSuite)commonCipherSuites.First();
    }
    /// <summary>
    /// key_share is required exactly once. supported_groups may be missing only when a PSK allowing
    /// PSK-only mode was selected. In that case an empty key share gives a selection with no group,
    /// and a non-empty one is rejected.
    /// </summary>
    private static AsyncResult<KeyShareSelection> SelectNamedGroup(ClientHelloMessage clientHello, ClientHandshakeSettings settings, Optional<OfferedPsk> psk) {
        var keyShareExtensions = clientHello.GetExtensions(ExtensionType.KeyShare).ToList();
        if (!keyShareExtensions.Any()) return ErrorFactory.MissingExtension("ServerReceivedClientHelloState/selectNamedGroup - " + KeyShareCountMessage);
        if (keyShareExtensions.Count != 1) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/selectNamedGroup - " + KeyShareCountMessage);
        var keyShareExtension = keyShareExtensions.Single().As<KeyShareClientHelloExtension>();
        var supportedGroupsExtensions = clientHello.GetExtensions(ExtensionType.SupportedGroups).ToList();
        if (!supportedGroupsExtensions.Any() && (psk.IsNone || !psk.GetValue().BinderData.SupportsPskKe())) return ErrorFactory.MissingExtension("ServerReceivedClientHelloState/selectNamedGroup - " + SupportedGroupsCountMessage);
        if (!supportedGroupsExtensions.Any() && (keyShareExtension.KeyShares.HasItems() is false)) return new KeyShareSelection(null, Optional<KeyShareEntry>.None);
        if (!supportedGroupsExtensions.Any() && (keyShareExtension.KeyShares.HasItems() is true)) return ErrorFactory.MissingExtension("ServerReceivedClientHelloState/selectNamedGroup - " + SupportedGroupsKeyShareMessage);
        if (supportedGroupsExtensions.Count != 1) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/selectNamedGroup - " + SupportedGroupsCountMessage);
        var namedGroupsExtension = supportedGroupsExtensions.Single().As<NamedGroupsExtension>();
        // The chosen group is the first common one in the client's supported_groups order. Whether
        // the client sent a key share for it plays no part in the choice.
        var commonGroups = Enumerable.ToArray(Enumerable.Intersect(namedGroupsExtension.Groups, settings.NamedGroups));
        if (commonGroups.Any() is false) return ErrorFactory.HandshakeFailure("ServerReceivedClientHelloState/selectNamedGroup - " + NoCommonNamedGroupMessage);
        var chosenNamedGroup = commonGroups.First();
        var keyShares = keyShareExtension.KeyShares.Where(x => x.Group == chosenNamedGroup);
        // A group without a matching key share gives a selection with no entry. For example,
        // client groups [X, Y] with a share only for Y, and a server supporting both, choose X
        // with no share, which leads to a HelloRetryRequest naming X.
        if (keyShares.Any() is false) return new KeyShareSelection(chosenNamedGroup, Optional<KeyShareEntry>.None);
        // Two shares for the same group are rejected rather than one being picked.
        if (keyShares.Count() != 1) return ErrorFactory.IllegalParameter("ServerReceivedClientHelloState/selectNamedGroup - " + KeyShareCountMessage);
        return new KeyShareSelection(chosenNamedGroup, keyShares.Single());
    }
    /// <summary>
    /// Carries the negotiated group and the client's key share entry for it. The group is null only
    /// in the PSK-only case with no supported_groups. An entry without a value means the client has
    /// not yet sent a share for the group.
    /// </summary>
    private struct KeyShareSelection {
        public NamedGroup? SelectedGroup { get; private set; }
        public Optional<KeyShareEntry> OfferedShares { get; private set; }
        public KeyShareSelection(NamedGroup? selectedGroup, Optional<KeyShareEntry> offeredShares) {
            SelectedGroup = selectedGroup;
            OfferedShares = offeredShares;
        }
    }
}
