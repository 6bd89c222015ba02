/*
 * Implements the opening client states of a TLS 1.3 handshake. ClientHelloBuilder takes the
 * start-handshake pseudo-message and processes it. It builds a ClientHello from the message's
 * HandshakeSettings, serializes it and processes the built hello. It then moves to a state created
 * for ServerHello, and that transition carries the serialized bytes. Pre-shared-key binders are
 * computed over a serialization of the hello, and the tickets they use are kept in Fragments.
 * SimpleHandshakeBuilder only continues from a previous state with ServerKeyExchange as its
 * message type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex;
using Rebex.Net;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Adds no behaviour of its own and relies on the base class for all message handling.
/// </summary>
internal class SimpleHandshakeBuilder : HandshakeConnectionState
{
    public SimpleHandshakeBuilder(
        IHandshakeFactory factory,
        HandshakeConnectionState previous,
        IMessageSerializer serializer)
        : base(factory, serializer, previous, HandshakeMessageType.ServerKeyExchange)
    {
    }
}

/// <summary>
/// Starts a handshake with no previous state: it begins reading at the header, has no hash service
/// yet and takes its fragment size from the caller.
/// </summary>
internal class ClientHelloBuilder : HandshakeConnectionState
{
    /// <summary>
    /// Used together with _pskTicketService, and only when the hello carries pre-shared-key modes.
    /// </summary>
    private readonly PskBinderDeriverBase _pskBinderService;

    private readonly FourteenthResource _pskTicketService;
    private readonly KeyExchangeFactoryBase _keyPairGenerator;
    private readonly IRandomBytesGenerator _randomBytesGenerator;

    public ClientHelloBuilder(
        IHandshakeFactory factory,
        IMessageSerializer serializer,
        int maximumFragmentSize,
        IRandomBytesGenerator randomBytesGenerator,
        KeyExchangeFactoryBase keyPairGenerator,
        FourteenthResource pskTicketService,
        PskBinderDeriverBase pskBinderService)
        : base(factory, serializer,
            ReadPhase.Header,
            HandshakeMessageType.ClientHello,
            maximumFragmentSize,
            Optional<IHashService>.None)
    {
        // Each of these four dependencies is rejected here when null, so the failure shows at
        // construction rather than partway through building a ClientHello.
        _randomBytesGenerator = randomBytesGenerator ?? throw new ArgumentNullException(nameof(randomBytesGenerator));
        _keyPairGenerator = keyPairGenerator ?? throw new ArgumentNullException(nameof(keyPairGenerator));
        _pskTicketService = pskTicketService ?? throw new ArgumentNullException(nameof(pskTicketService));
        _pskBinderService = pskBinderService ?? throw new ArgumentNullException(nameof(pskBinderService));
    }

    /// <summary>
    /// Writes the given fragment size into Length and throws if this state is already disposed.
    /// </summary>
    public void SetLifetime(int newMaximumFragmentSize)
    {
        ThrowIfDisposed();
        Length = newMaximumFragmentSize;
    }

    /// <summary>
    /// Processes the pseudo-message, builds and serializes the ClientHello, and then processes the
    /// built hello itself. The transition's payload is the serialized form, not the message object.
    /// </summary>
    protected override TlsResult<StateTransition> DispatchMessage(ClientStartHandshakePseudoMessage message)
    {
        return ProcessMessage(message)
            .SelectManyWithResult(
                processedMessage => BuildClientHello(message),
                (processedMessage, clientHello) => new { processedMessage, clientHello })
            .SelectManyWithResult(
                stored => SerializeMessage(stored.clientHello),
                (stored, serializedClientHello) => new { stored, serializedClientHello })
            .SelectManyWithResult(
                serialized => ProcessMessage(serialized.stored.clientHello),
                (serialized, processedClientHello) => new { serialized, processedClientHello })
            .Select(processed => new
            {
                processed,
                waitingServerHelloState = HandshakeConnectionStateFactory.Create(this, HandshakeMessageType.ServerHello, ProtocolSettings)
            })
            .Select(result => new StateTransition(result.waitingServerHelloState, result.processed.serialized.serializedClientHello));
    }

    /// <summary>
    /// Stores the settings as ConnectionOptions and draws 32 random bytes each for the random and
    /// the session id.
    /// </summary>
    private TlsResult<ClientHelloMessage2> BuildClientHello(ClientStartHandshakePseudoMessage message)
    {
        var settings = message.HandshakeSettings;
        ConnectionOptions = settings;
        var random = _randomBytesGenerator.GetBytes(32);
        var sessionId = _randomBytesGenerator.GetBytes(32);
        var keyShares = DataBuffer<KeyShareEntry>.Empty;

        // Key shares are generated only when UseSessionTickets is set. Otherwise an empty list
        // still goes into KeyShareClientExtension.
        if (settings.UseSessionTickets)
        {
            // generate key shares
            Logger.Write(LogLevel.Debug, "TLS", "Generating key shares.");
            // Creates one key exchange for each group in settings.NamedGroups that the registry
            // supports, hands it to the message, and keeps only its group and public key.
            keyShares = (DataBuffer<KeyShareEntry>)NamedGroupRegistry.WhereSupported(settings.NamedGroups)
                .Select(group => _keyPairGenerator.Create(group))
                .Peek(message.AddExtension /* mutation! */)
                .Select(keyExchange => new KeyShareEntry(keyExchange.Group, keyExchange.PublicKey))
                .ToArray();

            // The formatting lambda runs only at Debug level, so group names are not joined when
            // that level is off.
            if (keyShares.Length == 0)
                Logger.Write(LogLevel.Debug, "TLS", "No key shares generated.");
            else if (Logger.Level <= LogLevel.Debug)
                LogWriter.Write(Logger, LogLevel.Debug, "TLS", () => StringFormatter.Format(
                    "Key shares generated ({0}).",
                    new object[] { string.Join(", ", keyShares.Select(x => TlsValueHelpers.GetNamedGroupName(x.Group)).ToArray()) }));
        }

        // create ClientHello
        var extensions = new List<Extension>()
        {
            new KeyExchangeModesExtension(settings.SupportedVersions),
            new SupportedVersionsExtension(GetSupportedVersions(settings), (AlertDescription2)1),
            new NamedGroupExtension(settings.NamedGroups),
            new SignatureSchemeListExtension(ExtensionType.SignatureAlgorithms, settings.SignatureAlgorithms),
            new KeyShareClientExtension(keyShares)
        };

        // The server name extension is added only when early data is not allowed and the
        // credentials are valid.
        if (!settings.AllowEarlyData && settings.Credentials.IsValid)
            extensions.Add(new ServerNameExtension2(settings.Credentials));

        if (settings.SendPadding)
            extensions.Add(new EarlyDataIndication(default(uint?)));

        if (settings.UseTls13Compatibility)
            extensions.Add(default(PostHandshakeAuthExtension));

        // When SessionCache holds parameters they add application protocols to the list; when it
        // is empty nothing is added.
        settings.SessionCache.Switch(
            parameters => ClientHelloExtensions.AddApplicationProtocols(parameters, extensions),
            () => { });

        // The query is lazy: Any, ToArray and the later PSK step each re-run the IsValid filter.
        var tickets = settings.ClientExtensions.Where(ticket => ticket.IsValid);
        var preSharedKey = Optional<PreSharedKeyExtension>.None;
        if (tickets.Any())
        {
            var pskExtension = PskExtensions.BuildPskIdentities(tickets.ToArray());
            extensions.Add(pskExtension);
            preSharedKey = (Optional<PreSharedKeyExtension>)pskExtension;
        }

        // Uses 0x0303 as the version field, as TLS 1.3 hellos do; the real versions travel in
        // SupportedVersionsExtension.
        var clientHello = new ClientHelloMessage2(
            (ProtocolVersion)0x0303,
            random,
            sessionId,
            message.ProtocolValues,
            (DataBuffer<byte>)new byte[1],
            (DataBuffer<Extension>)extensions.ToArray(),
            preSharedKey);

        // Session-cache parameters may replace the hello with an adjusted one, and the PSK check
        // below uses that result.
        var hello = settings.SessionCache.Match(
            parameters => ClientHelloExtensions.ApplyTlsParameters(clientHello, parameters),
            () => clientHello);

        // A hello without pre-shared-key modes goes out as is; otherwise binders must be attached.
        if (!hello.HasPreSharedKeyModes)
            return (TlsResult<ClientHelloMessage2>)hello;

        return AttachPreSharedKey(hello, settings, preSharedKey, tickets);
    }

    /// <summary>
    /// Serializes the hello first and stores it as TruncatedHelloBytes, so the binder step can work
    /// on those bytes. The identities come from the extension added in BuildClientHello.
    /// </summary>
    private TlsResult<ClientHelloMessage2> AttachPreSharedKey(
        ClientHelloMessage2 hello,
        HandshakeOptions settings,
        Optional<PreSharedKeyExtension> preSharedKey,
        IEnumerable<PskSessionTicket> tickets)
    {
        var serializedHello = MessageSerializer.Serialize(hello);
        hello.TruncatedHelloBytes = serializedHello;
        var identities = preSharedKey.GetValue().OfferedPskList.Identities;
        return PskExtensions.BuildPskClientHello(hello, settings, tickets, identities, _pskTicketService, _pskBinderService)
            .Select(StoreTickets);
    }

    /// <summary>
    /// The PskModes list is used directly as the supported-versions list.
    /// </summary>
    private static DataBuffer<ProtocolVersion> GetSupportedVersions(HandshakeOptions settings)
    {
        var versions = settings.PskModes;
        // TLS 1.3 is mandatory here: a list without Tls13 throws instead of returning a failed
        // result.
        if (!versions.Contains(ProtocolVersion.Tls13))
            throw new TlsException("TLS 1.3 was not enabled.");

        return versions;
    }

    /// <summary>
    /// Keeps the tickets used for the binders in Fragments for later states and passes the updated
    /// ClientHello on.
    /// </summary>
    private ClientHelloMessage2 StoreTickets(PskClientHello pskHello)
    {
        Fragments.Add(pskHello.Tickets);
        return pskHello.ClientHello;
    }
}
