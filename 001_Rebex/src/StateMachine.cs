/// <summary>
/// Creates the handshake state objects for both the client and the server side of a connection. The
/// constructor resolves each shared service from a ResourceSet or from a default built on the spot,
/// then fills stateFactories with one factory method per ConnectionInfo state. BeginHandshake and
/// BeginServerHandshake build the ClientStart or ServerStart state with no predecessor and attach a
/// sequence number and a log sink; Create builds any later state from the current one. The
/// factories let the per-call ResourceSet override most of this machine's services before handing
/// them, the machine and the previous state to the new state's constructor. Dispose releases the
/// services and empties the factory table.
/// </summary>
internal class StateMachine : ConnectionContext, System.IDisposable
{
	/// <summary>
	/// Static and shared by every instance: the parameterless constructor and every overload
	/// without a ResourceSet argument pass this one object.
	/// </summary>
	private static readonly ResourceSet DefaultResources = new ResourceSet();

	private readonly LogWriter logWriter;

	private readonly CertificateSelector certificateSelector;

	/// <summary>
	/// Maps each state to the method that builds it from the previous state and a ResourceSet; it
	/// is filled once in the constructor and cleared by Dispose.
	/// </summary>
	private readonly System.Collections.Concurrent.ConcurrentDictionary<ConnectionInfo, System.Func<HandshakeConnectionStateBase, ResourceSet, HandshakeConnectionStateBase>> stateFactories;

	private readonly Nonce nonce;

	private readonly CipherSuiteRegistry messageSerializer;

	private readonly IHashServiceProvider hashProvider;

	private readonly IKeyScheduleService keyScheduleService;

	private readonly Clock clock;

	private readonly KeyDerivation2 keyDerivation;

	private readonly KeyManager keyManager;

	private readonly IKeySchedule keySchedule;

	private readonly AeadCipher aeadCipher;

	private readonly BinderCalculator binderCalculator;

	private readonly IPskTicketService pskTicketService;

	private readonly CertificateService certificateService;

	private readonly Digest digest;

	private readonly TlsConnectionInfo connectionInfo;

	private bool disposed;

	public StateMachine(ResourceSet resources)
	{
		// Order matters here. Later defaults are built from fields assigned above:
		// keyScheduleService's default takes clock, nonce, hashProvider and logWriter, and
		// pskTicketService's default takes aeadCipher. Moving a line up would pass a field that is
		// not yet assigned. ValueOr's argument is evaluated before the call, so each default
		// object is constructed even when the ResourceSet supplies a value.
		clock = resources.Transport.ValueOr(new KeyFactory());
		hashProvider = resources.Cipher.ValueOr(new RandomBytes());
		nonce = resources.Hasher.ValueOr(new Nonce());
		logWriter = resources.Encoder.ValueOr(new LogSink());
		keyScheduleService = resources.KeySchedule.ValueOr(new TlsKeySchedule(clock, nonce, hashProvider, logWriter));
		keyDerivation = resources.KeyDerivation.ValueOr(new KeyExchangeFactory());
		// When not supplied, keyManager and keySchedule each get their own KeyScheduleDeriver, so
		// they are separate instances.
		keyManager = resources.Ticketer.ValueOr(new KeyScheduleDeriver(clock, hashProvider));
		keySchedule = resources.Resumption.ValueOr(new KeyScheduleDeriver(clock, hashProvider));
		certificateSelector = resources.Decoder.ValueOr(new SettingsStore());
		certificateService = resources.Signer.ValueOr(new SettingsStore());
		digest = resources.Verifier.ValueOr(new ExtensionHandlerBase());
		messageSerializer = resources.Clock.ValueOr(CreateSerializer());
		aeadCipher = resources.Aead.ValueOr(new PskTicketService(clock, hashProvider, keyScheduleService, ProtocolDefaults.Create()));
		pskTicketService = resources.PskTicketStore.ValueOr(new PskSessionCache(new PskSessionStore(aeadCipher, new RandomSource()), 100, 50));
		binderCalculator = resources.Serializer.ValueOr(new PskBinderCalculator(hashProvider, clock));
		connectionInfo = resources.Profile.ValueOr(ProtocolVersions.Default);
		System.Collections.Generic.Dictionary<ConnectionInfo, System.Func<HandshakeConnectionStateBase, ResourceSet, HandshakeConnectionStateBase>> dictionary = new System.Collections.Generic.Dictionary<ConnectionInfo, System.Func<HandshakeConnectionStateBase, ResourceSet, HandshakeConnectionStateBase>>
		{
			{
				ConnectionInfo.ClientStart,
				CreateClientStart
			},
			{
				ConnectionInfo.ClientWaitServerHello,
				CreateClientWaitServerHello
			},
			{
				ConnectionInfo.ClientWaitEncryptedExtensions,
				CreateClientWaitEncryptedExtensions
			},
			{
				ConnectionInfo.ClientWaitCertificateOrRequest,
				CreateClientWaitCertificateOrRequest
			},
			{
				ConnectionInfo.ClientWaitCertificate,
				CreateClientWaitCertificate
			},
			{
				ConnectionInfo.ClientWaitCertificateVerify,
				CreateClientWaitCertificateVerify
			},
			{
				ConnectionInfo.ClientWaitFinished,
				CreateClientWaitFinished
			},
			{
				ConnectionInfo.ClientConnected,
				CreateClientConnected
			},
			{
				ConnectionInfo.ClientError,
				CreateClientError
			},
			{
				ConnectionInfo.ServerStart,
				CreateServerStart
			},
			{
				ConnectionInfo.ServerReceivedClientHello,
				CreateServerReceivedClientHello
			},
			{
				ConnectionInfo.ServerNegotiated,
				CreateServerNegotiated
			},
			{
				ConnectionInfo.ServerWaitFlight2,
				CreateServerWaitFlight2
			},
			{
				ConnectionInfo.ServerWaitCertificate,
				CreateServerWaitCertificate
			},
			{
				ConnectionInfo.ServerWaitCertificateVerify,
				CreateServerWaitCertificateVerify
			},
			{
				ConnectionInfo.ServerWaitFinished,
				CreateServerWaitFinished
			},
			{
				ConnectionInfo.ServerConnected,
				CreateServerConnected
			},
			{
				ConnectionInfo.ServerError,
				CreateServerError
			}
		};
		// Copies the table into a ConcurrentDictionary; the shown code only reads it until Dispose
		// clears it.
		stateFactories = new System.Collections.Concurrent.ConcurrentDictionary<ConnectionInfo, System.Func<HandshakeConnectionStateBase, ResourceSet, HandshakeConnectionStateBase>>(dictionary);
		disposed = false;
	}

	public StateMachine()
		: this(DefaultResources)
	{
	}

	public ConnectionState BeginHandshake(int sequenceNumber, ILogSink log)
	{
		return BeginHandshake(sequenceNumber, DefaultResources, log);
	}

	public ConnectionState BeginServerHandshake(int sequenceNumber, ILogSink log)
	{
		return BeginServerHandshake(sequenceNumber, DefaultResources, log);
	}

	public virtual ConnectionState BeginHandshake(int sequenceNumber, ResourceSet resources, ILogSink log)
	{
		ThrowIfDisposed();
		// The log is checked before any state is created, so a failing call builds nothing.
		if (log == null)
		{
			throw new System.ArgumentNullException("log");
		}
		// The as-cast yields a ClientHelloStep because that is what the ClientStart factory
		// builds. The sequence number and log sink are set after construction, before the state is
		// returned.
		ClientHelloStep state = CreateState(null, ConnectionInfo.ClientStart, resources) as ClientHelloStep;
		state.SetSequenceNumber(sequenceNumber);
		state.Logger = log;
		return state;
	}

	public ConnectionState BeginServerHandshake(int sequenceNumber, ResourceSet resources, ILogSink log)
	{
		ThrowIfDisposed();
		if (log == null)
		{
			throw new System.ArgumentNullException("log");
		}
		// Same steps as the client side, starting from ServerStart, whose factory builds a
		// CloseRequest.
		CloseRequest state = CreateState(null, ConnectionInfo.ServerStart, resources) as CloseRequest;
		state.SetSequenceNumber(sequenceNumber);
		state.Logger = log;
		return state;
	}

	/// <summary>
	/// current is cast to HandshakeConnectionStateBase, so a ConnectionState of another type throws
	/// InvalidCastException, while null passes through as a missing predecessor.
	/// </summary>
	public virtual ConnectionState Create(ConnectionState current, ConnectionInfo next)
	{
		ThrowIfDisposed();
		return CreateState((HandshakeConnectionStateBase)current, next, DefaultResources);
	}

	/// <summary>
	/// Same as the overload above, but lets resources override services for this one state.
	/// </summary>
	public ConnectionState Create(ConnectionState current, ConnectionInfo next, ResourceSet resources)
	{
		ThrowIfDisposed();
		return CreateState((HandshakeConnectionStateBase)current, next, resources);
	}

	/// <summary>
	/// disposed is set only after Dispose(true) returns, so if releasing a service throws, a later
	/// Dispose call runs the whole sequence again.
	/// </summary>
	public void Dispose()
	{
		if (disposed)
		{
			return;
		}
		Dispose(disposing: true);
		disposed = true;
	}

	/// <summary>
	/// Disposes the thirteen services listed below, including any that came in through the
	/// constructor's ResourceSet.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (!disposing)
		{
			return;
		}
		logWriter.Dispose();
		certificateSelector.Dispose();
		certificateService.Dispose();
		nonce.Dispose();
		hashProvider.Dispose();
		keyScheduleService.Dispose();
		clock.Dispose();
		keyDerivation.Dispose();
		keyManager.Dispose();
		keySchedule.Dispose();
		aeadCipher.Dispose();
		binderCalculator.Dispose();
		pskTicketService.Dispose();
		// After this, CreateState would find no factory; the Begin and Create methods stop before
		// reaching it through ThrowIfDisposed.
		stateFactories.Clear();
	}

	protected virtual void ThrowIfDisposed()
	{
		if (disposed)
		{
			ThrowHelper.ThrowObjectDisposed(GetType());
		}
	}

	/// <summary>
	/// Looks the state up in stateFactories and invokes its factory. A state without an entry
	/// leaves factory null, so the call throws NullReferenceException.
	/// </summary>
	private ConnectionState CreateState(HandshakeConnectionStateBase previous, ConnectionInfo state, ResourceSet resources)
	{
		System.Func<HandshakeConnectionStateBase, ResourceSet, HandshakeConnectionStateBase> factory;
		stateFactories.TryGetValue(state, out factory);
		return factory(previous, resources);
	}

	/// <summary>
	/// Builds the default serializer: a RoutingSerializer holding ten per-message-type writers
	/// keyed by HandshakeType. It runs on every construction because its result is the ValueOr
	/// argument.
	/// </summary>
	private static CipherSuiteRegistry CreateSerializer()
	{
		return new RoutingSerializer(new System.Collections.Concurrent.ConcurrentDictionary<HandshakeType, CipherSuiteRegistry>(new System.Collections.Generic.Dictionary<HandshakeType, CipherSuiteRegistry>
		{
			{
				HandshakeType.Certificate,
				new CertificateWriter()
			},
			{
				HandshakeType.CertificateRequest,
				new PskIdentityWriter()
			},
			{
				HandshakeType.CertificateVerify,
				new KeyShareEntryWriter()
			},
			{
				HandshakeType.ClientHello,
				new ClientHelloWriter()
			},
			{
				HandshakeType.ServerHello,
				new ServerHelloWriter()
			},
			{
				HandshakeType.EncryptedExtensions,
				new ExtensionBlockSerializer()
			},
			{
				HandshakeType.Certificate2,
				new HeaderOnlySerializer()
			},
			{
				HandshakeType.Finished,
				new OpaqueExtensionSerializer()
			},
			{
				HandshakeType.KeyUpdate,
				new SingleByteMessageWriter()
			},
			{
				HandshakeType.NewSessionTicket,
				new HelloRetryRequestWriter()
			}
		}));
	}

	/// <summary>
	/// Factories read resources.X.ValueOr(field) for most arguments, so a value present in the
	/// per-call ResourceSet wins over the one resolved in the constructor. This first state takes
	/// no predecessor, gets a new RandomSource, and receives binderCalculator directly.
	/// </summary>
	private HandshakeConnectionStateBase CreateClientStart(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new ClientHelloStep(this, resources.Clock.ValueOr(messageSerializer), -1, new RandomSource(), resources.KeyDerivation.ValueOr(keyDerivation), resources.Aead.ValueOr(aeadCipher), binderCalculator);
	}

	private HandshakeConnectionStateBase CreateClientWaitServerHello(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new ClientWaitForServerHelloState(this, previous, resources.Clock.ValueOr(messageSerializer), resources.KeyDerivation.ValueOr(keyDerivation), resources.Cipher.ValueOr(hashProvider), resources.KeySchedule.ValueOr(keyScheduleService), resources.Serializer.ValueOr(binderCalculator), resources.Profile.ValueOr(connectionInfo));
	}

	private HandshakeConnectionStateBase CreateClientWaitEncryptedExtensions(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new ResumeState(this, previous, resources.Clock.ValueOr(messageSerializer), resources.Profile.ValueOr(connectionInfo));
	}

	private HandshakeConnectionStateBase CreateClientWaitCertificateOrRequest(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new PreSharedKeyStep(this, resources.Clock.ValueOr(messageSerializer), previous);
	}

	private HandshakeConnectionStateBase CreateClientWaitCertificate(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new SimpleStep(this, previous, resources.Clock.ValueOr(messageSerializer), ConnectionInfo.ClientWaitCertificate);
	}

	private HandshakeConnectionStateBase CreateClientWaitCertificateVerify(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new ServerCertificateVerifyState(this, previous, resources.Clock.ValueOr(messageSerializer), resources.Decoder.ValueOr(certificateSelector), resources.Profile.ValueOr(connectionInfo));
	}

	private HandshakeConnectionStateBase CreateClientWaitFinished(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		// ClientWaitFinished and ClientConnected both receive keyManager through
		// resources.Ticketer and the certificate selector through resources.Decoder.
		return new VerifyState(this, previous, resources.Clock.ValueOr(messageSerializer), resources.KeySchedule.ValueOr(keyScheduleService), resources.Ticketer.ValueOr(keyManager), resources.Decoder.ValueOr(certificateSelector), resources.Profile.ValueOr(connectionInfo));
	}

	private HandshakeConnectionStateBase CreateClientConnected(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new DataState(this, previous, resources.Clock.ValueOr(messageSerializer), resources.KeySchedule.ValueOr(keyScheduleService), resources.Decoder.ValueOr(certificateSelector), resources.Ticketer.ValueOr(keyManager), resources.Aead.ValueOr(aeadCipher), resources.Profile.ValueOr(connectionInfo));
	}

	private HandshakeConnectionStateBase CreateClientError(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new HelloRetryRequestStep(this, previous, resources.Clock.ValueOr(messageSerializer));
	}

	private HandshakeConnectionStateBase CreateServerStart(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		// Like ClientStart, ServerStart has no predecessor; BeginServerHandshake sets its sequence
		// number and logger after this returns.
		return new CloseRequest(this, resources.Clock.ValueOr(messageSerializer), -1);
	}

	private HandshakeConnectionStateBase CreateServerReceivedClientHello(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new ServerReceivedClientHelloState(this, resources.Clock.ValueOr(messageSerializer), previous, resources.Cipher.ValueOr(hashProvider), resources.PskTicketStore.ValueOr(pskTicketService), resources.Verifier.ValueOr(digest));
	}

	private HandshakeConnectionStateBase CreateServerNegotiated(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		// ServerNegotiated receives the widest set of services, including a fresh RandomSource
		// and, through resources.Resumption, the keySchedule field.
		return new ClientHandshakeState(this, resources.Clock.ValueOr(messageSerializer), previous, new RandomSource(), resources.KeyDerivation.ValueOr(keyDerivation), resources.KeySchedule.ValueOr(keyScheduleService), resources.Cipher.ValueOr(hashProvider), resources.Signer.ValueOr(certificateService), resources.Resumption.ValueOr(keySchedule), resources.Serializer.ValueOr(binderCalculator), resources.Profile.ValueOr(connectionInfo));
	}

	private HandshakeConnectionStateBase CreateServerWaitFlight2(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new PendingState(this, resources.Clock.ValueOr(messageSerializer), previous);
	}

	private HandshakeConnectionStateBase CreateServerWaitCertificate(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new RekeyState(this, resources.Clock.ValueOr(messageSerializer), previous);
	}

	private HandshakeConnectionStateBase CreateServerWaitCertificateVerify(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new ErrorState(this, resources.Clock.ValueOr(messageSerializer), previous, resources.Signer.ValueOr(certificateService), resources.Profile.ValueOr(connectionInfo));
	}

	private HandshakeConnectionStateBase CreateServerWaitFinished(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new RecoveryState(this, resources.Clock.ValueOr(messageSerializer), previous, resources.Resumption.ValueOr(keySchedule), resources.KeySchedule.ValueOr(keyScheduleService), resources.Profile.ValueOr(connectionInfo));
	}

	private HandshakeConnectionStateBase CreateServerConnected(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		// The connected server state gets pskTicketService, which ServerReceivedClientHello also
		// receives, so both share one ticket service unless resources override it.
		return new PskServerHandshake(this, resources.Clock.ValueOr(messageSerializer), previous, resources.KeySchedule.ValueOr(keyScheduleService), resources.PskTicketStore.ValueOr(pskTicketService));
	}

	private HandshakeConnectionStateBase CreateServerError(HandshakeConnectionStateBase previous, ResourceSet resources)
	{
		return new ClientHandshake(this, previous, resources.Clock.ValueOr(messageSerializer));
	}
}
