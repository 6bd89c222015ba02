/*
 * Builds and sends the client's first handshake message. ProcessMessage chains deferred steps in a
 * fixed order: it records the start message, builds the hello from the request's settings,
 * serializes it, records the serialized message, and then creates the next state. BuildClientHello
 * gathers random bytes, optional key shares and the extension list, and lets an optional provider
 * adjust the message. When pre-shared keys are offered, AttachPreSharedKeys completes the hello
 * from its serialized form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex;
using Rebex.Net;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

class ClientHelloStep : HandshakeConnectionStateBase
{
	private readonly BinderCalculator pskBinderService;
	private readonly KeyDerivation2 keyPairGenerator;
	private readonly RandomBytesGenerator randomBytesGenerator;
	private readonly AeadCipher pskTicketService;

	public ClientHelloStep(
		ConnectionContext super,
		CipherSuiteRegistry previousResult, int credentialIndex,
		RandomBytesGenerator randomBytesGenerator, KeyDerivation2 keyPairGenerator,
		AeadCipher pskTicketService,
		BinderCalculator pskBinderService
	) : base(
		super,
		previousResult, AlertLevel.Client, ConnectionInfo.xhv, credentialIndex, Optional<HandshakeContext2>.None
	)
	{
		// Each of the four services must be non-null; a null one throws ArgumentNullException
		// before any field is assigned.
		if (randomBytesGenerator == null)
			throw new ArgumentNullException(nameof(randomBytesGenerator));
		if (keyPairGenerator == null)
			throw new ArgumentNullException(nameof(keyPairGenerator));
		if (pskTicketService == null)
			throw new ArgumentNullException(nameof(pskTicketService));
		if (pskBinderService == null)
			throw new ArgumentNullException(nameof(pskBinderService));

		this.randomBytesGenerator = randomBytesGenerator;
		this.keyPairGenerator = keyPairGenerator;
		this.pskTicketService = pskTicketService;
		this.pskBinderService = pskBinderService;
	}

	public void SetSequenceNumber(
		int sequenceNumber
	)
	{
		EnsureNotDisposed();
		SequenceNumber = sequenceNumber;
	}

	protected override AsyncResult<StateTransition> ProcessMessage(
		ClientStartHandshakeMessage message
	)
	{
		// Each SelectMany starts its step only after the previous deferred result is available, so
		// the start message is processed before the hello is built, and the hello is serialized
		// before that result is processed.
		var hello = DeferredExtensions.SelectMany(
			ProcessHandshakeMessage(message),
			_ => BuildClientHello(message),
			(received, clientHello) => new wxf<HandshakeMessage, ClientHelloMessage>(received, clientHello));

		var sent = DeferredExtensions.SelectMany(
			hello,
			pair => SerializeMessage(pair.xhi),
			(pair, serialized) => new wxg<wxf<HandshakeMessage, ClientHelloMessage>, HandshakeMessage>(pair, serialized));

		var processed = DeferredExtensions.SelectMany(
			sent,
			triple => ProcessHandshakeMessage(triple.cey.xhi),
			(triple, received) => new wxh<wxg<wxf<HandshakeMessage, ClientHelloMessage>, HandshakeMessage>, HandshakeMessage>(triple, received));

		// The next state is created with ConnectionInfo.xhw and the current MessageFlags only
		// after the serialized hello has been processed.
		var withState = DeferredExtensions.Select(
			processed,
			quad => new wxi<wxh<wxg<wxf<HandshakeMessage, ClientHelloMessage>, HandshakeMessage>, HandshakeMessage>, ConnectionState>(
				quad, StateFactory.Create(this, ConnectionInfo.xhw, MessageFlags)));

		return DeferredExtensions.Select(
			withState,
			result => new StateTransition(result.mby, result.mbx.bwj.cez));
	}

	private AsyncResult<ClientHelloMessage> BuildClientHello(
		ClientStartHandshakeMessage request
	)
	{
		ClientHandshakeSettings settings = request.Settings;
		Settings = settings;

		// The hello random and the session id are two separate draws of 32 fresh random bytes.
		Segment<byte> random = randomBytesGenerator.GetBytes(32);
		Segment<byte> sessionId = randomBytesGenerator.GetBytes(32);
		Segment<KeyShareEntry> keyShares = Segment<KeyShareEntry>.Empty;

		// Key shares are generated only when EnableEarlyData is set; otherwise the key share
		// extension below carries an empty list.
		if (settings.EnableEarlyData)
		{
			Logger.Write(LogLevel.Debug, "TLS", "Generating key shares.");
			// One key exchange is created per group that passes FilterSupportedGroups, and Peek is
			// given request.AddExtension; the ToArray below enumerates this lazy sequence once.
			IEnumerable<KeyExchange> keyExchanges = EnumerableExtensions.Peek(
				NamedGroupTable.FilterSupportedGroups((IEnumerable<NamedGroup>) settings.NamedGroups)
					.Select(group => keyPairGenerator.CreateKeyExchange(group)),
				request.AddExtension);
			keyShares = (Segment<KeyShareEntry>) keyExchanges
				.Select(keyExchange => new KeyShareEntry(keyExchange.NamedGroup, keyExchange.PublicKey))
				.ToArray();
			if (keyShares.Count == 0)
				Logger.Write(LogLevel.Debug, "TLS", "No key shares generated.");
			else if (Logger.Level <= LogLevel.Debug)
				LogHelper.WriteDeferred(Logger, LogLevel.Debug, "TLS", () =>
					StringFormatter.Format(
						"Key shares generated ({0}).",
						new object[]
						{
							string.Join(", ", ((IEnumerable<KeyShareEntry>) keyShares)
								.Select(keyShare => TlsHelpers.GetNamedGroupName(keyShare.Group)).ToArray())
						}
					)
				);
		}

		List<Extension> extensions = new List<Extension>
		{
			new PskKeyExchangeModesExtension(settings.CertificateCompressors),

			new SupportedVersionsExtension(
				GetSupportedVersions(settings), (HandshakeType) 1
			),

			new NamedGroupsExtension(settings.NamedGroups),

			new SignatureSchemeListExtension(
				ExtensionType.SignatureAlgorithms,
				settings.SignatureAlgorithms
			),

			new KeyShareClientHelloExtension(keyShares)
		};

		// A server name extension is added only when EnableSessionTickets is off and the Protocol
		// value has a host name.
		if (!settings.EnableSessionTickets)
		{
			ServerName2 serverName = settings.Protocol;
			if (serverName.HasHostName)
				extensions.Add(new ServerNameExtension(settings.Protocol));
		}

		if (settings.EnablePostHandshakeAuth)
			extensions.Add(new EarlyDataIndication((uint?) null));

		if (settings.EnableCompression)
		{
			extensions.Add(new xpp());
		}

		// When a provider is present, it adds application protocol extensions to the list before
		// the message is built; with none, the list is left as it is.
		settings.Providers.Match(
			provider => ClientHelloBuilder.AddApplicationProtocols(provider, extensions),
			() => { }
		);

		// The Where filter is lazy and runs again for Any, for ToArray and for each later
		// enumeration of tickets.
		IEnumerable<SessionTicket> tickets = ((IEnumerable<SessionTicket>) settings.CustomExtensions).Where(ticket => ticket.IsExpired);
		Optional<PreSharedKeyExtension> pskExtension = Optional<PreSharedKeyExtension>.None;

		// With no matching tickets, no pre-shared-key extension is added and pskExtension stays
		// None.
		if (tickets.Any())
		{
			PreSharedKeyExtension preSharedKey = PskExtensionFactory.CreatePskExtension(tickets.ToArray());
			extensions.Add(preSharedKey);
			pskExtension = (Optional<PreSharedKeyExtension>) preSharedKey;
		}

		// Legacy version 0x0303 and a compression list of one zero byte are written; the offered
		// versions travel in the supported versions extension.
		ClientHelloMessage clientHello = new ClientHelloMessage(
			(ProtocolVersion) (ushort) 0x0303,
			random, sessionId, request.CipherSuites,
			(Segment<byte>) new byte[1],
			(Segment<Extension>) extensions.ToArray(),
			pskExtension
		);

		ClientHelloMessage finalHello = settings.Providers.Match(
			provider => ClientHelloBuilder.CreateClientHello(clientHello, provider),
			() => clientHello
		);

		// A hello without pre-shared keys is returned as it is; otherwise binders still have to be
		// attached.
		if (!finalHello.HasPreSharedKeys)
			return (AsyncResult<ClientHelloMessage>) finalHello;

		return AttachPreSharedKeys(finalHello, settings, pskExtension, tickets);
	}

	private AsyncResult<ClientHelloMessage> AttachPreSharedKeys(
		ClientHelloMessage clientHello,
		ClientHandshakeSettings settings, Optional<PreSharedKeyExtension> pskExtension, IEnumerable<SessionTicket> tickets
	)
	{
		// The serialized hello is kept in BinderBytes before the ticket and binder services build
		// the final message from it.
		Segment<byte> serialized = MessageSerializer.yqx(clientHello);
		clientHello.BinderBytes = serialized;

		// GetValue unwraps the optional; the caller reaches this only when a pre-shared-key extension
		// was added.
		PreSharedKeyExtension preSharedKey = pskExtension.GetValue();
		OfferedPsks offeredPsks = preSharedKey.Psks;
		Segment<PskIdentity> identities = offeredPsks.Identities;

		return DeferredExtensions.Select(
			PskExtensionFactory.CreateClientHelloWithTickets(clientHello, settings, tickets, identities, pskTicketService, pskBinderService),
			ApplyEarlySecretTickets
		);
	}

	private static Segment<ProtocolVersion> GetSupportedVersions(
		ClientHandshakeSettings settings
	)
	{
		// The versions are read from PskKeyExchangeModes, and the handshake is refused when Tls13 is
		// absent from them.
		Segment<ProtocolVersion> versions = settings.PskKeyExchangeModes;

		if (!versions.Contains(ProtocolVersion.Tls13))
			throw new TlsException("TLS 1.3 was not enabled.");

		return versions;
	}

	/// <summary>
	/// Hands the early secret tickets to Extensions.nmx and returns the contained hello.
	/// </summary>
	private ClientHelloMessage ApplyEarlySecretTickets(
		ClientHelloWithTickets helloWithTickets
	)
	{
		Extensions.nmx(helloWithTickets.EarlySecretTickets);
		return helloWithTickets.ClientHello;
	}
}
