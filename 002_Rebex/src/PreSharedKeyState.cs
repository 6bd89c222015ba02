/*
 * Handles a negotiated client hello on the server side of a TLS 1.3 handshake, and plans the
 * server's reply: it checks the pre-shared key binder, derives the early, handshake and
 * application secrets, and builds the ServerHello, EncryptedExtensions and optional
 * CertificateRequest messages. DispatchMessage chains private steps through result-monad helpers,
 * so the first failed step ends the chain and its alert becomes the result. The steps pass secrets
 * to each other but also store them in inherited state (HashService, Payload, SessionInfo,
 * PeerCertificateChain) and in the connection settings. Later steps read that stored state, so the
 * order of the chain matters. The outcome is a move to the state that expects Finished, together
 * with the queued outgoing messages.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;


internal class PreSharedKeyState : HandshakeConnectionState
{
	private const string BinderMismatchMessage = "CLient/Server Preshared Key binder value mismatch.";
	private readonly PskBinderDeriverBase binderEntryService;
	private readonly CertificateHandlerBase certificateService;
	private readonly HashServiceProvider hashServiceProvider;
	private readonly KeyScheduleService keyScheduleService;
	private readonly KeyExchangeFactoryBase privatePublicKeyPairGenerator;
	private readonly IRandomBytesGenerator randomBytesGenerator;
	private readonly ServerVerifyFinishedDataService serverVerifyFinishedDataService;
	/// <summary>
	/// Connection settings that this state writes to: HostName, CipherSuites and the certificate
	/// Options pair.
	/// </summary>
	private readonly IConnectionSettings tlsConnectionInfo;

	/// <summary>
	/// Every service argument is checked for null here, and the first null one throws
	/// ArgumentNullException; the first three arguments go to the base constructor without a check
	/// here.
	/// </summary>
	public PreSharedKeyState(IHandshakeFactory handshakeFactory, IMessageSerializer messageSerializer, HandshakeConnectionState previousState, IRandomBytesGenerator randomBytesGenerator, KeyExchangeFactoryBase privatePublicKeyPairGenerator, KeyScheduleService keyScheduleService, HashServiceProvider hashServiceProvider, CertificateHandlerBase certificateService, ServerVerifyFinishedDataService serverVerifyFinishedDataService, PskBinderDeriverBase binderEntryService, IConnectionSettings tlsConnectionInfo) : base(handshakeFactory, messageSerializer, previousState, HandshakeMessageType.CertificateVerify)
	{
		if (randomBytesGenerator == null) throw new System.ArgumentNullException("randomBytesGenerator");
		if (privatePublicKeyPairGenerator == null) throw new System.ArgumentNullException("privatePublicKeyPairGenerator");
		if (keyScheduleService == null) throw new System.ArgumentNullException("keyScheduleService");
		if (hashServiceProvider == null) throw new System.ArgumentNullException("hashServiceProvider");
		if (certificateService == null) throw new System.ArgumentNullException("certificateService");
		if (serverVerifyFinishedDataService == null) throw new System.ArgumentNullException("serverVerifyFinishedDataService");
		if (binderEntryService == null) throw new System.ArgumentNullException("binderEntryService");
		if (tlsConnectionInfo == null) throw new System.ArgumentNullException("tlsConnectionInfo");
		this.randomBytesGenerator = randomBytesGenerator;
		this.privatePublicKeyPairGenerator = privatePublicKeyPairGenerator;
		this.keyScheduleService = keyScheduleService;
		this.hashServiceProvider = hashServiceProvider;
		this.certificateService = certificateService;
		this.serverVerifyFinishedDataService = serverVerifyFinishedDataService;
		this.binderEntryService = binderEntryService;
		this.tlsConnectionInfo = tlsConnectionInfo;
	}

	protected override TlsResult<StateTransition> DispatchMessage(ServerNegotiatedMessage message)
	{
		// Each step sees an anonymous accumulator that carries the outgoing message list and
		// whichever secrets later steps still need. The Build* steps add to messagesToSend in the
		// order the messages must be sent: ServerHello, EncryptedExtensions, then
		// CertificateRequest when one is built.
		var started = ResultMonadExtensions.Select(ProcessMessage(message), processed => new { messagesToSend = new List<HandshakeContext2>() });
		var withHash = ResultMonadExtensions.SelectManyWithResult(started, s => ResolveHashService(message.HashAlgorithm), (s, hashService) => new { s.messagesToSend, hashService });
		// The hash service must be resolved first, because DeriveEarlySecrets sizes its zero
		// keying material from it and DeriveHandshakeSecrets reads the stored HashService.
		var withEarlySecrets = ResultMonadExtensions.SelectManyWithResult(withHash, s => DeriveEarlySecrets(message, s.hashService), (s, earlySecrets) => new { s.messagesToSend, s.hashService, earlySecrets });
		var validated = ResultMonadExtensions.SelectManyWithResult(withEarlySecrets, s => ValidatePskBinder(message, s.earlySecrets), (s, unit) => s);
		// The binder is validated before any reply is built, so a mismatch ends the handshake with
		// a HandshakeFailure alert and queues nothing.
		var withServerHello = ResultMonadExtensions.SelectManyWithResult(validated, s => BuildServerHello(message, s.messagesToSend), (s, messages) => s);
		// The early secrets are dropped from the accumulator at this point, because
		// DeriveHandshakeSecrets disposes them in its finally block.
		var withHandshakeSecrets = ResultMonadExtensions.SelectManyWithResult(withServerHello, s => DeriveHandshakeSecrets(message, s.earlySecrets), (s, handshakeSecrets) => new { s.messagesToSend, s.hashService, handshakeSecrets });
		var withEncryptedExtensions = ResultMonadExtensions.SelectManyWithResult(withHandshakeSecrets, s => BuildEncryptedExtensions(message, s.messagesToSend, s.handshakeSecrets), (s, messages) => s);
		var withCertificateRequest = ResultMonadExtensions.SelectManyWithResult(withEncryptedExtensions, s => BuildCertificateRequest(message, s.messagesToSend, s.handshakeSecrets), (s, messages) => s);
		var withCertificate = ResultMonadExtensions.SelectManyWithResult(withCertificateRequest, s => ResolveClientCertificate(message, s.messagesToSend, s.handshakeSecrets, s.hashService), (s, certificate) => new { s.messagesToSend, s.hashService, s.handshakeSecrets, certificate });
		var withCertificateEntries = ResultMonadExtensions.SelectManyWithResult(withCertificate, s => ClientAuthMessages.BuildCertificateEntries(s.messagesToSend, false, new System.Func<Secret, TranscriptHash, HashingAlgorithmId, DataBuffer<byte>>(this.serverVerifyFinishedDataService.ComputeVerifyData), s.handshakeSecrets, false, s.hashService, this), (s, messages) => s);
		var withPeerChain = ResultMonadExtensions.SelectManyWithResult(withCertificateEntries, s => ApplyPeerCertificateChain(s.certificate), (s, unit) => s);
		// ResolveApplicationSecrets takes no argument: it reads the handshake secrets from
		// Payload, where DeriveHandshakeSecrets stored them.
		var withApplicationSecrets = ResultMonadExtensions.SelectManyWithResult(withPeerChain, s => ResolveApplicationSecrets(), (s, applicationSecrets) => new { s.messagesToSend, s.handshakeSecrets, applicationSecrets });
		// CombineSecrets overwrites Payload with the merged secrets that the Finished state will
		// inherit.
		var combined = ResultMonadExtensions.SelectManyWithResult(withApplicationSecrets, s => CombineSecrets(s.handshakeSecrets, s.applicationSecrets), (s, secrets) => s);
		var withCipher = ResultMonadExtensions.SelectManyWithResult(combined, s => PublishCipher(message), (s, unit) => s);
		var withServerName = ResultMonadExtensions.SelectManyWithResult(withCipher, s => SetServerName(message.ServerName), (s, unit) => s);
		var withNextState = ResultMonadExtensions.Select(withServerName, s => new { s.messagesToSend, nextState = this.HandshakeConnectionStateFactory.Create(this, HandshakeMessageType.Finished, this.ProtocolSettings) });
		return ResultMonadExtensions.Select(withNextState, s => new StateTransition(s.nextState, s.messagesToSend.ToArray()));
	}

	private TlsResult<Unit> SetServerName(string serverName)
	{
		this.tlsConnectionInfo.HostName = serverName;
		return Unit.Value;
	}

	/// <summary>
	/// An absent chain leaves both PeerCertificateChain and the settings untouched. Otherwise the
	/// state keeps the chain's CreateCopy result, and the settings get a new CertificatePair. That
	/// pair keeps the existing local chain, or None when Options is empty, and holds its own
	/// CreateCopy of the peer chain.
	/// </summary>
	private TlsResult<Unit> ApplyPeerCertificateChain(Optional<CertificateChain> certificate)
	{
		if (certificate.IsNone)
			return Unit.Value;
		CertificateChain chain = certificate.GetValue();
		this.PeerCertificateChain = chain.CreateCopy();
		IConnectionSettings settings = this.tlsConnectionInfo;
		Optional<CertificateChain> localChain = OptionalExtensions.Flatten(OptionalExtensions.Select(settings.Options, pair => pair.LocalChain));
		settings.Options = new CertificatePair(localChain, OptionalExtensions.Select(this.PeerCertificateChain, peerChain => peerChain.CreateCopy()));
		return Unit.Value;
	}

	private TlsResult<Unit> PublishCipher(ServerNegotiatedMessage message)
	{
		// Builds the cipher description from the negotiated version, named group and cipher suite,
		// and publishes it to the settings.
		TlsCipher cipher = TlsValueHelpers.CreateCipher(message.Version, message.NamedGroup, message.CipherSuite);
		this.tlsConnectionInfo.CipherSuites = cipher;
		return Unit.Value;
	}

	private TlsResult<HandshakeStateBase> CombineSecrets(HandshakeStateBase handshakeSecrets, HandshakeStateBase applicationSecrets)
	{
		HandshakeStateBase combined = this.keyScheduleService.CombineSecrets(handshakeSecrets, applicationSecrets);
		this.Payload = combined;
		return combined;
	}

	/// <summary>
	/// Returns the list unchanged when the client is not asked to authenticate. Otherwise the
	/// request carries an empty context, the configured signature schemes, and the certificate
	/// authorities found for the configured credentials.
	/// </summary>
	private TlsResult<List<HandshakeContext2>> BuildCertificateRequest(ServerNegotiatedMessage message, List<HandshakeContext2> messagesToSend, HandshakeStateBase handshakeSecrets)
	{
		if (!message.RequiresClientAuthentication())
			return messagesToSend;
		HandshakeOptions options = message.Context.Options;
		DataBuffer<SignatureScheme> signatureSchemes = options.SignatureAlgorithms;
		var signatureAlgorithms = new SignatureSchemeListExtension(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms, signatureSchemes);
		var certificateAuthorities = new CertificateAuthoritiesExtension(this.certificateService.GetCertificateAuthorities(options.Credentials));
		var certificateRequest = new CertificateRequestMessage2(DataBuffer<byte>.Empty, (DataBuffer<Extension>)new Extension[] { signatureAlgorithms, certificateAuthorities });
		// The message is queued before it is serialized. If serialization or processing fails, the
		// whole chain fails, so the partly filled list is never used.
		messagesToSend.Add(new HandshakeContext2(certificateRequest, handshakeSecrets, false, false));
		return ResultMonadExtensions.SelectManyWithResult(SerializeMessage(certificateRequest), serialized => ProcessMessage(certificateRequest), (serialized, processed) => messagesToSend);
	}

	private TlsResult<List<HandshakeContext2>> BuildEncryptedExtensions(ServerNegotiatedMessage message, List<HandshakeContext2> messagesToSend, HandshakeStateBase handshakeSecrets)
	{
		// The extension list is empty when ServerName is null or empty. Otherwise it holds a
		// single extension built from ServerName.
		DataBuffer<Extension> extensions = string.IsNullOrEmpty(message.ServerName)
			? DataBuffer<Extension>.Empty
			: (DataBuffer<Extension>)new Extension[] { new AlpnExtension(message.ServerName, AlertDescription2.EncryptedExtensions) };
		var encryptedExtensions = new EncryptedExtensionsMessage(extensions);
		messagesToSend.Add(new HandshakeContext2(encryptedExtensions, handshakeSecrets, false, false));
		return ResultMonadExtensions.SelectManyWithResult(SerializeMessage(encryptedExtensions), serialized => ProcessMessage(encryptedExtensions), (serialized, processed) => messagesToSend);
	}

	private TlsResult<Optional<CertificateChain>> ResolveClientCertificate(ServerNegotiatedMessage message, List<HandshakeContext2> messagesToSend, HandshakeStateBase handshakeSecrets, IHashService hashService)
	{
		// A connection resumed with a pre-shared key skips client certificate handling and yields
		// no peer chain, so ApplyPeerCertificateChain does nothing.
		if (message.UsesPreSharedKey)
			return ListFactory.None<CertificateChain>();
		return ClientAuthMessages.ProcessClientCertificateRequest(Optional<CertificateRequestMessage2>.None, message.RequestContext, handshakeSecrets, false, messagesToSend, this.certificateService, hashService, this, message.CertificateData, message.CertificateVerifyData, this.Logger);
	}

	private TlsResult<IHashService> ResolveHashService(HashingAlgorithmId algorithm)
	{
		// The service is stored in HashService as well as returned, because DeriveHandshakeSecrets
		// and GetCurrentHashService read it from there rather than from the chain.
		IHashService hashService = this.hashServiceProvider.GetHashService(algorithm);
		this.HashService = ListFactory.Some<IHashService>(hashService);
		return ResultMonadExtensions.WrapResult<IHashService>(hashService);
	}

	private TlsResult<HandshakeStateBase> DeriveEarlySecrets(ServerNegotiatedMessage message, IHashService hashService)
	{
		// With a binder, the keying material is the session ticket's pre-shared key. Without one,
		// it is a zero-filled buffer as long as the hash output; for example, a 32-byte hash gives
		// 32 zero bytes.
		InputKeyingMaterial keyingMaterial = message.PskBinder.Match<InputKeyingMaterial>(
			binder => new InputKeyingMaterial(binder.SessionTicket.PreSharedKey.Bytes),
			() => new InputKeyingMaterial((DataBuffer<byte>)new byte[(int)hashService.HashSize]));
		return this.keyScheduleService.DeriveEarlySecrets(this.Role, keyingMaterial, hashService, message.Context.Options.CreateSession());
	}

	private TlsResult<Unit> ValidatePskBinder(ServerNegotiatedMessage message, HandshakeStateBase earlySecrets)
	{
		// The binder check only applies when a pre-shared key is in use; with no key the step
		// succeeds and does nothing.
		if (!message.UsesPreSharedKey)
			return Unit.Value;
		DataBuffer<byte> transcript = ComputeBinderTranscript(message);
		// The expected binder is computed from the binder key in the early secrets, the transcript
		// up to the truncated client hello, and the negotiated hash algorithm.
		PskBinder expected = this.binderEntryService.ComputeBinder((Secret)earlySecrets.Secrets.BinderKey, transcript, message.HashAlgorithm);
		PskBinder received = message.PskBinder.GetValue().BinderValue;
		// The lengths are compared first, so that the byte comparison, which runs over
		// expected.Value.Length bytes, never reads past the end of the received value.
		if (received.Value.Length != expected.Value.Length
			|| !BufferUtil.AreEqual(expected.Value.ToArray(), 0, received.Value.ToArray(), 0, expected.Value.Length))
		{
			return TlsAlert.HandshakeFailureAlert("ServerNegotiatedState/checkSupportedVersionExtension - tryValidatePskBinder" + BinderMismatchMessage);
		}
		return Unit.Value;
	}

	private DataBuffer<byte> ComputeBinderTranscript(ServerNegotiatedMessage message)
	{
		// Last() throws InvalidOperationException if no ClientHelloMessage2 has been recorded.
		// When several client hellos have been recorded, only the last one is replaced by its
		// truncated bytes.
		ClientHelloMessage2 lastClientHello = this.GetMessagesOfType<ClientHelloMessage2>().Last();
		DataBuffer<byte> truncatedHello = lastClientHello.TruncatedHelloBytes;
		// Concatenates every recorded message in order, using the full Data for each message
		// except the last client hello, which contributes TruncatedHelloBytes instead.
		return EnumerateMessages().Aggregate(DataBuffer<byte>.Empty, (transcript, handshakeMessage) =>
			handshakeMessage.Header.MessageType == AlertDescription2.ClientHello && handshakeMessage.Equals(lastClientHello)
				? BufferUtil2.Concat<byte>(transcript, truncatedHello)
				: BufferUtil2.Concat<byte>(transcript, handshakeMessage.Data));
	}

	private TlsResult<HandshakeStateBase> DeriveHandshakeSecrets(ServerNegotiatedMessage message, HandshakeStateBase earlySecrets)
	{
		try
		{
			ExtensionKind group = message.NamedGroup;
			Optional<EncodedPublicKey> clientPublicKey = ListFactory.None<EncodedPublicKey>();
			// The client's public key is only built when the message has a key exchange for the
			// negotiated group. Otherwise it stays None, and the handshake secrets are derived
			// without a Diffie-Hellman input.
			if (message.HasKeyExchange(group))
				clientPublicKey = new EncodedPublicKey(NamedGroupRegistry.GetGroupInfo(group).KeyAlgorithm, message.GetKeyExchange(group).Parameters, message.KeyShare.GetValue().KeyExchange);
			else
				_ = message.PskBinder.GetValue().Transcript;
			// HashService.GetValue() depends on ResolveHashService having run earlier in the
			// chain.
			HandshakeStateBase handshakeSecrets = this.keyScheduleService.DeriveHandshakeSecrets(earlySecrets, this.HashService.GetValue(), clientPublicKey, group, message.CipherSuite);
			this.Payload = handshakeSecrets;
			return handshakeSecrets;
		}
		finally
		{
			// Runs whether derivation succeeds or throws, so earlySecrets must not be used after
			// this method returns.
			earlySecrets.Share().Dispose();
		}
	}

	private TlsResult<List<HandshakeContext2>> BuildServerHello(ServerNegotiatedMessage message, List<HandshakeContext2> messagesToSend)
	{
		// ServerHello random values are 32 bytes long.
		DataBuffer<byte> random = this.randomBytesGenerator.GetBytes(32);
		ClientHelloMessage2 clientHello = this.GetMessagesOfType<ClientHelloMessage2>().Last();
		var supportedVersions = new SupportedVersionsExtension(ProtocolVersion.Tls13, AlertDescription2.ServerHello);
		var extensions = new List<Extension>() { supportedVersions };
		bool addKeyShare = true;
		// Without a pre-shared key a key share is always added. With one, a key share is added
		// only if the client's key exchange modes allow PSK with DHE and the client sent a key
		// share.
		if (message.UsesPreSharedKey)
		{
			KeyExchangeModesExtension keyExchangeModes = message.PskBinder.GetValue().Transcript;
			addKeyShare = keyExchangeModes.SupportsPskDheKe() && message.KeyShare.HasValue;
		}
		if (addKeyShare)
		{
			KeyExchangeContext keyExchange = this.privatePublicKeyPairGenerator.CreateKeyExchange(message.NamedGroup);
			// Stores the server's key exchange on the message. DeriveHandshakeSecrets runs later
			// in the chain and checks HasKeyExchange for the same group.
			message.SetKeyExchange(keyExchange);
			var keyShare = new KeyShareEntry(keyExchange.Group, keyExchange.PublicKey);
			extensions.Add(new KeyShareServerExtension(keyShare));
		}
		if (message.UsesPreSharedKey)
		{
			PskBinderContext binder = message.PskBinder.GetValue();
			// Echoes back the index of the client identity that was accepted, narrowed to ushort.
			// SessionInfo records which ticket the connection resumed.
			extensions.Add(new PreSharedKeyExtension((ushort)binder.ClientIdentityIndex));
			this.SessionInfo = binder.SessionTicket;
		}
		// The version field is TLS 1.2, as TLS 1.3 requires, while the supported_versions
		// extension carries TLS 1.3. The client's session id is echoed back, and compression is 0.
		var serverHello = new ServerHelloMessage(ProtocolVersion.Tls12, random, clientHello.SessionId, (ushort)message.CipherSuite, 0, extensions.ToArray());
		// Unlike the later messages, the ServerHello is queued without any secrets paired to it.
		messagesToSend.Add(new HandshakeContext2(serverHello, Optional<HandshakeStateBase>.None, false, false));
		return ResultMonadExtensions.SelectManyWithResult(SerializeMessage(serverHello), serialized => ProcessMessage(serverHello), (serialized, processed) => messagesToSend);
	}

	private TlsResult<HandshakeStateBase> ResolveApplicationSecrets()
	{
		// Yields secrets only when both Payload and HashService have values; if either is None,
		// the result is an InternalError alert.
		Optional<HandshakeStateBase> applicationSecrets = OptionalExtensions.SelectMany<HandshakeStateBase, IHashService, HandshakeStateBase>(this.Payload, GetCurrentHashService, ComputeApplicationSecrets);
		return applicationSecrets.Match<TlsResult<HandshakeStateBase>>(
			secrets => ResultMonadExtensions.WrapResult(secrets),
			() => TlsAlert.InternalErrorAlert(Optional<Exception>.None));
	}

	/// <summary>
	/// Ignores its argument; it exists to fit the selector shape that OptionalExtensions.SelectMany
	/// expects.
	/// </summary>
	private Optional<IHashService> GetCurrentHashService(HandshakeStateBase state)
	{
		return this.HashService;
	}

	private HandshakeStateBase ComputeApplicationSecrets(HandshakeStateBase state, IHashService hashService)
	{
		return this.keyScheduleService.DeriveApplicationSecrets(state, hashService);
	}
}
