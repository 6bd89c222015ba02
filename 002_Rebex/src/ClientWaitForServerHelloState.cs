/*
 * Checks the server's answer to the client's TLS 1.3 ClientHello, and either replies to a
 * HelloRetryRequest or completes key agreement for a real ServerHello. DispatchMessage sends retry
 * requests to ProcessServerHelloCore. That method checks the request, creates a key pair for the
 * requested group and rebuilds the ClientHello with an optional cookie and any PSK tickets whose
 * hash fits, then stays in this state with the new hello. A real ServerHello goes through a chain
 * of checks on version, extensions, cipher suite, key share and PSK choice. It then gets early and
 * handshake key schedules and moves to the next state. The steps share inherited state: the PSK
 * tickets in Fragments, HashService, Payload, SessionInfo, and the key exchanges kept on the
 * ClientStartHandshakePseudoMessage, which are cleared once handshake secrets are derived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Cryptography;

internal class ClientWaitForServerHelloState : HandshakeConnectionState
{
    /// <summary>
    /// Alert texts. Each check appends one to a prefix naming the class and the check before it
    /// raises the alert.
    /// </summary>
    private const string _supportedVersionsExtensionExpectingSingleVersion = "SupportedVersions extension - invalid number of extensions (expected 1).";
    private const string _supportedVersionsExtensionNoValidSelectedVersion = "SupportedVersions extension - SupportedVersions does not have valid SelectedVersion property.";
    private const string _supportedVersionsNotExpectedVersion = "SupportedVersions extension - expected TLS 1.3 version.";
    private const string _helloRetryRequestMessageAlreadyReceived = "HelloRetryRequest message - received HelloRetryRequestMessage, but one was already processed.";
    private const string _cookieExtensionMultipleCookies = "Cookie extension - invalid number of extensions (expected max 1).";
    private const string _helloRetryRequestKeyShareExtensionMultipleShares = "KeyShare extension - unexpected KeyShareEntry. KeyShareClientHello extension does not allow server entry.";
    private const string _serverHelloKeyShareExtensionMultipleShares = "KeyShare extension - invalid number of extensions (expected 1).";
    private const string _serverHelloPresharedKeyExtensionMultipleShares = "PresharedKey extension - invalid number of extensions (expected 1).";
    private const string _helloRetryRequestKeyShareExtensionInvalidGroup = "KeyShare extension - KeyShareHelloRetryRequest.SelectedGroup != KeyShareServerHello.ServerShare.Group.";
    private const string _serverHelloLegacyCompressionMethodUnexpectedValue = "ServerHello message - unexpected LegacyCompressionMethod value.";
    private const string _serverHelloCipherSuiteUnexpectedValue = "ServerHello message - unexpected CipherSuite value. ClientHello does not allow cipher suite.";
    private const string _serverHelloRandomOldDowngradeFlag = "ServerHello message - found old TLS version flag in the Random value.";
    private const string _serverHelloLegacySessionIdUnexpectedValue = "ServerHello message - unexpected LegacySessionIdEcho value. ClientHello has different LegacySessionId value.";
    private const string _alpnExtensionInServerHello = "AppLayerProtocolNegotiation extension is not allowed in ServerHello message.";
    private const string _serverHelloPresharedKeyExtensionExist = "PresharedKey extension is not allowed in ServerHello message.";
    private const string _serverHelloPresharedKeyExtensionIdentityOutOfRange = "PresharedKeyExtension.SelectedIdentity out of range.";
    private const string _psKhashAlgorithmMismatch = "Server hash algorithm in cipher suite does not match PSK ticket hash algorithm.";

    private const string _keyServerSharePresentWhenPSKHashOnlyAllowed =
        "ClientHello does not allow PskDHeKe in the PskKeyExchangeModesExtension, but ServerHello contains KeyServerShare extension.";
    private const string _keyServerShareNotPresentWhenPSKDHEKEAllowed =
        "ClientHello does not allow Psk(only)ke in the PskKeyExchangeModesExtension, but ServerHello does not contain KeyServerShare extension.";

    /// <summary>
    /// Passes ServerHello to the base state as the expected message type. The key-pair generator,
    /// hash provider, binder deriver and connection settings throw ArgumentNullException when null.
    /// </summary>
    public ClientWaitForServerHelloState(IHandshakeFactory manager, HandshakeConnectionState prevState, IMessageSerializer messageSerializer, KeyExchangeFactoryBase privatePublicKeyPairGenerator, HashServiceProvider hashServiceProvider, KeyScheduleService keyScheduleService, PskBinderDeriverBase binderEntryService, IConnectionSettings tlsConnectionInfo)
        : base(manager, messageSerializer, prevState, HandshakeMessageType.ServerHello)
    {
        _privatePublicKeyPairGenerator = privatePublicKeyPairGenerator ?? throw new ArgumentNullException(nameof(privatePublicKeyPairGenerator));
        _hashServiceProvider = hashServiceProvider ?? throw new ArgumentNullException(nameof(hashServiceProvider));
        _keyScheduleService = keyScheduleService;
        _binderEntryService = binderEntryService ?? throw new ArgumentNullException(nameof(binderEntryService));
        _tlsConnectionInfo = tlsConnectionInfo ?? throw new ArgumentNullException(nameof(tlsConnectionInfo));
    }

    /// <summary>
    /// Creates the key pair for the group that a HelloRetryRequest asks for.
    /// </summary>
    private readonly KeyExchangeFactoryBase _privatePublicKeyPairGenerator;
    /// <summary>
    /// Maps cipher suites to hash algorithms and creates hash providers and hash services.
    /// </summary>
    private readonly HashServiceProvider _hashServiceProvider;
    /// <summary>
    /// Builds the early schedule when no PSK is chosen, and the handshake schedule after the
    /// ServerHello.
    /// </summary>
    private readonly KeyScheduleService _keyScheduleService;
    /// <summary>
    /// Computes PSK binders for a regenerated ClientHello.
    /// </summary>
    private readonly PskBinderDeriverBase _binderEntryService;
    /// <summary>
    /// Receives the negotiated cipher description at the end of a successful ServerHello.
    /// </summary>
    private readonly IConnectionSettings _tlsConnectionInfo;

    /// <summary>
    /// Each step returns a TlsResult holding either a value or an alert from TlsAlert.
    /// SelectManyWithResult passes the values gathered so far to the next step inside anonymous
    /// objects.
    /// </summary>
    protected override TlsResult<StateTransition> DispatchMessage(ServerHelloMessage serverHello)
    {
        // A HelloRetryRequest uses the ServerHello message type, so only IsHelloRetryRequest tells
        // the two apart. The retry path never builds a handshake key schedule.
        if (serverHello.IsHelloRetryRequest)
        {
            return ProcessServerHelloCore(serverHello);
        }

        // Order matters here. The cipher suite and key share are checked against the last
        // ClientHello sent, which after a retry is the regenerated one. The PSK mode and hash
        // checks need the KeyExchangeResult. StoreHashService must run before DeriveEarlySecrets
        // and DeriveHandshakeSecrets, because both read HashService.GetValue(). The early schedule
        // is made before ProcessMessage(serverHello) and the handshake schedule after it.
        // LogNegotiation runs only for its logging. The last step stores the cipher and moves to
        // the state the factory creates for HelloVerifyRequest.
        return CheckServerHelloVersion(serverHello)
            .SelectManyWithResult(version => CheckAlpnExtensionNotPresent(serverHello), (version, _) => version)
            .SelectManyWithResult(version => ResultMonadExtensions.WrapResult(GetMessagesOfType<ClientHelloMessage2>().Last()),
                                  (version, lastClientHello) => new { Version = version, LastClientHello = lastClientHello })
            .SelectManyWithResult(x => ResultMonadExtensions.WrapResult(GetMessagesOfType<ClientHelloMessage2>().First()), (x, firstClientHello) => x)
            .SelectManyWithResult(x => CheckServerHelloCipherSuite(serverHello, x.LastClientHello),
                                  (x, cipherSuite) => new { x.Version, x.LastClientHello, CipherSuite = cipherSuite })
            .SelectManyWithResult(x => ParseServerKeyShare(serverHello, x.LastClientHello),
                                  (x, keyExchange) => new { x.Version, x.LastClientHello, x.CipherSuite, KeyExchange = keyExchange })
            .SelectManyWithResult(x => CheckServerSupportsClientPskExchangeMode(x.KeyExchange, x.LastClientHello), (x, _) => x)
            .SelectManyWithResult(x => CheckPskHashCompatibilityResult(x.KeyExchange.PskSession, x.CipherSuite), (x, _) => x)
            .Select(x => new
            {
                x.Version,
                x.CipherSuite,
                x.KeyExchange,
                SupportedGroups = x.LastClientHello.FindExtensions(ExtensionType.SupportedGroups).Single().As<NamedGroupExtension>()
            })
            .SelectManyWithResult(x => CheckServerKeyShare(x.KeyExchange.ServerKeyShare, x.SupportedGroups), (x, _) => x)
            .SelectManyWithResult(x => StorePskSession(x.KeyExchange.PskSession), (x, _) => x)
            .SelectManyWithResult(x => GetHashService(x.CipherSuite),
                                  (x, hashService) => new { x.Version, x.CipherSuite, x.KeyExchange, HashService = hashService })
            .SelectManyWithResult(x => StoreHashService(x.HashService), (x, _) => x)
            .Select(x => new
            {
                x.Version,
                x.CipherSuite,
                x.KeyExchange,
                Options = GetSingleMessageOfType<ClientStartHandshakePseudoMessage>().GetValue().HandshakeSettings
            })
            .SelectManyWithResult(x => DeriveEarlySecrets(x.KeyExchange, x.Options),
                                  (x, earlyState) => new { x.Version, x.CipherSuite, x.KeyExchange, EarlyState = earlyState })
            .SelectManyWithResult(x => ProcessMessage(serverHello), (x, _) => x)
            .SelectManyWithResult(x => DeriveHandshakeSecrets(x.EarlyState, x.KeyExchange.ServerKeyShare, x.CipherSuite), (x, _) => x)
            .Select(x => new
            {
                x.Version,
                x.CipherSuite,
                x.KeyExchange,
                NamedGroup = x.KeyExchange.ServerKeyShare.Match(keyShare => keyShare.ServerShare.Group, () => ExtensionKind.None)
            })
            .Select(x => new
            {
                x.Version,
                x.CipherSuite,
                x.NamedGroup,
                Logged = LogNegotiation(x.KeyExchange, x.Version, x.NamedGroup, x.CipherSuite)
            })
            .SelectManyWithResult(x => SetSelectedCipher(x.Version, x.NamedGroup, x.CipherSuite),
                                  (x, _) => new StateTransition(HandshakeConnectionStateFactory.Create(this, HandshakeMessageType.HelloVerifyRequest, ProtocolSettings)));
    }

    /// <summary>
    /// Handles a HelloRetryRequest: builds and sends a new ClientHello with the key share requested by the server.
    /// </summary>
    protected virtual TlsResult<StateTransition> ProcessServerHelloCore(ServerHelloMessage serverHello)
    {
        // After the version check, the message goes to ProcessMessage and CheckIsFirstHelloRetry.
        // The requested group must be listed in the client's SupportedGroups and must not already
        // have a share. The new hello copies random, session id and compression methods from the
        // hello returned by ComputeTruncatedClientHello, and offers only the suite the server
        // chose. It carries the regenerated extensions, plus a PSK extension with binders when
        // tickets fit that suite's hash. Its serialized bytes go to ProcessMessage, and the
        // transition keeps this state with the new hello.
        return CheckServerHelloVersion(serverHello)
            .SelectManyWithResult(version => ProcessMessage(serverHello), (version, processed) => version)
            .SelectManyWithResult(version => CheckIsFirstHelloRetry(), (version, _) => version)
            .SelectManyWithResult(version => ResultMonadExtensions.WrapResult(GetMessagesOfType<ClientHelloMessage2>().Last()),
                                  (version, clientHello) => clientHello)
            .SelectManyWithResult(clientHello => CheckServerHelloCipherSuite(serverHello, clientHello),
                                  (clientHello, cipherSuite) => new { ClientHello = clientHello, CipherSuite = cipherSuite })
            .SelectManyWithResult(x => ParseHelloRetryRequestKeyShare(serverHello),
                                  (x, retryKeyShare) => new { x.ClientHello, x.CipherSuite, RetryKeyShare = retryKeyShare })
            .Select(x => new
            {
                x.ClientHello,
                x.CipherSuite,
                x.RetryKeyShare,
                ClientKeyShare = x.ClientHello.FindExtensions(ExtensionType.KeyShare).SingleOrDefault()
            })
            .Select(x => new
            {
                x.ClientHello,
                x.CipherSuite,
                x.RetryKeyShare,
                x.ClientKeyShare,
                SupportedGroups = x.ClientHello.FindExtensions(ExtensionType.SupportedGroups).Single().As<NamedGroupExtension>()
            })
            .SelectManyWithResult(x => CheckHelloRetryKeyShare(x.RetryKeyShare, x.SupportedGroups), (x, _) => x)
            .SelectManyWithResult(x => CheckHelloRetryKeyShareRespectsClientKeyShares(x.RetryKeyShare, x.ClientKeyShare), (x, _) => x)
            .SelectManyWithResult(x => TryParseServerCookie(serverHello),
                                  (x, cookie) => new { x.ClientHello, x.CipherSuite, x.RetryKeyShare, Cookie = cookie })
            .Select(x => new
            {
                x.ClientHello,
                x.CipherSuite,
                Extensions = ClientHelloExtensionsRegeneratedCookie(x.ClientHello, x.Cookie, x.RetryKeyShare).ToArray()
            })
            .Select(x => new
            {
                x.ClientHello,
                x.CipherSuite,
                x.Extensions,
                HashAlgorithm = _hashServiceProvider.GetHashAlgorithm(x.CipherSuite)
            })
            .SelectManyWithResult(x => ComputeTruncatedClientHello(x.ClientHello, x.HashAlgorithm),
                                  (x, truncatedHello) => new { x.CipherSuite, x.Extensions, TruncatedHello = truncatedHello })
            .SelectManyWithResult(x => CreatePskClientHello(x.TruncatedHello, serverHello, x.CipherSuite, x.Extensions),
                                  (x, newClientHello) => newClientHello)
            .SelectManyWithResult(newClientHello => SerializeMessage(newClientHello),
                                  (newClientHello, serialized) => new { NewClientHello = newClientHello, Serialized = serialized })
            .SelectManyWithResult(x => ProcessMessage(x.Serialized), (x, _) => new StateTransition(this, x.NewClientHello));
    }

    /// <summary>
    /// The mode check applies only when the server picked a PSK. Without one it passes at once.
    /// </summary>
    private static TlsResult<Unit> CheckServerSupportsClientPskExchangeMode(KeyExchangeResult keyExchange, ClientHelloMessage2 clientHello)
    {
        return keyExchange.PskSession.Match<TlsResult<Unit>>(ticket => CheckPskKeyExchangeMode(clientHello, keyExchange), () => Unit.Value);
    }

    private static TlsResult<Unit> CheckPskKeyExchangeMode(ClientHelloMessage2 clientHello, KeyExchangeResult keyExchange)
    {
        // Single() expects exactly one PskKeyExchangeModes extension in the ClientHello and throws
        // otherwise.
        var pskExchangeModes = clientHello.FindExtensions(ExtensionType.PskKeyExchangeModes).Single().As<KeyExchangeModesExtension>();
        var serverKeyShare = keyExchange.ServerKeyShare;
        // The client offered only psk_ke (PSK without (EC)DHE), but the server still sent a key
        // share, so the hello is rejected.
        if (pskExchangeModes.SupportsPskKe() && !pskExchangeModes.SupportsPskDheKe() && serverKeyShare.HasValue)
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkServerRespectsClientPskExchangeMode - " + _keyServerSharePresentWhenPSKHashOnlyAllowed);
        }

        // The client offered only psk_dhe_ke, but the server sent no key share. When the client
        // offered both modes, neither test fires and either server choice passes.
        if (!pskExchangeModes.SupportsPskKe() && pskExchangeModes.SupportsPskDheKe() && serverKeyShare.IsEmpty)
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkServerRespectsClientPskExchangeMode - " + _keyServerShareNotPresentWhenPSKDHEKEAllowed);
        }

        return ResultMonadExtensions.WrapResult(Unit.Value);
    }

    /// <summary>
    /// Returns Unit so it can sit inside a Select. It writes version, group and suite at Info
    /// level. When a PSK is used it also writes the PSK mode, and at Verbose level only, the
    /// ticket's creation and expiry times.
    /// </summary>
    private Unit LogNegotiation(KeyExchangeResult keyExchange, ProtocolVersion version, ExtensionKind namedGroup, Tls13CipherSuite cipherSuite)
    {
        LogWriter.Write(Logger, LogLevel.Info, "TLS", "Negotiating {0}, {1}, {2}.", new object[]
        {
            TlsValueHelpers.GetProtocolDisplayName(version),
            TlsValueHelpers.GetKeyExchangeDescription(namedGroup),
            TlsValueHelpers.GetCipherSuiteDescription(cipherSuite)
        });

        if (!keyExchange.PskSession.HasValue)
        {
            return Unit.Value;
        }

        // A key share next to the PSK means the (EC)DHE mode and is logged as Enabled. A PSK alone
        // is logged as Disabled.
        var mode = keyExchange.ServerKeyShare.HasValue ? FlagKind.Enabled : FlagKind.Disabled;
        LogWriter.Write(Logger, LogLevel.Info, "TLS", "Trying to resume session using PSK ticket in {0} mode.", new object[] { TlsValueHelpers.GetPskKeyExchangeModeDescription(mode) });
        // Skips reading the ticket when verbose logging is off.
        if (!LogWriter.IsEnabled(Logger, LogLevel.Verbose))
        {
            return Unit.Value;
        }

        var sessionTicket = keyExchange.PskSession.GetValue().SessionTicket;
        LogWriter.Write(Logger, LogLevel.Verbose, "TLS", "PSK session ticket (created: {0:yyyy-MM-dd HH:mm:ss}, valid to: {1:yyyy-MM-dd HH:mm:ss}).", new object[] { sessionTicket.CreationDate, sessionTicket.ValidTo });
        return Unit.Value;
    }

    private static TlsResult<ProtocolVersion> CheckServerHelloVersion(ServerHelloMessage serverHelloMessage)
    {
        // The downgrade marker in the server Random is checked first, so such a hello fails even
        // if it carries a TLS 1.3 SupportedVersions extension.
        if (serverHelloMessage.HasDowngradeMarker())
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkServerHelloVersion - " + _serverHelloRandomOldDowngradeFlag);
        }

        var extensions = serverHelloMessage.FindExtensions(ExtensionType.SupportedVersions);
        // Exactly one SupportedVersions extension is required. Zero or two give the same alert.
        if (!extensions.Any() || extensions.Count() > 1)
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkServerHelloVersion - " + _supportedVersionsExtensionExpectingSingleVersion);
        }

        var supportedVersions = extensions.Single().As<SupportedVersionsExtension>();
        // The extension must carry a single selected version, as IsSingle reports.
        if (!supportedVersions.IsSingle)
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkServerHelloVersion - " + _supportedVersionsExtensionNoValidSelectedVersion);
        }

        // Only TLS 1.3 passes. In the ServerHello path the returned version feeds LogNegotiation
        // and SetSelectedCipher.
        if (supportedVersions.Selected != ProtocolVersion.Tls13)
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkServerHelloVersion - " + _supportedVersionsNotExpectedVersion);
        }

        return supportedVersions.Selected;
    }

    private TlsResult<ClientHelloMessage2> ComputeTruncatedClientHello(ClientHelloMessage2 clientHello, HashingAlgorithmId hashAlgorithm)
    {
        // The using block ties the provider for the suite's hash algorithm to this one call.
        using (var hashProvider = _hashServiceProvider.CreateHashProvider(hashAlgorithm))
        {
            return clientHello.ComputeTruncatedHello(hashProvider);
        }
    }

    private static TlsResult<Tls13CipherSuite> CheckServerHelloCipherSuite(ServerHelloMessage serverHelloMessage, ClientHelloMessage2 clientHelloMessage)
    {
        // Runs the session-id echo check, then compression, then cipher suite. Only the suite from
        // the last step is returned; the first two only decide between pass and alert.
        return CheckLegacySession(serverHelloMessage, clientHelloMessage)
            .SelectManyWithResult(sessionChecked => CheckCompressionMethod(serverHelloMessage), (sessionChecked, compressionChecked) => sessionChecked)
            .SelectManyWithResult(checks => CheckCipherSuites(serverHelloMessage, clientHelloMessage), (checks, cipherSuite) => cipherSuite);
    }

    private TlsResult<Unit> CheckIsFirstHelloRetry()
    {
        // Passes only when GetMessagesOfType returns exactly one ServerHello-type message. The
        // retry path calls this after ProcessMessage(serverHello). Any other count gives an
        // unexpected_message alert rather than illegal_parameter.
        if (GetMessagesOfType<ServerHelloMessage>().Count() == 1)
        {
            return ResultMonadExtensions.WrapResult(Unit.Value);
        }

        return TlsAlert.UnexpectedMessageAlert("ClientWaitForServerHelloState/checkIsFirstHelloRetry - " + _helloRetryRequestMessageAlreadyReceived);
    }

    private IEnumerable<Extension> ClientHelloExtensionsRegeneratedCookie(ClientHelloMessage2 clientHelloMessage, Optional<CookieExtension> cookie, KeyShareRetryExtension retryKeyShare)
    {
        // Creates a new key pair for the requested group and adds it to the pseudo message.
        // DeriveHandshakeSecrets later finds it there by group and pairs it with the server's
        // public key.
        var selectedGroup = retryKeyShare.Group;
        var pseudoMessage = GetSingleMessageOfType<ClientStartHandshakePseudoMessage>().GetValue();
        var keyExchange = _privatePublicKeyPairGenerator.CreateKeyExchange(selectedGroup);
        pseudoMessage.AddExtension(keyExchange);

        // Drops the old KeyShare, EarlyData and PreSharedKey entries and puts one key share with
        // the new public key first. CreatePskClientHello adds PreSharedKey back at the end when
        // tickets fit.
        var extensions = ((IEnumerable<Extension>)clientHelloMessage.Extensions)
            .Where(IsRelevantExtension)
            .Prepend<Extension>(new KeyShareClientExtension(new[] { new KeyShareEntry(retryKeyShare.Group, keyExchange.PublicKey) }));

        // With a cookie the order is cookie, key share, then the kept extensions. Without one, the
        // key share comes first.
        return cookie.Match<IEnumerable<Extension>>(cookieExtension => extensions.Prepend<Extension>(cookieExtension), () => extensions);
    }

    /// <summary>
    /// True for the extensions copied unchanged into the retried ClientHello.
    /// </summary>
    private static bool IsRelevantExtension(Extension extension)
    {
        return extension.Type != ExtensionType.KeyShare
               && extension.Type != ExtensionType.EarlyData
               && extension.Type != ExtensionType.PreSharedKey;
    }

    private static TlsResult<Optional<CookieExtension>> TryParseServerCookie(ServerHelloMessage serverHelloMessage)
    {
        // Zero cookies give None, one gives Some, and more than one gives an alert. The count is
        // taken before SingleOrDefault, so SingleOrDefault never sees two.
        var extensions = serverHelloMessage.FindExtensions(ExtensionType.Cookie);
        if (extensions.Count() > 1)
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/tryParseServerCookie - " + _cookieExtensionMultipleCookies);
        }

        var cookieExtension = extensions.SingleOrDefault();
        return cookieExtension != null
                   ? ListFactory.Some(cookieExtension.As<CookieExtension>())
                   : ListFactory.None<CookieExtension>();
    }

    private static TlsResult<Unit> CheckHelloRetryKeyShareRespectsClientKeyShares(KeyShareRetryExtension retryKeyShare, Extension clientKeyShareExtension)
    {
        var clientShares = clientKeyShareExtension.As<KeyShareClientExtension>().Entries;
        // The requested group must not already have a share in the previous ClientHello. For
        // example, if the client sent an x25519 share and the retry asks for x25519, the retry is
        // rejected.
        if (clientShares.Any(entry => entry.Group.Equals(retryKeyShare.Group)))
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkHelloRetryKeyShareRespectsClientKeyShares - " + _helloRetryRequestKeyShareExtensionMultipleShares);
        }

        return Unit.Value;
    }

    private static TlsResult<KeyShareRetryExtension> ParseHelloRetryRequestKeyShare(ServerHelloMessage serverHelloMessage)
    {
        var keyShareExtensions = serverHelloMessage.FindExtensions(ExtensionType.KeyShare);
        // Exactly one KeyShare extension is required, read in the retry form that names only a
        // group. CheckServerKeyShare also calls this on the stored HelloRetryRequest.
        if (keyShareExtensions.Count() != 1)
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/parseHelloRetryKeyShare - " + _serverHelloKeyShareExtensionMultipleShares);
        }

        return keyShareExtensions.First().As<KeyShareRetryExtension>();
    }

    private static TlsResult<Unit> CheckHelloRetryKeyShare(KeyShareRetryExtension helloRetryKeyShare, NamedGroupExtension supportedGroups)
    {
        // The requested group must be one the client listed in its SupportedGroups extension.
        if (!supportedGroups.Groups.Any(group => group.Equals(helloRetryKeyShare.Group)))
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkHelloRetryKeyShare - " + _helloRetryRequestKeyShareExtensionMultipleShares);
        }

        return Unit.Value;
    }

    private TlsResult<IHashService> GetHashService(Tls13CipherSuite cipherSuite)
    {
        // Creates the hash service for the negotiated suite. The chain then stores it through
        // StoreHashService.
        return ResultMonadExtensions.WrapResult(_hashServiceProvider.CreateHashService(cipherSuite));
    }

    private TlsResult<Unit> StoreHashService(IHashService hashService)
    {
        // Both key-schedule derivations read this field with GetValue, so it must be set before
        // either runs.
        HashService = ListFactory.Some(hashService);
        return Unit.Value;
    }

    private TlsResult<Unit> CheckServerKeyShare(Optional<KeyShareServerExtension> serverKeyShare, NamedGroupExtension supportedGroups)
    {
        // Looks for a HelloRetryRequest among the recorded ServerHello messages. SingleOrDefault
        // yields null when there was none.
        var helloRetryRequest = GetMessagesOfType<ServerHelloMessage>().SingleOrDefault(message => message.IsHelloRetryRequest);

        return serverKeyShare.Match<TlsResult<Unit>>(
            keyShare =>
            {
                var selectedGroup = keyShare.ServerShare.Group;
                // The server's share must use a group from the client's supported groups.
                if (!supportedGroups.Groups.Any(group => group.Equals(selectedGroup)))
                {
                    return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkServerKeyShare - " + _helloRetryRequestKeyShareExtensionMultipleShares);
                }

                // Without an earlier retry, any supported group is accepted.
                if (helloRetryRequest == null)
                {
                    return Unit.Value;
                }

                return ParseHelloRetryRequestKeyShare(helloRetryRequest).Bind<KeyShareRetryExtension, Unit>(retryKeyShare =>
                {
                    // After a retry, the final ServerHello must use the group the retry asked for.
                    // For example, a retry naming secp256r1 followed by an x25519 share fails
                    // here.
                    if (selectedGroup != retryKeyShare.Group)
                    {
                        return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkServerKeyShare - " + _helloRetryRequestKeyShareExtensionInvalidGroup);
                    }

                    return Unit.Value;
                });
            },
            () =>
            {
                // A ServerHello with no key share is rejected if a retry had asked for a key share
                // group.
                if (helloRetryRequest != null)
                {
                    return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkServerKeyShare - " + _helloRetryRequestKeyShareExtensionInvalidGroup);
                }

                return Unit.Value;
            });
    }

    private TlsResult<HandshakeStateBase> DeriveHandshakeSecrets(HandshakeStateBase earlyState, Optional<KeyShareServerExtension> serverKeyShare, Tls13CipherSuite cipherSuite)
    {
        // The pseudo message holds the client's key exchanges, looked up by group.
        var pseudoMessage = GetSingleMessageOfType<ClientStartHandshakePseudoMessage>().GetValue();
        try
        {
            // Both stay empty when the ServerHello has no key share, so the schedule gets no
            // server key and no group.
            ExtensionKind? selectedGroup = null;
            var serverKeyPair = Optional<EncodedPublicKey>.None;
            serverKeyShare.Switch(keyShare =>
            {
                selectedGroup = keyShare.ServerShare.Group;
                // Combines the algorithm and parameters of the client's stored key exchange for
                // that group with the server's public key bytes.
                var keyExchange = pseudoMessage.GetExtension(selectedGroup.Value);
                serverKeyPair = new EncodedPublicKey(keyExchange.Algorithm, keyExchange.Parameters, keyShare.ServerShare.KeyExchange);
            }, () => { });

            // The handshake schedule also becomes Payload, replacing the early schedule that
            // DeriveEarlySecrets stored.
            var handshakeState = _keyScheduleService.CreateHandshakeSchedule(earlyState, HashService.GetValue(), serverKeyPair, selectedGroup, cipherSuite);
            Payload = handshakeState;
            return handshakeState;
        }
        finally
        {
            // Runs on success and on exception, so the generated key exchanges leave the pseudo
            // message once derivation is attempted.
            pseudoMessage.ClearExtensions();
        }
    }

    private TlsResult<HandshakeStateBase> DeriveEarlySecrets(KeyExchangeResult keyExchange, HandshakeOptions options)
    {
        var hashService = HashService.GetValue();
        // With a PSK, the ticket's own key schedule is reused. Otherwise a new early schedule is
        // built from the hash service and the handshake options. The value is stored in Payload
        // and returned.
        Payload = keyExchange.PskSession.Match(ticket => ticket.KeySchedule, () => CreateEarlyKeySchedule(hashService, options));
        return Payload.GetValue();
    }

    private HandshakeStateBase CreateEarlyKeySchedule(IHashService hashService, HandshakeOptions options)
    {
        // The input keying material is a buffer as long as the hash output, left zero-filled by
        // new byte[]; a 32-byte hash gives 32 bytes.
        var inputKeyingMaterial = new InputKeyingMaterial(new byte[(int)hashService.HashSize]);
        return _keyScheduleService.CreateEarlySchedule(Role, inputKeyingMaterial, hashService, options.CreateSession());
    }

    private TlsResult<KeyExchangeResult> ParseServerKeyShare(ServerHelloMessage serverHelloMessage, ClientHelloMessage2 clientHelloMessage)
    {
        var keyShareExtensions = serverHelloMessage.FindExtensions(ExtensionType.KeyShare);
        var preSharedKeyExtensions = serverHelloMessage.FindExtensions(ExtensionType.PreSharedKey);
        var hasPreSharedKey = preSharedKeyExtensions.Any();

        // A PreSharedKey extension is allowed only if the client's ClientHello ended with one.
        // Otherwise the alert is unsupported_extension.
        if (!clientHelloMessage.EndsWithPreSharedKey && hasPreSharedKey)
        {
            return TlsAlert.UnsupportedExtensionAlert("ClientWaitForServerHelloState/parseServerKeyShare - " + _serverHelloPresharedKeyExtensionExist);
        }

        var pskSession = Optional<PskTicketWithKeySchedule>.None;
        if (hasPreSharedKey)
        {
            // More than one PreSharedKey extension is rejected.
            if (preSharedKeyExtensions.Count() != 1)
            {
                return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/parseServerKeyShare - " + _serverHelloPresharedKeyExtensionMultipleShares);
            }

            var pskExtension = preSharedKeyExtensions.First().As<PreSharedKeyExtension>();
            var selectedIdentity = pskExtension.SelectedIdentity;
            // SelectedIdentity indexes the tickets kept in Fragments. With two tickets, index 1 is
            // the last valid one and index 2 fails.
            if (selectedIdentity >= ((IEnumerable<PskTicketWithKeySchedule>)Fragments).Count())
            {
                return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/parseServerKeyShare - " + _serverHelloPresharedKeyExtensionIdentityOutOfRange);
            }

            var ticket = Fragments[selectedIdentity];
            ticket.SessionTicket.TryUseEarlyData();
            pskSession = ticket;
        }

        var serverKeyShare = Optional<KeyShareServerExtension>.None;
        // A key share is required without a PSK and optional with one. If any is present there
        // must be exactly one. So a PSK alone yields no share, a PSK plus one share yields both,
        // and no PSK with no share fails.
        if (!hasPreSharedKey || keyShareExtensions.Any())
        {
            if (keyShareExtensions.Count() != 1)
            {
                return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/parseServerKeyShare - " + _serverHelloKeyShareExtensionMultipleShares);
            }

            serverKeyShare = keyShareExtensions.First().As<KeyShareServerExtension>();
        }

        return new TlsResult<KeyExchangeResult>(new KeyExchangeResult { ServerKeyShare = serverKeyShare, PskSession = pskSession });
    }

    private static TlsResult<Unit> CheckCompressionMethod(ServerHelloMessage serverHelloMessage)
    {
        // TLS 1.3 requires the legacy compression method to be 0.
        if (serverHelloMessage.LegacyCompressionMethod != 0)
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkCompressionMethod - " + _serverHelloLegacyCompressionMethodUnexpectedValue);
        }

        return Unit.Value;
    }

    private static TlsResult<Tls13CipherSuite> CheckCipherSuites(ServerHelloMessage serverHelloMessage, ClientHelloMessage2 clientHelloMessage)
    {
        // The server's suite must be one the client offered. The ushort is then cast to
        // Tls13CipherSuite.
        if (!clientHelloMessage.CipherSuites.Contains(serverHelloMessage.CipherSuite))
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkCipherSuites" + _serverHelloCipherSuiteUnexpectedValue);
        }

        return (Tls13CipherSuite)serverHelloMessage.CipherSuite;
    }

    private static TlsResult<Unit> CheckAlpnExtensionNotPresent(ServerHelloMessage serverHelloMessage)
    {
        // TLS 1.3 carries ALPN in EncryptedExtensions, so an ALPN extension in ServerHello is
        // rejected.
        if (serverHelloMessage.Contains(ExtensionType.ApplicationLayerProtocolNegotiation))
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkAlpnExtensionNotPresent - " + _alpnExtensionInServerHello);
        }

        return Unit.Value;
    }

    private static TlsResult<Unit> CheckLegacySession(ServerHelloMessage serverHelloMessage, ClientHelloMessage2 clientHelloMessage)
    {
        var sessionIdEcho = serverHelloMessage.LegacySessionIdEcho;
        var sessionId = clientHelloMessage.SessionId;
        // The echo must match the ClientHello session id byte for byte. The length test runs
        // first, so a 32-byte id echoed as 0 bytes fails before any byte comparison.
        if (sessionIdEcho.Length != sessionId.Length
            || !BufferUtil.AreEqual(sessionIdEcho.GetArray(), 0, sessionId.GetArray(), 0, sessionId.Length))
        {
            return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkLegacySession - " + _serverHelloLegacySessionIdUnexpectedValue);
        }

        return Unit.Value;
    }

    private TlsResult<Unit> CheckPskHashCompatibilityResult(Optional<PskTicketWithKeySchedule> pskSession, Tls13CipherSuite cipherSuite)
    {
        // A chosen PSK must use the same hash as the negotiated suite; a ticket needing SHA-384
        // with a SHA-256 suite fails. Without a PSK the check passes.
        return pskSession.Match<TlsResult<Unit>>(
            ticket =>
            {
                var hashAlgorithm = _hashServiceProvider.GetHashAlgorithm(cipherSuite);
                if (ticket.RequiredHashAlgorithmId == hashAlgorithm)
                {
                    return ResultMonadExtensions.WrapResult(Unit.Value);
                }

                return TlsAlert.IllegalParameterAlert("ClientWaitForServerHelloState/checkPskHashCompatibilityResult - " + _psKhashAlgorithmMismatch);
            },
            () => Unit.Value);
    }

    private TlsResult<ClientHelloMessage2> CreatePskClientHello(ClientHelloMessage2 clientHelloMessage, ServerHelloMessage serverHelloMessage, Tls13CipherSuite cipherSuite, DataBuffer<Extension> extensions)
    {
        var hashAlgorithm = _hashServiceProvider.GetHashAlgorithm(cipherSuite);
        // Only tickets whose hash matches the chosen suite can be offered again.
        var tickets = ((IEnumerable<PskTicketWithKeySchedule>)Fragments).Where(ticket => ticket.RequiredHashAlgorithmId == hashAlgorithm).ToArray();
        // Fragments is rebuilt to hold just the offered tickets, in identity order, so
        // ParseServerKeyShare can index it by the server's SelectedIdentity. For example, ticket A
        // (SHA-256) and ticket B (SHA-384) with a SHA-256 suite leave Fragments as [A], at
        // identity 0.
        Fragments.Clear();
        // With no matching ticket, the new hello has no PSK extension and Fragments stays empty.
        if (!tickets.Any())
        {
            return new ClientHelloMessage2(clientHelloMessage.LegacyVersion, clientHelloMessage.Random, clientHelloMessage.SessionId,
                                           new ushort[] { (ushort)cipherSuite }, clientHelloMessage.CompressionMethods, extensions);
        }

        Fragments.AddRange(tickets);
        var pskExtension = PskExtensions.BuildPskIdentities(tickets.Select(ticket => ticket.SessionTicket));
        // The PSK extension goes last, after the cookie, the key share and the kept extensions.
        extensions = extensions.Concat(new Extension[] { pskExtension });

        var newClientHello = new ClientHelloMessage2(clientHelloMessage.LegacyVersion, clientHelloMessage.Random, clientHelloMessage.SessionId,
                                                     new ushort[] { (ushort)cipherSuite }, clientHelloMessage.CompressionMethods, extensions, pskExtension);
        // The serialized hello is stored as TruncatedHelloBytes before the binders are computed
        // over it.
        newClientHello.TruncatedHelloBytes = MessageSerializer.Serialize(newClientHello);
        // The binder transcript is the Data of the hello passed in, followed by the retry
        // message's Data.
        var transcript = BufferUtil2.Concat(clientHelloMessage.Data, serverHelloMessage.Data);

        // Returns the hello with binders filled in from the tickets, their offered identities and
        // the binder deriver.
        return PskExtensions.ComputePskBinders(newClientHello, tickets, pskExtension.OfferedPskList.Identities, transcript, _binderEntryService);
    }

    private TlsResult<Unit> StorePskSession(Optional<PskTicketWithKeySchedule> pskSession)
    {
        // SessionInfo holds the chosen ticket's SessionTicket, or None when no PSK was picked.
        SessionInfo = OptionalExtensions.Map(pskSession, ticket => ticket.SessionTicket);
        return Unit.Value;
    }

    private TlsResult<Unit> SetSelectedCipher(ProtocolVersion version, ExtensionKind namedGroup, Tls13CipherSuite cipherSuite)
    {
        // Builds the cipher description from version, group (ExtensionKind.None when there is no
        // key share) and suite, then writes it to the connection settings.
        var cipher = TlsValueHelpers.CreateCipher(version, namedGroup, cipherSuite);
        _tlsConnectionInfo.CipherSuites = cipher;
        return Unit.Value;
    }

    /// <summary>
    /// Result of ParseServerKeyShare: the server key share, which may be absent with a PSK, and the
    /// PSK ticket the server chose, absent in a full handshake.
    /// </summary>
    private class KeyExchangeResult
    {
        private Optional<KeyShareServerExtension> _serverKeyShare;
        private Optional<PskTicketWithKeySchedule> _pskSession;

        public Optional<KeyShareServerExtension> ServerKeyShare
        {
            get => _serverKeyShare;
            // A null assignment becomes None, so readers can call Match or HasValue without
            // checking for null.
            set => _serverKeyShare = value ?? Optional<KeyShareServerExtension>.None;
        }

        public Optional<PskTicketWithKeySchedule> PskSession
        {
            get => _pskSession;
            // Same null-to-None rule as ServerKeyShare.
            set => _pskSession = value ?? Optional<PskTicketWithKeySchedule>.None;
        }
    }
}
