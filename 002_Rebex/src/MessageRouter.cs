/*
 * Acts as a factory for handshake states. The constructor resolves every service a state may need,
 * taking each from the ResourceBundle when its handle holds a value and otherwise building a
 * default. It then fills a table from HandshakeMessageType to a private factory method.
 * CreateClientHello, CreateCertificateRequest and CreateNext all pass through CreateState, which
 * looks up the target type and calls its factory with the previous state and a per-call bundle.
 * Each factory lets that per-call bundle override the router's own services handle by handle.
 * Dispose releases most held services and empties the table, after which the public creators
 * throw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

internal class MessageRouter : IHandshakeFactory, IDisposable
{
    /// <summary>
    /// These fields hold the router-wide services resolved once in the constructor. The factories
    /// fall back to them whenever a per-call bundle leaves the matching handle empty.
    /// </summary>
    private readonly AeadTransformProvider aeadTransformProvider;
    private readonly ICertificateHandler certificateHandler;
    /// <summary>
    /// Maps each supported message type to the method that builds the next state. The class built
    /// for a key is fixed by its factory method, not by the key's name.
    /// </summary>
    private readonly ConcurrentDictionary<HandshakeMessageType, Func<HandshakeConnectionState, ResourceBundle, HandshakeConnectionState>> stateFactories;
    private readonly FifthResource fifthResource;
    private readonly IMessageSerializer messageSerializer;
    private readonly HashServiceProvider hashService;
    private readonly KeyScheduleService keyScheduleService;
    private readonly Deriver deriver;
    private readonly KeyExchangeFactoryBase keyExchangeFactory;
    private readonly TenthResource tenthResource;
    private readonly ServerVerifyFinishedDataService serverFinishedVerifier;
    private readonly FourteenthResource fourteenthResource;
    private readonly PskBinderDeriverBase pskBinderDeriver;
    private readonly IServerPskService pskService;
    private readonly CertificateHandlerBase certificateHandlerBase;
    private readonly ClientHelloNotifyService clientHelloNotifyService;
    private readonly IConnectionSettings connectionSettings;
    private bool disposed;

    /// <summary>
    /// Resolves each service from resources or from a default, in an order that matters. C#
    /// evaluates a fallback argument before ValueOr runs, so a default built from earlier fields
    /// would receive null if it were moved above them; the KeySchedule fed by deriver,
    /// fifthResource, hashService and aeadTransformProvider is one such default. Every fallback
    /// object is constructed even when the bundle supplies a value.
    /// </summary>
    public MessageRouter(ResourceBundle resources)
    {
        this.deriver = resources.EighthHandle.ValueOr(new KeyDeriver());
        this.hashService = resources.SixthHandle.ValueOr(new DefaultHashService());
        this.fifthResource = resources.FifthHandle.ValueOr(new FifthResource());
        this.aeadTransformProvider = resources.PrimaryHandle.ValueOr(new AeadCipherSuites());
        // The KeySchedule fallback reuses the four services resolved above, so a bundle-supplied
        // deriver or hash service also feeds the default key schedule.
        this.keyScheduleService = resources.SeventhHandle.ValueOr(new KeySchedule(deriver, fifthResource, hashService, aeadTransformProvider));
        this.keyExchangeFactory = resources.NinthHandle.ValueOr(new KeyExchangeFactory());
        // Two separate FinishedVerifier instances serve as tenthResource and
        // serverFinishedVerifier, and both use the resolved deriver and hash service.
        this.tenthResource = resources.TenthHandle.ValueOr(new FinishedVerifier(deriver, hashService));
        this.serverFinishedVerifier = resources.EleventhHandle.ValueOr(new FinishedVerifier(deriver, hashService));
        this.certificateHandler = resources.SecondaryHandle.ValueOr(new CertificateHandler());
        this.certificateHandlerBase = resources.TertiaryHandle.ValueOr(new CertificateHandler());
        this.clientHelloNotifyService = resources.FourthHandle.ValueOr(new AbstractMessageHandler());
        this.messageSerializer = resources.TwelfthHandle.ValueOr(CreateMessageSerializer());
        // The ticket processor takes keyScheduleService, so this line must stay after the
        // key-schedule line.
        this.fourteenthResource = resources.FourteenthHandle.ValueOr(new PskTicketProcessor(deriver, hashService, keyScheduleService, ClockProvider.GetUtcNowProvider()));
        // The default PSK service wraps a ServerPskService built on fourteenthResource in a
        // BoundedSessionCache, so this line must follow the ticket-processor line.
        this.pskService = resources.FifteenthHandle.ValueOr(new BoundedSessionCache(new ServerPskService(fourteenthResource, new RandomSource()), 100, 50));
        this.pskBinderDeriver = resources.SeventeenthHandle.ValueOr(new PskBinderCalculator(hashService, deriver));
        this.connectionSettings = resources.SixteenthHandle.ValueOr(ConnectionSettings.Default);
        // The concurrent dictionary is seeded from a plain dictionary initializer, where a
        // repeated key would throw ArgumentException during construction. Types absent from this
        // table, such as ClientKeyExchange, have no factory.
        this.stateFactories = new ConcurrentDictionary<HandshakeMessageType, Func<HandshakeConnectionState, ResourceBundle, HandshakeConnectionState>>(new Dictionary<HandshakeMessageType, Func<HandshakeConnectionState, ResourceBundle, HandshakeConnectionState>>
        {
            { HandshakeMessageType.ClientHello, CreateClientHelloState },
            { HandshakeMessageType.ServerHello, CreateServerHelloState },
            { HandshakeMessageType.HelloVerifyRequest, CreateHelloVerifyRequestState },
            { HandshakeMessageType.EndOfEarlyData, CreateEndOfEarlyDataState },
            { HandshakeMessageType.HelloRetryRequest, CreateHelloRetryRequestState },
            { HandshakeMessageType.EncryptedExtensions, CreateEncryptedExtensionsState },
            { HandshakeMessageType.NewSessionTicket, CreateNewSessionTicketState },
            { HandshakeMessageType.Certificate, CreateCertificateState },
            { HandshakeMessageType.ServerKeyExchange, CreateServerKeyExchangeState },
            { HandshakeMessageType.CertificateRequest, CreateCertificateRequestState },
            { HandshakeMessageType.ServerHelloDone, CreateServerHelloDoneState },
            { HandshakeMessageType.CertificateVerify, CreateCertificateVerifyState },
            { HandshakeMessageType.Finished, CreateFinishedState },
            { HandshakeMessageType.CertificateStatus, CreateCertificateStatusState },
            { HandshakeMessageType.SupplementalData, CreateSupplementalDataState },
            { HandshakeMessageType.CertificateUrl, CreateCertificateUrlState },
            { HandshakeMessageType.KeyUpdate, CreateKeyUpdateState },
            { HandshakeMessageType.MessageHash, CreateMessageHashState },
        });
        this.disposed = false;
    }

    /// <summary>
    /// The parameterless form uses the shared DefaultResources bundle, so each service comes from
    /// that bundle or from the built-in defaults.
    /// </summary>
    public MessageRouter() : this(DefaultResources)
    {
    }

    /// <summary>
    /// These convenience overloads pass DefaultResources as the per-call bundle, so the new state
    /// is built from the router's own services unless that shared bundle holds values.
    /// </summary>
    public IHandshakeMessage CreateClientHello(int lifetime, ILogWriter2 log)
    {
        return CreateClientHello(lifetime, DefaultResources, log);
    }

    public IHandshakeMessage CreateCertificateRequest(int limit, ILogWriter2 log)
    {
        return CreateCertificateRequest(limit, DefaultResources, log);
    }

    /// <summary>
    /// Builds the first client state, passing null as old_state because there is no previous state.
    /// The factory constructs ClientHelloBuilder with a lifetime of -1, which SetLifetime then
    /// replaces with the caller's value, and the logger is attached last. The null check on log
    /// runs before any state is built, so a rejected call creates nothing.
    /// </summary>
    public virtual IHandshakeMessage CreateClientHello(int lifetime, ResourceBundle trans_resources, ILogWriter2 log)
    {
        EnsureNotDisposed();
        if (log == null)
        {
            throw new ArgumentNullException("log");
        }
        ClientHelloBuilder client_hello;
        client_hello = CreateState(null, HandshakeMessageType.ClientHello, trans_resources) as ClientHelloBuilder;
        client_hello.SetLifetime(lifetime);
        client_hello.Logger = log;
        return client_hello;
    }

    /// <summary>
    /// Follows the same pattern as CreateClientHello. The factory builds
    /// ServerRequestCertificateState with -1, SetLimit replaces that with the caller's limit, and
    /// the logger is attached afterwards.
    /// </summary>
    public IHandshakeMessage CreateCertificateRequest(int limit, ResourceBundle trans_resources, ILogWriter2 log)
    {
        EnsureNotDisposed();
        if (log == null)
        {
            throw new ArgumentNullException("log");
        }
        ServerRequestCertificateState certificate_request;
        certificate_request = CreateState(null, HandshakeMessageType.CertificateRequest, trans_resources) as ServerRequestCertificateState;
        certificate_request.SetLimit(limit);
        certificate_request.Logger = log;
        return certificate_request;
    }

    /// <summary>
    /// The cast to HandshakeConnectionState throws InvalidCastException for any other
    /// IHandshakeMessage implementation, while a null old_state passes through to the factory. This
    /// overload always uses DefaultResources; the next one takes the caller's bundle.
    /// </summary>
    public virtual IHandshakeMessage CreateNext(IHandshakeMessage old_state, HandshakeMessageType target)
    {
        EnsureNotDisposed();
        return CreateState((HandshakeConnectionState)old_state, target, DefaultResources);
    }

    public IHandshakeMessage CreateNext(IHandshakeMessage old_state, HandshakeMessageType target, ResourceBundle trans_resources)
    {
        EnsureNotDisposed();
        return CreateState((HandshakeConnectionState)old_state, target, trans_resources);
    }

    /// <summary>
    /// The flag is set only after Dispose(true) returns. If releasing a service throws, the flag
    /// stays false and a later call runs the release again.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        Dispose(true);
        disposed = true;
    }

    /// <summary>
    /// Releases the services resolved in the constructor, including any the caller supplied through
    /// the bundle, so the router takes over their lifetime. messageSerializer,
    /// clientHelloNotifyService and connectionSettings are not released here. Clearing the table
    /// drops the factory delegates, which capture this router.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            aeadTransformProvider.Dispose();
            certificateHandler.Dispose();
            certificateHandlerBase.Dispose();
            fifthResource.Dispose();
            hashService.Dispose();
            keyScheduleService.Dispose();
            deriver.Dispose();
            keyExchangeFactory.Dispose();
            tenthResource.Dispose();
            serverFinishedVerifier.Dispose();
            fourteenthResource.Dispose();
            pskBinderDeriver.Dispose();
            pskService.Dispose();
            stateFactories.Clear();
        }
    }

    protected virtual void EnsureNotDisposed()
    {
        if (disposed)
        {
            ExceptionHelper.ThrowDisposed(GetType());
        }
    }

    /// <summary>
    /// Looks up the target's factory and invokes it with the previous state and the per-call
    /// bundle, returning its result as the next state. Example: target Finished selects
    /// CreateFinishedState, which returns a CertificateSelectionState built around old_state.
    /// </summary>
    private IHandshakeMessage CreateState(HandshakeConnectionState old_state, HandshakeMessageType target, ResourceBundle trans_resources)
    {
        Func<HandshakeConnectionState, ResourceBundle, HandshakeConnectionState> factory;
        stateFactories.TryGetValue(target, out factory);
        return factory(old_state, trans_resources);
    }

    /// <summary>
    /// Builds the default serializer table, keyed by AlertDescription2 values cast from integers,
    /// with one writer per key. The keys are distinct, so the initializer does not throw. Being
    /// static, it needs no router state, and it runs on each construction because the fallback
    /// argument is evaluated eagerly.
    /// </summary>
    private static IMessageSerializer CreateMessageSerializer()
    {
        return new MessageSerializer(new ConcurrentDictionary<AlertDescription2, IMessageSerializer>(new Dictionary<AlertDescription2, IMessageSerializer>
        {
            { (AlertDescription2)11, new CertificateWriter() },
            { (AlertDescription2)13, new CertificateRequestWriter() },
            { (AlertDescription2)15, new KeyShareEntryWriter() },
            { (AlertDescription2)1,  new ClientHelloWriter() },
            { (AlertDescription2)2,  new ServerHelloSerializer() },
            { (AlertDescription2)8,  new EncryptedExtensionsWriter() },
            { (AlertDescription2)5,  new EndOfEarlyDataWriter() },
            { (AlertDescription2)20, new OpaqueExtensionSerializer() },
            { (AlertDescription2)24, new SingleByteSerializer() },
            { (AlertDescription2)4,  new ClientHelloSerializer() },
        }));
    }

    /// <summary>
    /// A single bundle shared by all routers and by every overload that takes no bundle of its own.
    /// </summary>
    private static readonly ResourceBundle DefaultResources = new ResourceBundle();

    /// <summary>
    /// Every factory below resolves its services handle by handle: a value in trans_resources wins,
    /// and otherwise the router's field is used. Here old_state is not passed on, a new
    /// RandomSource is created per call, and pskBinderDeriver always comes from the router rather
    /// than the bundle.
    /// </summary>
    private HandshakeConnectionState CreateClientHelloState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        return new ClientHelloBuilder(this, trans_resources.TwelfthHandle.ValueOr(messageSerializer), -1, new RandomSource(), trans_resources.NinthHandle.ValueOr(keyExchangeFactory), trans_resources.FourteenthHandle.ValueOr(fourteenthResource), pskBinderDeriver);
    }

    private HandshakeConnectionState CreateServerHelloState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        return new ClientWaitForServerHelloState(this, old_state, trans_resources.TwelfthHandle.ValueOr(messageSerializer), trans_resources.NinthHandle.ValueOr(keyExchangeFactory), trans_resources.SixthHandle.ValueOr(hashService), trans_resources.SeventhHandle.ValueOr(keyScheduleService), trans_resources.SeventeenthHandle.ValueOr(pskBinderDeriver), trans_resources.SixteenthHandle.ValueOr(connectionSettings));
    }

    private HandshakeConnectionState CreateHelloVerifyRequestState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        return new HelloVerifyRequestState(this, old_state, trans_resources.TwelfthHandle.ValueOr(messageSerializer), trans_resources.SixteenthHandle.ValueOr(connectionSettings));
    }

    private HandshakeConnectionState CreateEndOfEarlyDataState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        // The EndOfEarlyData entry builds a CertificateVerifyBuilder around old_state and takes
        // only the serializer from the bundle.
        return new CertificateVerifyBuilder(this, trans_resources.TwelfthHandle.ValueOr(messageSerializer), old_state);
    }

    private HandshakeConnectionState CreateHelloRetryRequestState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        // The ExtensionsBuilder is told its message type explicitly.
        return new ExtensionsBuilder(this, old_state, trans_resources.TwelfthHandle.ValueOr(messageSerializer), HandshakeMessageType.HelloRetryRequest);
    }

    private HandshakeConnectionState CreateEncryptedExtensionsState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        return new ServerCertificateVerifyState(this, old_state, trans_resources.TwelfthHandle.ValueOr(messageSerializer), trans_resources.SecondaryHandle.ValueOr(certificateHandler), trans_resources.SixteenthHandle.ValueOr(connectionSettings));
    }

    private HandshakeConnectionState CreateNewSessionTicketState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        return new ClientFinishedState(this, old_state, trans_resources.TwelfthHandle.ValueOr(messageSerializer), trans_resources.SeventhHandle.ValueOr(keyScheduleService), trans_resources.TenthHandle.ValueOr(tenthResource), trans_resources.SecondaryHandle.ValueOr(certificateHandler), trans_resources.SixteenthHandle.ValueOr(connectionSettings));
    }

    private HandshakeConnectionState CreateCertificateState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        return new CertificateReceivedState(this, old_state, trans_resources.TwelfthHandle.ValueOr(messageSerializer), trans_resources.SeventhHandle.ValueOr(keyScheduleService), trans_resources.SecondaryHandle.ValueOr(certificateHandler), trans_resources.TenthHandle.ValueOr(tenthResource), trans_resources.FourteenthHandle.ValueOr(fourteenthResource), trans_resources.SixteenthHandle.ValueOr(connectionSettings));
    }

    private HandshakeConnectionState CreateServerKeyExchangeState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        return new SimpleHandshakeBuilder(this, old_state, trans_resources.TwelfthHandle.ValueOr(messageSerializer));
    }

    private HandshakeConnectionState CreateCertificateRequestState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        // old_state is not used, and the limit starts at -1 until CreateCertificateRequest sets
        // it.
        return new ServerRequestCertificateState(this, trans_resources.TwelfthHandle.ValueOr(messageSerializer), -1);
    }

    private HandshakeConnectionState CreateServerHelloDoneState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        // This is the only factory that uses clientHelloNotifyService; pskService is also used by
        // the KeyUpdate factory.
        return new ServerReceivedClientHelloState(this, trans_resources.TwelfthHandle.ValueOr(messageSerializer), old_state, trans_resources.SixthHandle.ValueOr(hashService), trans_resources.FifteenthHandle.ValueOr(pskService), trans_resources.FourthHandle.ValueOr(clientHelloNotifyService));
    }

    private HandshakeConnectionState CreateCertificateVerifyState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        // Builds the state with the widest set of services. These include its own RandomSource,
        // the TertiaryHandle certificate handler and the EleventhHandle finished verifier.
        return new PreSharedKeyState(this, trans_resources.TwelfthHandle.ValueOr(messageSerializer), old_state, new RandomSource(), trans_resources.NinthHandle.ValueOr(keyExchangeFactory), trans_resources.SeventhHandle.ValueOr(keyScheduleService), trans_resources.SixthHandle.ValueOr(hashService), trans_resources.TertiaryHandle.ValueOr(certificateHandlerBase), trans_resources.EleventhHandle.ValueOr(serverFinishedVerifier), trans_resources.SeventeenthHandle.ValueOr(pskBinderDeriver), trans_resources.SixteenthHandle.ValueOr(connectionSettings));
    }

    private HandshakeConnectionState CreateFinishedState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        return new CertificateSelectionState(this, trans_resources.TwelfthHandle.ValueOr(messageSerializer), old_state);
    }

    private HandshakeConnectionState CreateCertificateStatusState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        return new ServerWaitForCertificateState(this, trans_resources.TwelfthHandle.ValueOr(messageSerializer), old_state);
    }

    private HandshakeConnectionState CreateSupplementalDataState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        return new ServerWaitForCertificateVerifyState(this, trans_resources.TwelfthHandle.ValueOr(messageSerializer), old_state, trans_resources.TertiaryHandle.ValueOr(certificateHandlerBase), trans_resources.SixteenthHandle.ValueOr(connectionSettings));
    }

    private HandshakeConnectionState CreateCertificateUrlState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        return new ClientWaitForFinishedState(this, trans_resources.TwelfthHandle.ValueOr(messageSerializer), old_state, trans_resources.EleventhHandle.ValueOr(serverFinishedVerifier), trans_resources.SeventhHandle.ValueOr(keyScheduleService), trans_resources.SixteenthHandle.ValueOr(connectionSettings));
    }

    private HandshakeConnectionState CreateKeyUpdateState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        // Combines the key schedule with the PSK service, and the bundle can override both.
        return new PskSessionTicketHandler(this, trans_resources.TwelfthHandle.ValueOr(messageSerializer), old_state, trans_resources.SeventhHandle.ValueOr(keyScheduleService), trans_resources.FifteenthHandle.ValueOr(pskService));
    }

    private HandshakeConnectionState CreateMessageHashState(HandshakeConnectionState old_state, ResourceBundle trans_resources)
    {
        // Like the ServerKeyExchange factory, this passes only the router, the previous state and
        // the serializer.
        return new PskFallbackHandler(this, old_state, trans_resources.TwelfthHandle.ValueOr(messageSerializer));
    }
}
