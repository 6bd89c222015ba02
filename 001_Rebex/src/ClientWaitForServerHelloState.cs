/*
 * Validates the server's reply to the client's TLS 1.3 ClientHello and moves the client handshake
 * forward. A regular ServerHello goes through a chain of checks (version, legacy fields, cipher
 * suite, key share, PSK choice). The chain then creates the transcript hash and early secret,
 * derives the handshake secrets into Records, records the cipher and moves to the
 * WaitForEncryptedExtensions state. A HelloRetryRequest is accepted at most once. It produces a
 * rebuilt ClientHello with a fresh key share for the group the server asked for, any cookie
 * echoed, and PSK binders recomputed, and the state stays the same. Each step returns an
 * AsyncResult, and the first error in a query chain stops the rest of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex;
using Rebex.Net;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Cryptography;

internal class ClientWaitForServerHelloState : HandshakeConnectionStateBase
{
    /// <summary>
    /// Fixed texts for the alerts raised below; each check puts a prefix naming the class and
    /// method in front of its text.
    /// </summary>
    private const string SupportedVersionsInvalidCountMessage = "SupportedVersions extension - invalid number of extensions (expected 1).";
    private const string SupportedVersionsInvalidSelectedVersionMessage = "SupportedVersions extension - SupportedVersions does not have valid SelectedVersion property.";
    private const string SupportedVersionsExpectedTls13Message = "SupportedVersions extension - expected TLS 1.3 version.";
    private const string HelloRetryAlreadyProcessedMessage = "HelloRetryRequest message - received HelloRetryRequestMessage, but one was already processed.";
    private const string CookieInvalidCountMessage = "Cookie extension - invalid number of extensions (expected max 1).";
    private const string UnexpectedKeyShareEntryMessage = "KeyShare extension - unexpected KeyShareEntry. KeyShareClientHello extension does not allow server entry.";
    private const string KeyShareInvalidCountMessage = "KeyShare extension - invalid number of extensions (expected 1).";
    private const string PreSharedKeyInvalidCountMessage = "PresharedKey extension - invalid number of extensions (expected 1).";
    private const string KeyShareGroupMismatchMessage = "KeyShare extension - KeyShareHelloRetryRequest.SelectedGroup != KeyShareServerHello.ServerShare.Group.";
    private const string UnexpectedCompressionMethodMessage = "ServerHello message - unexpected LegacyCompressionMethod value.";
    private const string UnexpectedCipherSuiteMessage = "ServerHello message - unexpected CipherSuite value. ClientHello does not allow cipher suite.";
    private const string OldTlsVersionFlagMessage = "ServerHello message - found old TLS version flag in the Random value.";
    private const string UnexpectedLegacySessionIdMessage = "ServerHello message - unexpected LegacySessionIdEcho value. ClientHello has different LegacySessionId value.";
    private const string AlpnNotAllowedMessage = "AppLayerProtocolNegotiation extension is not allowed in ServerHello message.";
    private const string PreSharedKeyNotAllowedMessage = "PresharedKey extension is not allowed in ServerHello message.";
    private const string SelectedIdentityOutOfRangeMessage = "PresharedKeyExtension.SelectedIdentity out of range.";
    private const string PskHashMismatchMessage = "Server hash algorithm in cipher suite does not match PSK ticket hash algorithm.";
    private const string PskDheKeNotAllowedMessage = "ClientHello does not allow PskDHeKe in the PskKeyExchangeModesExtension, but ServerHello contains KeyServerShare extension.";
    private const string PskKeNotAllowedMessage = "ClientHello does not allow Psk(only)ke in the PskKeyExchangeModesExtension, but ServerHello does not contain KeyServerShare extension.";

    /// <summary>
    /// Computes PSK binders for a rebuilt ClientHello in UpdatePreSharedKeyExtension.
    /// </summary>
    private readonly BinderCalculator m_binderEntryService;
    /// <summary>
    /// Receives the negotiated TlsCipher once a regular ServerHello passes every check.
    /// </summary>
    private readonly TlsConnectionInfo m_tlsConnectionInfo;
    private readonly IHashServiceProvider m_hashServiceProvider;
    private readonly IKeyScheduleService m_keyScheduleService;
    /// <summary>
    /// Creates the client's KeyExchange for a group when a HelloRetryRequest asks for a new key
    /// share.
    /// </summary>
    private readonly KeyDerivation2 m_privatePublicKeyPairGenerator;

    public ClientWaitForServerHelloState(
        ConnectionContext context,
        HandshakeConnectionStateBase previousState,
        CipherSuiteRegistry cipherSuiteRegistry,
        KeyDerivation2 privatePublicKeyPairGenerator,
        IHashServiceProvider hashServiceProvider,
        IKeyScheduleService keyScheduleService,
        BinderCalculator binderEntryService,
        TlsConnectionInfo tlsConnectionInfo) : base(context, cipherSuiteRegistry, previousState, ConnectionInfo.WaitForServerHello)
    {
        // keyScheduleService is stored without a null check here, so a null only fails when a key
        // schedule call is made.
        if (privatePublicKeyPairGenerator == null)
            throw new ArgumentNullException(nameof(privatePublicKeyPairGenerator));
        if (hashServiceProvider == null)
            throw new ArgumentNullException(nameof(hashServiceProvider));
        if (binderEntryService == null)
            throw new ArgumentNullException(nameof(binderEntryService));
        if (tlsConnectionInfo == null)
            throw new ArgumentNullException(nameof(tlsConnectionInfo));

        this.m_privatePublicKeyPairGenerator = privatePublicKeyPairGenerator;
        this.m_hashServiceProvider = hashServiceProvider;
        this.m_keyScheduleService = keyScheduleService;
        this.m_binderEntryService = binderEntryService;
        this.m_tlsConnectionInfo = tlsConnectionInfo;
    }

    /// <summary>
    /// The steps run in order and stop at the first failure. The cipher suite must be known before
    /// CreateTranscriptHash can pick a hash. TranscriptHash must be stored before CreateEarlySecret
    /// and DeriveHandshakeKeys read it. ProcessHandshakeMessage(serverHello) runs after the early
    /// secret and before the handshake secrets are derived. Checks are made against the most recent
    /// ClientHello, which is the retried one if a HelloRetryRequest came first.
    /// </summary>
    protected override AsyncResult<StateTransition> ProcessMessage(ServerHelloMessage serverHello)
    {
        if (serverHello.IsHelloRetryRequest)
            return HandleHelloRetryRequest(serverHello);

        return
            from version in CheckServerHelloVersion(serverHello)
            from alpnChecked in CheckAlpnExtensionNotPresent(serverHello)
            from lastClientHello in DeferredExtensions.FromResult(GetOutgoingMessages<ClientHelloMessage>().Last())
            from firstClientHello in DeferredExtensions.FromResult(GetOutgoingMessages<ClientHelloMessage>().First())
            from cipherSuite in CheckLegacyFields(serverHello, lastClientHello)
            from keys in ParseServerKeyShare(serverHello, lastClientHello)
            from pskModeChecked in CheckServerRespectsClientPskExchangeMode(keys, lastClientHello)
            from pskHashChecked in CheckPskHashCompatibility(keys.PskIdentities, cipherSuite)
            let supportedGroups = lastClientHello.GetExtensions(ExtensionType.SupportedGroups).Single().As<NamedGroupsExtension>()
            from keyShareChecked in CheckServerKeyShare(keys.KeyShareEntries, supportedGroups)
            from ticketsStored in StoreSessionTickets(keys.PskIdentities)
            from transcriptHash in CreateTranscriptHash(cipherSuite)
            from transcriptStored in StoreTranscriptHash(transcriptHash)
            let settings = GetSingleOutgoingMessage<ClientStartHandshakeMessage>().GetValue().Settings
            from earlySecret in CreateEarlySecret(keys, settings)
            from processedMessage in ProcessHandshakeMessage(serverHello)
            from handshakeState in DeriveHandshakeKeys(earlySecret, keys.KeyShareEntries, cipherSuite)
            let @group = keys.KeyShareEntries.Match(share => share.ServerShare.Group, () => NamedGroup.None)
            let logged = LogPskResumption(keys, version, @group, cipherSuite)
            from cipherStored in StoreTlsCipher(version, @group, cipherSuite)
            select new StateTransition(StateFactory.Create(this, ConnectionInfo.WaitForEncryptedExtensions, MessageFlags));
    }

    /// <summary>
    /// The retry request is passed to ProcessHandshakeMessage before CheckIsFirstHelloRetry counts
    /// server hellos. The requested group must appear in the client's SupportedGroups. It must also
    /// be a group the client did not already send a share for, or the retry would be pointless. The
    /// returned transition keeps this state and carries the rebuilt ClientHello to send. The
    /// rebuilt hello is itself serialized and processed so that it follows the retry request in the
    /// handshake messages.
    /// </summary>
    protected virtual AsyncResult<StateTransition> HandleHelloRetryRequest(ServerHelloMessage helloRetryRequest)
    {
        return
            from version in CheckServerHelloVersion(helloRetryRequest)
            from processedRequest in ProcessHandshakeMessage(helloRetryRequest)
            from firstRetryChecked in CheckIsFirstHelloRetry()
            from clientHello in DeferredExtensions.FromResult(GetOutgoingMessages<ClientHelloMessage>().Last())
            from cipherSuite in CheckLegacyFields(helloRetryRequest, clientHello)
            from keyShare in ParseHelloRetryKeyShare(helloRetryRequest)
            let clientKeyShare = clientHello.GetExtensions(ExtensionType.KeyShare).SingleOrDefault()
            let supportedGroups = clientHello.GetExtensions(ExtensionType.SupportedGroups).Single().As<NamedGroupsExtension>()
            from keyShareChecked in CheckHelloRetryKeyShare(keyShare, supportedGroups)
            from clientKeyShareChecked in CheckHelloRetryKeyShareRespectsClientKeyShares(keyShare, clientKeyShare)
            from cookie in TryParseServerCookie(helloRetryRequest)
            let extensions = CreateRetryExtensions(clientHello, cookie, keyShare).ToArray()
            let hashAlgorithm = m_hashServiceProvider.GetHashAlgorithmId(cipherSuite)
            from binderHello in CalculateBinders(clientHello, hashAlgorithm)
            from retryHello in UpdatePreSharedKeyExtension(binderHello, helloRetryRequest, cipherSuite, extensions)
            from retryMessage in SerializeMessage(retryHello)
            from processedRetry in ProcessHandshakeMessage(retryMessage)
            select new StateTransition(this, retryHello);
    }

    /// <summary>
    /// This check applies only when the server picked a PSK; without one it passes at once. If the
    /// client offered only psk_ke, a server key share is rejected. If it offered only psk_dhe_ke, a
    /// missing key share is rejected. When both modes were offered, either reply passes.
    /// </summary>
    private static AsyncResult<Unit> CheckServerRespectsClientPskExchangeMode(ServerKeySelection keys, ClientHelloMessage clientHello)
    {
        return keys.PskIdentities.Match<AsyncResult<Unit>>(
            ticket =>
            {
                PskKeyExchangeModesExtension modes = clientHello.GetExtensions(ExtensionType.PskKeyExchangeModes).Single().As<PskKeyExchangeModesExtension>();
                Optional<KeyShareServerHelloExtension> keyShare = keys.KeyShareEntries;

                if (modes.SupportsPskKe() && !modes.SupportsPskDheKe() && keyShare.HasValue)
                    return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkServerRespectsClientPskExchangeMode - " + PskDheKeNotAllowedMessage);

                if (!modes.SupportsPskKe() && modes.SupportsPskDheKe() && keyShare.IsNone)
                    return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkServerRespectsClientPskExchangeMode - " + PskKeNotAllowedMessage);

                return DeferredExtensions.FromResult(Unit.Value);
            },
            () => Unit.Value);
    }

    /// <summary>
    /// Returns Unit so it can sit in a let clause of the ProcessMessage query. It logs the
    /// negotiated version, group and suite, and adds resumption lines only when a PSK was chosen.
    /// </summary>
    private Unit LogPskResumption(ServerKeySelection keys, ProtocolVersion version, NamedGroup group, CipherSuite cipherSuite)
    {
        LogHelper.Write(Logger, LogLevel.Info, "TLS", "Negotiating {0}, {1}, {2}.", new object[]
        {
            TlsHelpers.GetProtocolDisplayName(version),
            TlsHelpers.GetKeyExchangeDescription(group),
            TlsHelpers.GetCipherSuiteDescription(cipherSuite)
        });

        if (!keys.PskIdentities.HasValue)
            return Unit.Value;

        // The mode is worked out from the reply: a PSK with a server key share means PskDheKe, a
        // PSK without one means PskKe.
        PskKeyExchangeMode mode = keys.KeyShareEntries.HasValue ? PskKeyExchangeMode.PskDheKe : PskKeyExchangeMode.PskKe;
        LogHelper.Write(Logger, LogLevel.Info, "TLS", "Trying to resume session using PSK ticket in {0} mode.", new object[] { TlsHelpers.GetPskKeyExchangeModeDescription(mode) });

        // Ticket dates are logged only at Verbose level, so the ticket is not read otherwise.
        if (!LogHelper.IsEnabled(Logger, LogLevel.Verbose))
            return Unit.Value;

        SessionTicket ticket = keys.PskIdentities.GetValue().SessionTicket;
        LogHelper.Write(Logger, LogLevel.Verbose, "TLS", "PSK session ticket (created: {0:yyyy-MM-dd HH:mm:ss}, valid to: {1:yyyy-MM-dd HH:mm:ss}).", new object[] { ticket.CreationDate, ticket.ValidTo });

        return Unit.Value;
    }

    /// <summary>
    /// The downgrade marker in Random is checked before any extension. The reply must then carry
    /// exactly one SupportedVersions extension holding a single selected version. That version must
    /// be TLS 1.3, which is returned for logging and for the cipher record.
    /// </summary>
    private static AsyncResult<ProtocolVersion> CheckServerHelloVersion(ServerHelloMessage serverHello)
    {
        if (serverHello.IsTls12Downgrade())
            return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkServerHelloVersion - " + OldTlsVersionFlagMessage);

        IEnumerable<Extension> extensions = serverHello.GetExtensions(ExtensionType.SupportedVersions);
        // Rejects both a missing extension (zero) and duplicates (two or more) with the same
        // alert.
        if (!extensions.Any() || extensions.Count() > 1)
            return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkServerHelloVersion - " + SupportedVersionsInvalidCountMessage);

        SupportedVersionsExtension supportedVersions = extensions.Single().As<SupportedVersionsExtension>();
        if (!supportedVersions.IsSingle)
            return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkServerHelloVersion - " + SupportedVersionsInvalidSelectedVersionMessage);

        if (supportedVersions.SingleVersion != ProtocolVersion.Tls13)
            return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkServerHelloVersion - " + SupportedVersionsExpectedTls13Message);

        return supportedVersions.SingleVersion;
    }

    private AsyncResult<ClientHelloMessage> CalculateBinders(ClientHelloMessage clientHello, HashingAlgorithmId hashAlgorithm)
    {
        // The hash provider is disposed when the using block ends, so CalculateBinders on the
        // ClientHello must not keep it for later use.
        using (HashProvider hashProvider = m_hashServiceProvider.CreateHashProvider(hashAlgorithm))
        {
            return clientHello.CalculateBinders(hashProvider);
        }
    }

    /// <summary>
    /// Checks run in order: session id echo, then compression method, then cipher suite; only the
    /// suite is passed on.
    /// </summary>
    private static AsyncResult<CipherSuite> CheckLegacyFields(ServerHelloMessage serverHello, ClientHelloMessage clientHello)
    {
        return
            from sessionChecked in CheckLegacySession(serverHello, clientHello)
            from compressionChecked in CheckCompressionMethod(serverHello)
            from cipherSuite in CheckCipherSuites(serverHello, clientHello)
            select cipherSuite;
    }

    /// <summary>
    /// This counts every ServerHelloMessage in GetOutgoingMessages after the current retry request
    /// has been processed. A count of exactly one passes; a second HelloRetryRequest makes the
    /// count two and raises UnexpectedMessage.
    /// </summary>
    private AsyncResult<Unit> CheckIsFirstHelloRetry()
    {
        if (GetOutgoingMessages<ServerHelloMessage>().Count() == 1)
            return DeferredExtensions.FromResult(Unit.Value);

        return ErrorFactory.UnexpectedMessage("ClientWaitForServerHelloState/checkIsFirstHelloRetry - " + HelloRetryAlreadyProcessedMessage);
    }

    /// <summary>
    /// This creates a new KeyExchange for the requested group and adds it to
    /// ClientStartHandshakeMessage, where DeriveHandshakeKeys later looks it up by group. The old
    /// KeyShare, EarlyData and PreSharedKey entries are dropped. The new key share is prepended,
    /// and a cookie, if any, is prepended before it. The resulting order is cookie, key share, then
    /// the remaining original extensions.
    /// </summary>
    private IEnumerable<Extension> CreateRetryExtensions(ClientHelloMessage clientHello, Optional<CookieExtension> cookie, KeyShareHelloRetryRequestExtension keyShare)
    {
        NamedGroup group = keyShare.Group;
        ClientStartHandshakeMessage clientStart = GetSingleOutgoingMessage<ClientStartHandshakeMessage>().GetValue();
        KeyExchange keyExchange = m_privatePublicKeyPairGenerator.CreateKeyExchange(group);
        clientStart.AddExtension(keyExchange);

        IEnumerable<Extension> extensions = clientHello.Extensions
            .Where(e => e.Type != ExtensionType.KeyShare && e.Type != ExtensionType.EarlyData && e.Type != ExtensionType.PreSharedKey)
            .Prepend(new KeyShareClientHelloExtension(new[] { new KeyShareEntry(keyShare.Group, keyExchange.PublicKey) }));

        return cookie.Match<IEnumerable<Extension>>(c => extensions.Prepend(c), () => extensions);
    }

    /// <summary>
    /// Zero cookies gives None and one gives Some; more than one is rejected before
    /// SingleOrDefault, which would otherwise throw.
    /// </summary>
    private static AsyncResult<Optional<CookieExtension>> TryParseServerCookie(ServerHelloMessage helloRetryRequest)
    {
        IEnumerable<Extension> cookies = helloRetryRequest.GetExtensions(ExtensionType.Cookie);
        if (cookies.Count() > 1)
            return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/tryParseServerCookie - " + CookieInvalidCountMessage);

        Extension cookie = cookies.SingleOrDefault();
        return cookie != null ? MaybeFactory.Some(cookie.As<CookieExtension>()) : MaybeFactory.None<CookieExtension>();
    }

    /// <summary>
    /// Rejects the retry if the client's original KeyShare already held an entry for the group the
    /// server now asks for.
    /// </summary>
    private static AsyncResult<Unit> CheckHelloRetryKeyShareRespectsClientKeyShares(KeyShareHelloRetryRequestExtension keyShare, Extension clientKeyShare)
    {
        KeyShareClientHelloExtension clientKeyShareExtension = clientKeyShare.As<KeyShareClientHelloExtension>();
        Segment<KeyShareEntry> keyShares = clientKeyShareExtension.KeyShares;
        if (keyShares.Exists(k => k.Group.Equals(keyShare.Group)))
            return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkHelloRetryKeyShareRespectsClientKeyShares - " + UnexpectedKeyShareEntryMessage);

        return Unit.Value;
    }

    /// <summary>
    /// A HelloRetryRequest must carry exactly one KeyShare extension, read as the form that names
    /// only the selected group. CheckServerKeyShare reuses this to read the group from the earlier
    /// retry.
    /// </summary>
    private static AsyncResult<KeyShareHelloRetryRequestExtension> ParseHelloRetryKeyShare(ServerHelloMessage helloRetryRequest)
    {
        IEnumerable<Extension> keyShares = helloRetryRequest.GetExtensions(ExtensionType.KeyShare);
        if (keyShares.Count() != 1)
            return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/parseHelloRetryKeyShare - " + KeyShareInvalidCountMessage);

        return keyShares.First().As<KeyShareHelloRetryRequestExtension>();
    }

    /// <summary>
    /// The group asked for in the retry must be one the client listed in SupportedGroups.
    /// </summary>
    private static AsyncResult<Unit> CheckHelloRetryKeyShare(KeyShareHelloRetryRequestExtension keyShare, NamedGroupsExtension supportedGroups)
    {
        Segment<NamedGroup> groups = supportedGroups.Groups;
        if (!groups.Exists(g => g.Equals(keyShare.Group)))
            return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkHelloRetryKeyShare - " + UnexpectedKeyShareEntryMessage);

        return Unit.Value;
    }

    /// <summary>
    /// The transcript hash algorithm follows the negotiated suite, so this step cannot run before
    /// CheckLegacyFields returns it.
    /// </summary>
    private AsyncResult<HandshakeContext2> CreateTranscriptHash(CipherSuite cipherSuite)
        => DeferredExtensions.FromResult(m_hashServiceProvider.CreateTranscriptHash(cipherSuite));

    private AsyncResult<Unit> StoreTranscriptHash(HandshakeContext2 transcriptHash)
    {
        TranscriptHash = MaybeFactory.Some(transcriptHash);
        return Unit.Value;
    }

    /// <summary>
    /// The retry request is found among earlier server hellos; SingleOrDefault relies on
    /// CheckIsFirstHelloRetry having allowed at most one. A server share must use a group from
    /// SupportedGroups. After a retry, it must also match the group the retry asked for. With no
    /// server share, only PSK-only mode is valid, and a retry that demanded a group makes that
    /// reply invalid.
    /// </summary>
    private AsyncResult<Unit> CheckServerKeyShare(Optional<KeyShareServerHelloExtension> keyShare, NamedGroupsExtension supportedGroups)
    {
        ServerHelloMessage helloRetryRequest = GetOutgoingMessages<ServerHelloMessage>().SingleOrDefault(m => m.IsHelloRetryRequest);

        return keyShare.Match<AsyncResult<Unit>>(
            share =>
            {
                NamedGroup selectedGroup = share.ServerShare.Group;
                Segment<NamedGroup> groups = supportedGroups.Groups;
                if (!groups.Exists(g => g.Equals(selectedGroup)))
                    return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkServerKeyShare - " + UnexpectedKeyShareEntryMessage);

                if (helloRetryRequest == null)
                    return Unit.Value;

                return ParseHelloRetryKeyShare(helloRetryRequest).Bind<KeyShareHelloRetryRequestExtension, Unit>(retryKeyShare =>
                {
                    // For example, a retry that asked for one group and a ServerHello that answers
                    // with a different group fails here.
                    if (selectedGroup != retryKeyShare.Group)
                        return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkServerKeyShare - " + KeyShareGroupMismatchMessage);

                    return Unit.Value;
                });
            },
            () =>
            {
                if (helloRetryRequest != null)
                    return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkServerKeyShare - " + KeyShareGroupMismatchMessage);

                return Unit.Value;
            });
    }

    /// <summary>
    /// When the server sent a share, the client's KeyExchange for that group is combined with the
    /// server's public value into key material. In PSK-only mode both group and key material stay
    /// empty. The derived state replaces Records. The finally block clears every KeyExchange from
    /// ClientStartHandshakeMessage whether derivation succeeds or throws.
    /// </summary>
    private AsyncResult<ChannelStateBase> DeriveHandshakeKeys(ChannelStateBase earlySecret, Optional<KeyShareServerHelloExtension> keyShare, CipherSuite cipherSuite)
    {
        ClientStartHandshakeMessage clientStart = GetSingleOutgoingMessage<ClientStartHandshakeMessage>().GetValue();
        try
        {
            NamedGroup? group = null;
            Optional<KeyMaterial2> keyMaterial = Optional<KeyMaterial2>.None;
            keyShare.Do(
                share =>
                {
                    group = share.ServerShare.Group;
                    // Takes the group from the server share so the matching client private key can
                    // be found.
                    KeyExchange keyExchange = clientStart.GetExtension(group.Value);
                    keyMaterial = new KeyMaterial2(keyExchange.AlgorithmId, keyExchange.Certificates, share.ServerShare.KeyExchange);
                },
                () => { });

            ChannelStateBase handshakeState = m_keyScheduleService.DeriveHandshakeSecrets(earlySecret, TranscriptHash.GetValue(), keyMaterial, group, cipherSuite);
            Records = handshakeState;
            return handshakeState;
        }
        finally
        {
            clientStart.ClearExtensions();
        }
    }

    /// <summary>
    /// With a PSK, the ticket's stored key schedule result is the early secret. Without one, a
    /// fresh early secret is built from a zero-initialised array as long as the transcript hash,
    /// for example 32 bytes for a 32-byte hash. The result is stored in Records and read back from
    /// there.
    /// </summary>
    private AsyncResult<ChannelStateBase> CreateEarlySecret(ServerKeySelection keys, ClientHandshakeSettings settings)
    {
        HandshakeContext2 transcriptHash = TranscriptHash.GetValue();
        ChannelStateBase earlySecret = keys.PskIdentities.Match(
            ticket => ticket.KeyScheduleResult,
            () => m_keyScheduleService.CreateEarlySecret(EndPointRole, new InputKeyingMaterial(new byte[(int)transcriptHash.HashLength]), transcriptHash, settings.CreateParameters()));

        Records = earlySecret;
        return Records.GetValue();
    }

    /// <summary>
    /// A PreSharedKey reply is allowed only if the last ClientHello ended with a PreSharedKey
    /// extension; otherwise an UnsupportedExtension alert is raised. A chosen PSK is taken by index
    /// from this state's Extensions ticket list. A KeyShare is required when no PSK was chosen, and
    /// optional with a PSK, but when present there must be exactly one.
    /// </summary>
    private AsyncResult<ServerKeySelection> ParseServerKeyShare(ServerHelloMessage serverHello, ClientHelloMessage clientHello)
    {
        IEnumerable<Extension> keyShares = serverHello.GetExtensions(ExtensionType.KeyShare);
        IEnumerable<Extension> preSharedKeys = serverHello.GetExtensions(ExtensionType.PreSharedKey);
        bool hasPreSharedKey = preSharedKeys.Any();

        if (!clientHello.EndsWithPreSharedKey && hasPreSharedKey)
            return ErrorFactory.UnsupportedExtension("ClientWaitForServerHelloState/parseServerKeyShare - " + PreSharedKeyNotAllowedMessage);

        Optional<PskTicketWithKeySchedule> pskIdentity = Optional<PskTicketWithKeySchedule>.None;
        if (hasPreSharedKey)
        {
            if (preSharedKeys.Count() != 1)
                return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/parseServerKeyShare - " + PreSharedKeyInvalidCountMessage);

            PreSharedKeyExtension preSharedKey = preSharedKeys.First().As<PreSharedKeyExtension>();
            ushort selectedIdentity = preSharedKey.SelectedIdentity;
            // The index is checked against the number of offered tickets. For example, with two
            // tickets in Extensions, SelectedIdentity 2 is out of range and only 0 or 1 passes.
            if (selectedIdentity >= Extensions.Count())
                return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/parseServerKeyShare - " + SelectedIdentityOutOfRangeMessage);

            PskTicketWithKeySchedule ticket = Extensions[selectedIdentity];
            // The chosen ticket's TryAcquire is called here, before the later hash, key share and
            // PSK mode checks have run.
            ticket.SessionTicket.TryAcquire();
            pskIdentity = ticket;
        }

        Optional<KeyShareServerHelloExtension> keyShare = Optional<KeyShareServerHelloExtension>.None;
        // This block is entered when no PSK was chosen, or when a PSK was chosen and a key share
        // was sent too (PskDheKe).
        if (!hasPreSharedKey || keyShares.Any())
        {
            if (keyShares.Count() != 1)
                return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/parseServerKeyShare - " + KeyShareInvalidCountMessage);

            keyShare = keyShares.First().As<KeyShareServerHelloExtension>();
        }

        return new AsyncResult<ServerKeySelection>(new ServerKeySelection { KeyShareEntries = keyShare, PskIdentities = pskIdentity });
    }

    private static AsyncResult<Unit> CheckCompressionMethod(ServerHelloMessage serverHello)
    {
        // Any compression method other than 0 is rejected.
        if (serverHello.CompressionMethod != 0)
            return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkCompressionMethod - " + UnexpectedCompressionMethodMessage);

        return Unit.Value;
    }

    /// <summary>
    /// The server's suite must be one of the suite codes listed in the ClientHello it answers; the
    /// code is then cast to CipherSuite.
    /// </summary>
    private static AsyncResult<CipherSuite> CheckCipherSuites(ServerHelloMessage serverHello, ClientHelloMessage clientHello)
    {
        Segment<ushort> cipherSuites = clientHello.CipherSuites;
        if (!cipherSuites.Contains(serverHello.CipherSuite))
            return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkCipherSuites" + UnexpectedCipherSuiteMessage);

        return (CipherSuite)serverHello.CipherSuite;
    }

    /// <summary>
    /// ALPN is not accepted in a ServerHello, so its presence raises IllegalParameter.
    /// </summary>
    private static AsyncResult<Unit> CheckAlpnExtensionNotPresent(ServerHelloMessage serverHello)
    {
        if (serverHello.HasExtension(ExtensionType.ApplicationLayerProtocolNegotiation))
            return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkAlpnExtensionNotPresent - " + AlpnNotAllowedMessage);

        return Unit.Value;
    }

    /// <summary>
    /// The echoed legacy session id must match the client's exactly. Lengths are compared first, so
    /// the byte comparison always covers equal-length arrays, and two empty ids pass.
    /// </summary>
    private static AsyncResult<Unit> CheckLegacySession(ServerHelloMessage serverHello, ClientHelloMessage clientHello)
    {
        Segment<byte> serverSessionId = serverHello.SessionId;
        Segment<byte> clientSessionId = clientHello.SessionId;

        if (serverSessionId.Count != clientSessionId.Count
            || !ArrayCopier.AreEqual(serverSessionId.ToArray(), 0, clientSessionId.ToArray(), 0, clientSessionId.Count))
            return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkLegacySession - " + UnexpectedLegacySessionIdMessage);

        return Unit.Value;
    }

    /// <summary>
    /// Only applies with a chosen PSK: the ticket's required hash must equal the hash of the
    /// negotiated suite.
    /// </summary>
    private AsyncResult<Unit> CheckPskHashCompatibility(Optional<PskTicketWithKeySchedule> pskIdentity, CipherSuite cipherSuite)
    {
        return pskIdentity.Match<AsyncResult<Unit>>(
            ticket =>
            {
                HashingAlgorithmId hashAlgorithm = m_hashServiceProvider.GetHashAlgorithmId(cipherSuite);
                if (ticket.RequiredHashAlgorithmId == hashAlgorithm)
                    return DeferredExtensions.FromResult(Unit.Value);

                return ErrorFactory.IllegalParameter("ClientWaitForServerHelloState/checkPskHashCompatibilityResult - " + PskHashMismatchMessage);
            },
            () => Unit.Value);
    }

    /// <summary>
    /// Keeps only the tickets whose hash matches the suite the retry chose, and Extensions is
    /// replaced by that filtered list. The new ClientHello offers only that one suite. With no
    /// matching ticket, it goes out without a PreSharedKey extension. Otherwise the PSK extension
    /// is appended last. BinderBytes is set from the hello's own serialization. Binders are
    /// computed over the ClientHello passed in, followed by the retry request's encoded bytes.
    /// </summary>
    private AsyncResult<ClientHelloMessage> UpdatePreSharedKeyExtension(ClientHelloMessage clientHello, ServerHelloMessage helloRetryRequest, CipherSuite cipherSuite, Segment<Extension> extensions)
    {
        HashingAlgorithmId hashAlgorithm = m_hashServiceProvider.GetHashAlgorithmId(cipherSuite);
        PskTicketWithKeySchedule[] tickets = Extensions.Where(t => t.RequiredHashAlgorithmId == hashAlgorithm).ToArray();
        // The filtered list must be kept here, since ParseServerKeyShare later indexes Extensions
        // by the server's SelectedIdentity.
        Extensions.Clear();

        if (!tickets.Any())
            return new ClientHelloMessage(clientHello.LegacyVersion, clientHello.Random, clientHello.SessionId, new ushort[] { (ushort)cipherSuite }, clientHello.CompressionMethods, extensions);

        Extensions.AddRange(tickets);
        PreSharedKeyExtension preSharedKey = PskExtensionFactory.CreatePskExtension(tickets.Select(t => t.SessionTicket));

        extensions = extensions.Concat(new Extension[] { preSharedKey });
        ClientHelloMessage retryHello = new ClientHelloMessage(clientHello.LegacyVersion, clientHello.Random, clientHello.SessionId, new ushort[] { (ushort)cipherSuite }, clientHello.CompressionMethods, extensions, preSharedKey);
        retryHello.BinderBytes = MessageSerializer.Serialize(retryHello);

        Segment<byte> transcript = SegmentExtensions.Concat<byte>(clientHello.EncodedBytes, helloRetryRequest.EncodedBytes);
        return PskExtensionFactory.ComputeBinders(retryHello, tickets, preSharedKey.Psks.Identities, transcript, m_binderEntryService);
    }

    /// <summary>
    /// Stores the chosen ticket's SessionTicket, or nothing when no PSK was chosen.
    /// </summary>
    private AsyncResult<Unit> StoreSessionTickets(Optional<PskTicketWithKeySchedule> pskIdentity)
    {
        SessionTickets = Enumerables.Map(pskIdentity, ticket => ticket.SessionTicket);
        return Unit.Value;
    }

    /// <summary>
    /// The group is NamedGroup.None in PSK-only mode.
    /// </summary>
    private AsyncResult<Unit> StoreTlsCipher(ProtocolVersion version, NamedGroup group, CipherSuite cipherSuite)
    {
        TlsCipher cipher = TlsHelpers.CreateCipher(version, group, cipherSuite);
        m_tlsConnectionInfo.Cipher = cipher;
        return Unit.Value;
    }

    /// <summary>
    /// Holds the result of ParseServerKeyShare: the server's key share and the chosen PSK ticket.
    /// Both setters turn null into None, so callers can use HasValue and Match without null checks.
    /// </summary>
    private class ServerKeySelection
    {
        private Optional<KeyShareServerHelloExtension> m_keyShareEntries;
        private Optional<PskTicketWithKeySchedule> m_pskIdentities;

        public Optional<KeyShareServerHelloExtension> KeyShareEntries
        {
            get => m_keyShareEntries;
            set => m_keyShareEntries = value ?? Optional<KeyShareServerHelloExtension>.None;
        }

        public Optional<PskTicketWithKeySchedule> PskIdentities
        {
            get => m_pskIdentities;
            set => m_pskIdentities = value ?? Optional<PskTicketWithKeySchedule>.None;
        }
    }
}
