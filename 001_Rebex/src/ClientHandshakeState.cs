/*
 * Turns a ServerNegotiatedParamsMessage into the outgoing ServerHello, EncryptedExtensions and
 * optional CertificateRequest messages plus the key schedule, then hands off to the next
 * connection state. ProcessMessage chains deferred steps through nested pair types, where each
 * pair wraps the previous stage and its new value, so later steps reach earlier results by walking
 * Previous links. Every message-building step appends to one list created in the first stage, and
 * that list becomes the messages of the returned StateTransition. Steps also share base-class
 * state: TranscriptHash is set before the early secret is derived, and Records holds the handshake
 * secrets until the application secrets are derived from it, after which it is replaced by the
 * merged keys. The order is fixed because building the ServerHello attaches the key exchange that
 * handshake-key derivation later reads back from the message.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

using TranscriptStage = TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>;
using HashStage = TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>;
using KeyScheduleStage = BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>;
using BinderStage = ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>;
using ServerHelloStage = ServerHelloPair2<ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>, System.Collections.Generic.List<HandshakeContext>>;
using HandshakeSecretsStage = HandshakeSecretsPair3<ServerHelloPair2<ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>, System.Collections.Generic.List<HandshakeContext>>, ChannelStateBase>;
using EncryptedExtensionsStage = EncryptedExtensionsPair<HandshakeSecretsPair3<ServerHelloPair2<ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>, System.Collections.Generic.List<HandshakeContext>>, ChannelStateBase>, System.Collections.Generic.List<HandshakeContext>>;
using CertificateRequestStage = CertificateRequestPair2<EncryptedExtensionsPair<HandshakeSecretsPair3<ServerHelloPair2<ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>, System.Collections.Generic.List<HandshakeContext>>, ChannelStateBase>, System.Collections.Generic.List<HandshakeContext>>, System.Collections.Generic.List<HandshakeContext>>;
using ClientCertificateStage = ServerCertificatePair2<CertificateRequestPair2<EncryptedExtensionsPair<HandshakeSecretsPair3<ServerHelloPair2<ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>, System.Collections.Generic.List<HandshakeContext>>, ChannelStateBase>, System.Collections.Generic.List<HandshakeContext>>, System.Collections.Generic.List<HandshakeContext>>, Optional<Rebex.Security.Certificates.CertificateChain>>;
using FinishedStage = CreateFinishedPair2<ServerCertificatePair2<CertificateRequestPair2<EncryptedExtensionsPair<HandshakeSecretsPair3<ServerHelloPair2<ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>, System.Collections.Generic.List<HandshakeContext>>, ChannelStateBase>, System.Collections.Generic.List<HandshakeContext>>, System.Collections.Generic.List<HandshakeContext>>, Optional<Rebex.Security.Certificates.CertificateChain>>, System.Collections.Generic.List<HandshakeContext>>;
using StoredCertificateStage = StoreManagedServerCertificatePair<CreateFinishedPair2<ServerCertificatePair2<CertificateRequestPair2<EncryptedExtensionsPair<HandshakeSecretsPair3<ServerHelloPair2<ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>, System.Collections.Generic.List<HandshakeContext>>, ChannelStateBase>, System.Collections.Generic.List<HandshakeContext>>, System.Collections.Generic.List<HandshakeContext>>, Optional<Rebex.Security.Certificates.CertificateChain>>, System.Collections.Generic.List<HandshakeContext>>, Unit>;
using AppSecretsStage = AppSecretsPair<StoreManagedServerCertificatePair<CreateFinishedPair2<ServerCertificatePair2<CertificateRequestPair2<EncryptedExtensionsPair<HandshakeSecretsPair3<ServerHelloPair2<ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>, System.Collections.Generic.List<HandshakeContext>>, ChannelStateBase>, System.Collections.Generic.List<HandshakeContext>>, System.Collections.Generic.List<HandshakeContext>>, Optional<Rebex.Security.Certificates.CertificateChain>>, System.Collections.Generic.List<HandshakeContext>>, Unit>, ChannelStateBase>;
using AppKeysStage = HandshakeSecretsWithAppEncryptorPair<AppSecretsPair<StoreManagedServerCertificatePair<CreateFinishedPair2<ServerCertificatePair2<CertificateRequestPair2<EncryptedExtensionsPair<HandshakeSecretsPair3<ServerHelloPair2<ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>, System.Collections.Generic.List<HandshakeContext>>, ChannelStateBase>, System.Collections.Generic.List<HandshakeContext>>, System.Collections.Generic.List<HandshakeContext>>, Optional<Rebex.Security.Certificates.CertificateChain>>, System.Collections.Generic.List<HandshakeContext>>, Unit>, ChannelStateBase>, ChannelStateBase>;
using CipherStage = PublishCipherPair<HandshakeSecretsWithAppEncryptorPair<AppSecretsPair<StoreManagedServerCertificatePair<CreateFinishedPair2<ServerCertificatePair2<CertificateRequestPair2<EncryptedExtensionsPair<HandshakeSecretsPair3<ServerHelloPair2<ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>, System.Collections.Generic.List<HandshakeContext>>, ChannelStateBase>, System.Collections.Generic.List<HandshakeContext>>, System.Collections.Generic.List<HandshakeContext>>, Optional<Rebex.Security.Certificates.CertificateChain>>, System.Collections.Generic.List<HandshakeContext>>, Unit>, ChannelStateBase>, ChannelStateBase>, Unit>;
using ServerNameStage = PublishSelectedAppProtocolPair<PublishCipherPair<HandshakeSecretsWithAppEncryptorPair<AppSecretsPair<StoreManagedServerCertificatePair<CreateFinishedPair2<ServerCertificatePair2<CertificateRequestPair2<EncryptedExtensionsPair<HandshakeSecretsPair3<ServerHelloPair2<ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>, System.Collections.Generic.List<HandshakeContext>>, ChannelStateBase>, System.Collections.Generic.List<HandshakeContext>>, System.Collections.Generic.List<HandshakeContext>>, Optional<Rebex.Security.Certificates.CertificateChain>>, System.Collections.Generic.List<HandshakeContext>>, Unit>, ChannelStateBase>, ChannelStateBase>, Unit>, Unit>;
using NextStateStage = NextStatePair<PublishSelectedAppProtocolPair<PublishCipherPair<HandshakeSecretsWithAppEncryptorPair<AppSecretsPair<StoreManagedServerCertificatePair<CreateFinishedPair2<ServerCertificatePair2<CertificateRequestPair2<EncryptedExtensionsPair<HandshakeSecretsPair3<ServerHelloPair2<ValidateBinderPair<BinderPair<TranscriptHashPair<TranscriptPair<HandshakeMessage, System.Collections.Generic.List<HandshakeContext>>, HandshakeContext2>, ChannelStateBase>, Unit>, System.Collections.Generic.List<HandshakeContext>>, ChannelStateBase>, System.Collections.Generic.List<HandshakeContext>>, System.Collections.Generic.List<HandshakeContext>>, Optional<Rebex.Security.Certificates.CertificateChain>>, System.Collections.Generic.List<HandshakeContext>>, Unit>, ChannelStateBase>, ChannelStateBase>, Unit>, Unit>, ConnectionState>;

/// <summary>
/// Handshake state whose ProcessMessage answers a negotiated-parameters message. Each private
/// helper maps to one pipeline step and is reached through HandshakeStepContext.
/// </summary>
internal class ClientHandshakeState : HandshakeConnectionStateBase
{
    /// <summary>
    /// Suffix appended to the same fixed prefix in both binder errors of ValidatePskBinder: the
    /// length check and the byte comparison.
    /// </summary>
    private const string BinderMismatchMessage = "CLient/Server Preshared Key binder value mismatch.";

    /// <summary>
    /// Recomputes the PSK binder from the early secret and the binder transcript, so it can be
    /// compared with the offered binder.
    /// </summary>
    private readonly BinderCalculator _binderEntryService;

    /// <summary>
    /// Supplies the distinguished names for the CertificateRequest and is passed to
    /// client-certificate authentication.
    /// </summary>
    private readonly CertificateService _certificateService;

    /// <summary>
    /// Gives the hash service for the negotiated algorithm, which becomes the transcript hash.
    /// </summary>
    private readonly IHashServiceProvider _hashServiceProvider;

    /// <summary>
    /// Creates the early secret, derives the handshake and application secrets, and merges them
    /// into the final keys.
    /// </summary>
    private readonly IKeyScheduleService _keyScheduleService;

    /// <summary>
    /// Generates the key exchange for the selected group when CreateServerHello adds a key share.
    /// </summary>
    private readonly KeyDerivation2 _privatePublicKeyPairGenerator;

    /// <summary>
    /// Source of the 32 random bytes placed in the ServerHello.
    /// </summary>
    private readonly RandomBytesGenerator _randomBytesGenerator;

    /// <summary>
    /// Its DeriveExpandedSecret is passed as the derivation delegate when certificate entries are
    /// built in BuildVerifyStep.
    /// </summary>
    private readonly IKeySchedule _serverVerifyFinishedDataService;

    /// <summary>
    /// Receives the negotiated cipher, the server name and the rebuilt certificate chains as the
    /// pipeline publishes them.
    /// </summary>
    private readonly TlsConnectionInfo _tlsConnectionInfo;

    /// <summary>
    /// Each service argument is rejected with ArgumentNullException before any field is set, so a
    /// constructed instance holds none of them as null. The first three arguments go straight to
    /// the base constructor together with ConnectionInfo.xig.
    /// </summary>
    public ClientHandshakeState(ConnectionContext connectionContext, CipherSuiteRegistry cipherSuiteRegistry, HandshakeConnectionStateBase previousState, RandomBytesGenerator randomBytesGenerator, KeyDerivation2 privatePublicKeyPairGenerator, IKeyScheduleService keyScheduleService, IHashServiceProvider hashServiceProvider, CertificateService certificateService, IKeySchedule serverVerifyFinishedDataService, BinderCalculator binderEntryService, TlsConnectionInfo tlsConnectionInfo)
        : base(connectionContext, cipherSuiteRegistry, previousState, ConnectionInfo.xig)
    {
        if (randomBytesGenerator == null)
        {
            throw new ArgumentNullException("randomBytesGenerator");
        }

        if (privatePublicKeyPairGenerator == null)
        {
            throw new ArgumentNullException("privatePublicKeyPairGenerator");
        }

        if (keyScheduleService == null)
        {
            throw new ArgumentNullException("keyScheduleService");
        }

        if (hashServiceProvider == null)
        {
            throw new ArgumentNullException("hashServiceProvider");
        }

        if (certificateService == null)
        {
            throw new ArgumentNullException("certificateService");
        }

        if (serverVerifyFinishedDataService == null)
        {
            throw new ArgumentNullException("serverVerifyFinishedDataService");
        }

        if (binderEntryService == null)
        {
            throw new ArgumentNullException("binderEntryService");
        }

        if (tlsConnectionInfo == null)
        {
            throw new ArgumentNullException("tlsConnectionInfo");
        }

        _randomBytesGenerator = randomBytesGenerator;
        _privatePublicKeyPairGenerator = privatePublicKeyPairGenerator;
        _keyScheduleService = keyScheduleService;
        _hashServiceProvider = hashServiceProvider;
        _certificateService = certificateService;
        _serverVerifyFinishedDataService = serverVerifyFinishedDataService;
        _binderEntryService = binderEntryService;
        _tlsConnectionInfo = tlsConnectionInfo;
    }

    /// <summary>
    /// Builds the whole step as a chain of deferred computations and returns the resulting
    /// transition. Each SelectMany hands its stage to the next step and pairs that step's result
    /// with it, so the stage type grows by one layer per step.
    /// </summary>
    protected override AsyncResult<StateTransition> ProcessMessage(ServerNegotiatedParamsMessage message)
    {
        // Captures this instance and the message, so the step methods can be used as delegates and
        // still reach both.
        var context = new HandshakeStepContext
        {
            owner = this, incomingMessage = message
        };

        // First stage: the incoming message after ProcessHandshakeMessage, paired with a new empty
        // list that every message-building step later appends to.
        var transcript = DeferredExtensions.Select<HandshakeMessage, TranscriptStage>(
            ProcessHandshakeMessage(context.incomingMessage),
            incoming => new TranscriptStage(incoming, new List<HandshakeContext>()));
        // Must run before ComputeKeySchedule. It sets TranscriptHash, and the early secret is
        // derived with the hash chosen here.
        var hashed = DeferredExtensions.SelectMany<TranscriptStage, HandshakeContext2, HashStage>(
            transcript, context.ResolveHashAlgorithm, (stage, hash) => new HashStage(stage, hash));
        var scheduled = DeferredExtensions.SelectMany<HashStage, ChannelStateBase, KeyScheduleStage>(
            hashed, context.ComputeKeySchedule, (stage, secrets) => new KeyScheduleStage(stage, secrets));
        // The binder is checked against the early secret before any outgoing message is built.
        var binderChecked = DeferredExtensions.SelectMany<KeyScheduleStage, Unit, BinderStage>(
            scheduled, context.ValidateBinderStep, (stage, unit) => new BinderStage(stage, unit));
        // ServerHello must come before handshake-key derivation, because it attaches the generated
        // key exchange to the message and DeriveHandshakeKeys then looks that exchange up.
        var serverHello = DeferredExtensions.SelectMany<BinderStage, List<HandshakeContext>, ServerHelloStage>(
            binderChecked, context.BuildClientHelloStep, (stage, messages) => new ServerHelloStage(stage, messages));
        var handshakeSecrets = DeferredExtensions.SelectMany<ServerHelloStage, ChannelStateBase, HandshakeSecretsStage>(
            serverHello, context.ProcessServerFinishedStep, (stage, secrets) => new HandshakeSecretsStage(stage, secrets));
        var encryptedExtensions = DeferredExtensions.SelectMany<HandshakeSecretsStage, List<HandshakeContext>, EncryptedExtensionsStage>(
            handshakeSecrets, context.BuildSignatureStep, (stage, messages) => new EncryptedExtensionsStage(stage, messages));
        var certificateRequest = DeferredExtensions.SelectMany<EncryptedExtensionsStage, List<HandshakeContext>, CertificateRequestStage>(
            encryptedExtensions, context.BuildCertificateStep, (stage, messages) => new CertificateRequestStage(stage, messages));
        // Client authentication sees the shared list after EncryptedExtensions and any
        // CertificateRequest have been appended.
        var clientCertificate = DeferredExtensions.SelectMany<CertificateRequestStage, Optional<CertificateChain>, ClientCertificateStage>(
            certificateRequest, context.ProcessCertificateStep, (stage, chain) => new ClientCertificateStage(stage, chain));
        var finished = DeferredExtensions.SelectMany<ClientCertificateStage, List<HandshakeContext>, FinishedStage>(
            clientCertificate, context.BuildVerifyStep, (stage, messages) => new FinishedStage(stage, messages));
        var stored = DeferredExtensions.SelectMany<FinishedStage, Unit, StoredCertificateStage>(
            finished, context.ValidateChainStep, (stage, unit) => new StoredCertificateStage(stage, unit));
        // Application secrets are derived from Records while it still holds the handshake secrets.
        // The next step replaces Records with the merged keys, so these two steps cannot swap.
        var appSecrets = DeferredExtensions.SelectMany<StoredCertificateStage, ChannelStateBase, AppSecretsStage>(
            stored, context.FinishTranscriptStep, (stage, secrets) => new AppSecretsStage(stage, secrets));
        var appKeys = DeferredExtensions.SelectMany<AppSecretsStage, ChannelStateBase, AppKeysStage>(
            appSecrets, context.ComputeSecretStep, (stage, keys) => new AppKeysStage(stage, keys));
        // The cipher and server name are published only after all keys have been derived.
        var cipher = DeferredExtensions.SelectMany<AppKeysStage, Unit, CipherStage>(
            appKeys, context.SetCipherStep, (stage, unit) => new CipherStage(stage, unit));
        var serverName = DeferredExtensions.SelectMany<CipherStage, Unit, ServerNameStage>(
            cipher, context.SetServerNameStep, (stage, unit) => new ServerNameStage(stage, unit));
        // The final stage pairs the whole chain with the next state built by the factory.
        var nextState = DeferredExtensions.Select<ServerNameStage, NextStateStage>(serverName, context.CreateFlowPipeline);

        // The message list built by the first stage is passed on with the next state. It is
        // reached by stepping back 15 Previous links to the transcript stage, so adding or
        // removing a stage changes that count.
        return DeferredExtensions.Select<NextStateStage, StateTransition>(nextState, stage => new StateTransition(
            stage.NextState,
            stage.Previous.Previous.Previous.Previous.Previous.Previous.Previous.Previous.Previous.Previous.Previous.Previous.Previous.Previous.Previous.Messages.ToArray()));
    }

    /// <summary>
    /// Copies the negotiated server name into the connection info's vem field as it stands, even
    /// when null or empty, and completes at once.
    /// </summary>
    private AsyncResult<Unit> PublishServerName(string serverName)
    {
        _tlsConnectionInfo.vem = serverName;
        return Unit.Value;
    }

    /// <summary>
    /// Does nothing when no chain is present. Otherwise it keeps a clone as LocalCertificates. It
    /// then replaces the connection info's CertificateChains with a holder built from two parts:
    /// the flattened wof values of the existing holders, and a further clone of each local chain.
    /// </summary>
    private AsyncResult<Unit> StoreClientCertificate(Optional<CertificateChain> clientCertificate)
    {
        if (clientCertificate.IsNone)
        {
            return Unit.Value;
        }

        var chain = clientCertificate.GetValue();
        LocalCertificates = chain.Clone();
        var info = _tlsConnectionInfo;
        info.CertificateChains = new ChainHolder(
            Enumerables.Flatten(Enumerables.Map(_tlsConnectionInfo.CertificateChains, (ChainHolder holder) => holder.wof)),
            Enumerables.Map(LocalCertificates, (CertificateChain item) => item.Clone()));

        return Unit.Value;
    }

    /// <summary>
    /// Builds the published cipher description from the message's protocol version, selected
    /// key-share group and cipher suite.
    /// </summary>
    private AsyncResult<Unit> PublishCipher(ServerNegotiatedParamsMessage message)
    {
        _tlsConnectionInfo.Cipher = TlsHelpers.CreateCipher(message.ProtocolVersion, message.SelectedKeyShareGroup, message.CipherSuite);

        return Unit.Value;
    }

    /// <summary>
    /// Merges the handshake and application secrets through the key schedule service. The result
    /// goes into Records, replacing the handshake secrets stored there by DeriveHandshakeKeys, and
    /// the same object is returned for the next stage.
    /// </summary>
    private AsyncResult<ChannelStateBase> CreateApplicationKeys(ChannelStateBase handshakeSecrets, ChannelStateBase appSecrets)
    {
        ChannelStateBase keys = _keyScheduleService.MergeSecrets(handshakeSecrets, appSecrets);
        Records = keys;

        return keys;
    }

    /// <summary>
    /// Returns the list untouched when the message does not allow any key mode. Otherwise it builds
    /// a CertificateRequest holding the configured signature algorithms and the distinguished names
    /// the certificate service gives for the protocol. It records the request with the handshake
    /// secrets, then serializes and processes it.
    /// </summary>
    private AsyncResult<List<HandshakeContext>> CreateCertificateRequest(ServerNegotiatedParamsMessage message, List<HandshakeContext> messages, ChannelStateBase secrets)
    {
        var context = new CertificateFlowContext
        {
            owner = this, messages = messages
        };

        if (!message.AllowsAnyKeyMode())
        {
            return context.messages;
        }

        ClientHandshakeSettings settings = message.HandshakeStart.HandshakeSettings;
        var signatureAlgorithms = new SignatureSchemeListExtension(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms, settings.SignatureAlgorithms);
        var certificateAuthorities = new CertificateAuthoritiesExtension(_certificateService.GetDistinguishedNames(settings.Protocol));
        // The request context is empty, as TLS 1.3 requires for a certificate request sent during
        // the main handshake.
        context.keyPair = new CertificateRequestMessage(Segment<byte>.Empty, new Extension[] { signatureAlgorithms, certificateAuthorities });

        context.messages.Add(new HandshakeContext(context.keyPair, secrets, false, false));

        // Serialization runs first, then ProcessHandshakeMessage on the same message. Both results
        // are dropped and the shared list is passed on.
        return DeferredExtensions.SelectMany<HandshakeMessage, HandshakeMessage, List<HandshakeContext>>(
            SerializeMessage(context.keyPair),
            context.GetCertificateMessage,
            context.GetCertificateMessages);
    }

    /// <summary>
    /// Builds EncryptedExtensions. It carries one ALPN extension holding the message's ServerName,
    /// or no extensions when that name is null or empty. It is recorded with the handshake secrets,
    /// then serialized and processed in the same order as in CreateCertificateRequest.
    /// </summary>
    private AsyncResult<List<HandshakeContext>> CreateEncryptedExtensions(ServerNegotiatedParamsMessage message, List<HandshakeContext> messages, ChannelStateBase secrets)
    {
        var context = new SignatureFlowContext
        {
            owner = this, messages = messages
        };

        Segment<Extension> extensions = string.IsNullOrEmpty(message.ServerName)
            ? Segment<Extension>.Empty
            : new Extension[] { new AppLayerProtocolNegotiationExtension(message.ServerName, HandshakeType.EncryptedExtensions) };
        context.signatureSpec = new EncryptedExtensionsMessage(extensions);

        context.messages.Add(new HandshakeContext(context.signatureSpec, secrets, false, false));

        return DeferredExtensions.SelectMany<HandshakeMessage, HandshakeMessage, List<HandshakeContext>>(
            SerializeMessage(context.signatureSpec),
            context.GetSignatureMessage,
            context.GetSignatureMessages);
    }

    /// <summary>
    /// Yields no chain when the message has a certificate request. Otherwise authentication is
    /// delegated with several inputs: no request message, the peer chain, the handshake secrets,
    /// the transcript so far, the transcript hash, and the PSK identities and binders from the
    /// message.
    /// </summary>
    private AsyncResult<Optional<CertificateChain>> AuthenticateClient(ServerNegotiatedParamsMessage message, List<HandshakeContext> messages, ChannelStateBase secrets, HandshakeContext2 hashContext)
    {
        if (message.HasCertificateRequest)
        {
            return MaybeFactory.None<CertificateChain>();
        }

        return CertificateAuthLogic.AuthenticateClientCertificate(Optional<CertificateRequestMessage>.None, message.CertificateChain, secrets, false, messages, _certificateService, hashContext, this, message.PskIdentities, message.PskBinders, Logger);
    }

    /// <summary>
    /// Gets the hash service for the algorithm and stores it as TranscriptHash for later
    /// derivations. It is returned as an already completed result.
    /// </summary>
    private AsyncResult<HandshakeContext2> CreateTranscriptHash(HashingAlgorithmId algorithm)
    {
        HandshakeContext2 hash = _hashServiceProvider.GetHashService(algorithm);
        TranscriptHash = MaybeFactory.Some(hash);
        return DeferredExtensions.Success(hash);
    }

    /// <summary>
    /// Chooses the input keying material for the early secret. When CertificateRequest holds an
    /// offered PSK, it is the session ticket's PSK secret. Otherwise it is a zero-filled buffer of
    /// hash length, for example 32 bytes for a 32-byte hash. The early secret is then created for
    /// this end point's role with the parameters from the handshake settings.
    /// </summary>
    private AsyncResult<ChannelStateBase> CreateHandshakeSecrets(ServerNegotiatedParamsMessage message, HandshakeContext2 hashContext)
    {
        var context = new VerifyDataContext
        {
            hashAlgorithm = hashContext
        };

        var keyingMaterial = message.CertificateRequest.Match<InputKeyingMaterial>(
            psk => new InputKeyingMaterial(psk.SessionTicket.Psk.Secret),
            new Func<InputKeyingMaterial>(context.CreateZeroVerifyData));
        return _keyScheduleService.CreateEarlySecret(EndPointRole, keyingMaterial, context.hashAlgorithm, message.HandshakeStart.HandshakeSettings.CreateParameters());
    }

    /// <summary>
    /// Returns success at once when the message has no certificate request. Otherwise it recomputes
    /// the binder from the early secret's private key and the binder transcript, using the
    /// message's hash algorithm. It then compares that result with the binder of the offered PSK.
    /// </summary>
    private AsyncResult<Unit> ValidatePskBinder(ServerNegotiatedParamsMessage message, ChannelStateBase secrets)
    {
        if (!message.HasCertificateRequest)
        {
            return Unit.Value;
        }

        Segment<byte> transcript = ComputeBinderTranscript(message);

        BinderResult computed = _binderEntryService.ComputeBinder((Secret)secrets.Keys.PrivateKey, transcript, message.HashAlgorithm);
        BinderResult expected = message.CertificateRequest.GetValue().BinderResult;

        // Length is checked first, so the byte comparison below always covers arrays of equal
        // length. For example, a 32-byte computed binder against a 48-byte offered one fails here.
        if (expected.Value.Count != computed.Value.Count)
        {
            return ErrorFactory.DecryptError("ServerNegotiatedState/checkSupportedVersionExtension - tryValidatePskBinder" + BinderMismatchMessage);
        }

        // Compares every computed byte, starting at offset zero in both arrays. Any difference
        // gives the same decrypt error as a length mismatch.
        if (!ArrayCopier.RangeEquals(computed.Value.ToArray(), 0, expected.Value.ToArray(), 0, computed.Value.Count))
        {
            return ErrorFactory.DecryptError("ServerNegotiatedState/checkSupportedVersionExtension - tryValidatePskBinder" + BinderMismatchMessage);
        }

        return Unit.Value;
    }

    /// <summary>
    /// The last ClientHello sent is the identity message, and Enumerable.Last throws if none has
    /// been sent. Example: with outgoing messages A and then that ClientHello C, the result is A's
    /// encoded bytes followed by C's binder bytes.
    /// </summary>
    private Segment<byte> ComputeBinderTranscript(ServerNegotiatedParamsMessage message)
    {
        var context = new PskBinderContext
        {
            message = message,
            pskIdentity = System.Linq.Enumerable.Last<ClientHelloMessage>(GetOutgoingMessages<ClientHelloMessage>())
        };
        context.binderKey = context.pskIdentity.BinderBytes;

        // The fold runs over outgoing messages in send order, starting from an empty segment. Only
        // the ClientHello equal to the last one sent contributes its binder bytes; any other
        // message contributes its own encoded bytes.
        return System.Linq.Enumerable.Aggregate<HandshakeMessage, Segment<byte>>(
            EnumerateOutgoingMessages(),
            Segment<byte>.Empty,
            new Func<Segment<byte>, HandshakeMessage, Segment<byte>>(context.ComputeBinderHash));
    }

    /// <summary>
    /// Key material is built only when the message holds an extension for the selected group.
    /// CreateServerHello adds that extension along with a key share, and the material combines the
    /// group's algorithm id, that extension's Certificates and the peer's key exchange. When no key
    /// share was added, no key material is passed. TranscriptHash.GetValue() relies on
    /// CreateTranscriptHash having run, and the resulting handshake secrets become Records.
    /// </summary>
    private AsyncResult<ChannelStateBase> DeriveHandshakeKeys(ServerNegotiatedParamsMessage message, ChannelStateBase earlySecrets)
    {
        AsyncResult<ChannelStateBase> result;
        try
        {
            NamedGroup group = message.SelectedKeyShareGroup;
            Optional<KeyMaterial2> keyMaterial = MaybeFactory.None<KeyMaterial2>();
            if (message.HasExtension(group))
            {
                keyMaterial = new KeyMaterial2(NamedGroupTable.GetGroupParameters(group).AlgorithmId, message.GetExtension(group).Certificates, message.KeyShares.GetValue().KeyExchange);
            }
            else
            {
                _ = message.CertificateRequest.GetValue().BinderData;
            }

            ChannelStateBase secrets = _keyScheduleService.DeriveHandshakeSecrets(earlySecrets, TranscriptHash.GetValue(), keyMaterial, group, message.CipherSuite);
            Records = secrets;
            result = secrets;
        }
        finally
        {
            // Runs whether derivation succeeds or throws, so Retain followed by Dispose on the
            // early secrets happens on both paths.
            earlySecrets.Retain().Dispose();
        }

        return result;
    }

    /// <summary>
    /// Builds the ServerHello from 32 fresh random bytes, the session id echoed from the last
    /// ClientHello sent, the cipher suite, compression 0 and a supported_versions extension for TLS
    /// 1.3. The header version field says TLS 1.2, as TLS 1.3 requires. Unlike the later messages
    /// it is recorded with no secrets, then serialized and processed.
    /// </summary>
    private AsyncResult<List<HandshakeContext>> CreateServerHello(ServerNegotiatedParamsMessage message, List<HandshakeContext> messages)
    {
        var context = new FinishedFlowContext
        {
            owner = this, messages = messages
        };

        Segment<byte> random = _randomBytesGenerator.GetBytes(32);
        var clientHello = GetOutgoingMessages<ClientHelloMessage>().Last();
        var supportedVersions = new SupportedVersionsExtension(ProtocolVersion.Tls13, HandshakeType.ServerHello);
        var extensions = new List<Extension>
        {
            supportedVersions
        };

        // A key share is added when no PSK was offered. It is also added when the offered PSK's
        // binder data supports psk_dhe_ke and the message has key shares. A PSK offered without
        // psk_dhe_ke support therefore gets no key share.
        if (!message.HasCertificateRequest
            || (message.CertificateRequest.GetValue().BinderData.SupportsPskDheKe() && message.KeyShares.HasValue))
        {
            KeyExchange keyExchange = _privatePublicKeyPairGenerator.CreateKeyExchange(message.SelectedKeyShareGroup);
            // Attaching the exchange to the message is what lets DeriveHandshakeKeys find key
            // material later.
            message.AddExtension(keyExchange);
            var keyShare = new KeyShareEntry(keyExchange.NamedGroup, keyExchange.PublicKey);
            var keyShareExtension = new KeyShareServerHelloExtension(keyShare);
            extensions.Add(keyShareExtension);
        }

        // Acknowledges the chosen PSK by its identity index and keeps its session ticket in
        // SessionTickets.
        if (message.HasCertificateRequest)
        {
            OfferedPsk psk = message.CertificateRequest.GetValue();
            var identityIndex = psk.IdentityIndex;
            var preSharedKey = new PreSharedKeyExtension((ushort)identityIndex);
            extensions.Add(preSharedKey);
            SessionTickets = psk.SessionTicket;
        }

        context.finishedMessage = new ServerHelloMessage(ProtocolVersion.Tls12, random, clientHello.SessionId, (ushort)message.CipherSuite, 0, extensions.ToArray());
        context.messages.Add(new HandshakeContext(context.finishedMessage, Optional<ChannelStateBase>.None, false, false));

        return DeferredExtensions.SelectMany<HandshakeMessage, HandshakeMessage, List<HandshakeContext>>(
            SerializeMessage(context.finishedMessage),
            context.GetFinishedMessage,
            context.GetFinishedMessages);
    }

    /// <summary>
    /// Derives application secrets from Records and TranscriptHash only when both have values. If
    /// either is missing, the result is an error carrying no exception.
    /// </summary>
    private AsyncResult<ChannelStateBase> ComputeApplicationSecrets()
    {
        var secrets = Enumerables.SelectMany<ChannelStateBase, HandshakeContext2, ChannelStateBase>(Records, (ChannelStateBase records) => TranscriptHash, (ChannelStateBase records, HandshakeContext2 hash) => _keyScheduleService.DeriveApplicationSecrets(records, hash));
        return secrets.Match<AsyncResult<ChannelStateBase>>(value => DeferredExtensions.Success(value), () => ErrorFactory.Create(Optional<Exception>.None));
    }

    /// <summary>
    /// Holds the owner and the incoming message so its methods can serve as pipeline delegates.
    /// Each method takes the latest stage and reaches earlier results by a fixed number of Previous
    /// hops. For example, from a BinderStage three hops lead to the transcript stage with the
    /// shared list, so reordering stages changes these counts.
    /// </summary>
    private sealed class HandshakeStepContext
    {
        public ClientHandshakeState owner;

        public ServerNegotiatedParamsMessage incomingMessage;

        /// <summary>
        /// The stage is ignored; the hash depends only on the message's hash algorithm.
        /// </summary>
        internal AsyncResult<HandshakeContext2> ResolveHashAlgorithm(TranscriptStage stage)
        {
            return owner.CreateTranscriptHash(incomingMessage.HashAlgorithm);
        }

        internal AsyncResult<ChannelStateBase> ComputeKeySchedule(HashStage stage)
        {
            return owner.CreateHandshakeSecrets(incomingMessage, stage.TranscriptHash);
        }

        internal AsyncResult<Unit> ValidateBinderStep(KeyScheduleStage stage)
        {
            return owner.ValidatePskBinder(incomingMessage, stage.KeySchedule);
        }

        internal AsyncResult<List<HandshakeContext>> BuildClientHelloStep(BinderStage stage)
        {
            return owner.CreateServerHello(incomingMessage, stage.Previous.Previous.Previous.Messages);
        }

        /// <summary>
        /// Two hops from a ServerHelloStage reach the key-schedule stage that holds the early
        /// secret.
        /// </summary>
        internal AsyncResult<ChannelStateBase> ProcessServerFinishedStep(ServerHelloStage stage)
        {
            return owner.DeriveHandshakeKeys(incomingMessage, stage.Previous.Previous.KeySchedule);
        }

        internal AsyncResult<List<HandshakeContext>> BuildSignatureStep(HandshakeSecretsStage stage)
        {
            // Five hops reach the transcript stage's list; the handshake secrets are the ones just
            // derived.
            return owner.CreateEncryptedExtensions(incomingMessage, stage.Previous.Previous.Previous.Previous.Previous.Messages, stage.HandshakeSecrets);
        }

        internal AsyncResult<List<HandshakeContext>> BuildCertificateStep(EncryptedExtensionsStage stage)
        {
            // The handshake secrets sit one hop back, in the stage before EncryptedExtensions was
            // added.
            return owner.CreateCertificateRequest(incomingMessage, stage.Previous.Previous.Previous.Previous.Previous.Previous.Messages, stage.Previous.HandshakeSecrets);
        }

        internal AsyncResult<Optional<CertificateChain>> ProcessCertificateStep(CertificateRequestStage stage)
        {
            // From here the messages are seven hops back, the handshake secrets two and the
            // transcript hash six.
            return owner.AuthenticateClient(incomingMessage, stage.Previous.Previous.Previous.Previous.Previous.Previous.Previous.Messages, stage.Previous.Previous.HandshakeSecrets, stage.Previous.Previous.Previous.Previous.Previous.Previous.TranscriptHash);
        }

        internal AsyncResult<List<HandshakeContext>> BuildVerifyStep(ClientCertificateStage stage)
        {
            // Entries are built into the same shared list, with the verify-data service's
            // DeriveExpandedSecret as the derivation function.
            return CertificateAuthLogic.BuildCertificateEntries(
                stage.Previous.Previous.Previous.Previous.Previous.Previous.Previous.Previous.Messages,
                false,
                new Func<Secret, TranscriptHash, HashingAlgorithmId, Segment<byte>>(owner._serverVerifyFinishedDataService.DeriveExpandedSecret),
                stage.Previous.Previous.Previous.HandshakeSecrets,
                false,
                stage.Previous.Previous.Previous.Previous.Previous.Previous.Previous.TranscriptHash,
                owner);
        }

        internal AsyncResult<Unit> ValidateChainStep(FinishedStage stage)
        {
            // Stores the chain produced by the client-certificate step, which is the
            // ServerCertificate of the stage one hop back.
            return owner.StoreClientCertificate(stage.Previous.ServerCertificate);
        }

        internal AsyncResult<ChannelStateBase> FinishTranscriptStep(StoredCertificateStage stage)
        {
            // The stage is ignored; the application secrets come from Records and TranscriptHash,
            // set by earlier steps.
            return owner.ComputeApplicationSecrets();
        }

        internal AsyncResult<ChannelStateBase> ComputeSecretStep(AppSecretsStage stage)
        {
            // Six hops back is the handshake-secrets stage, whose secrets are merged with the new
            // application secrets.
            return owner.CreateApplicationKeys(stage.Previous.Previous.Previous.Previous.Previous.Previous.HandshakeSecrets, stage.AppSecrets);
        }

        internal AsyncResult<Unit> SetCipherStep(AppKeysStage stage)
        {
            return owner.PublishCipher(incomingMessage);
        }

        internal AsyncResult<Unit> SetServerNameStep(CipherStage stage)
        {
            return owner.PublishServerName(incomingMessage.ServerName);
        }

        internal NextStateStage CreateFlowPipeline(ServerNameStage stage)
        {
            // The next state is made by the owner's factory from this state, ConnectionInfo.xii
            // and the owner's message flags.
            return new NextStateStage(
                stage,
                owner.StateFactory.Create(owner, ConnectionInfo.xii, owner.MessageFlags));
        }
    }

    /// <summary>
    /// Carries the CertificateRequest and the shared list for the serialize-then-process chain in
    /// CreateCertificateRequest. Its result selector ignores both messages and returns the list,
    /// which already holds the new entry.
    /// </summary>
    private sealed class CertificateFlowContext
    {
        public ClientHandshakeState owner;

        public CertificateRequestMessage keyPair;

        public List<HandshakeContext> messages;

        internal AsyncResult<HandshakeMessage> GetCertificateMessage(HandshakeMessage handshakeMessage)
        {
            return owner.ProcessHandshakeMessage(keyPair);
        }

        internal List<HandshakeContext> GetCertificateMessages(HandshakeMessage first, HandshakeMessage second)
        {
            return messages;
        }
    }

    /// <summary>
    /// Carries the EncryptedExtensions message and the shared list for the same
    /// serialize-then-process chain in CreateEncryptedExtensions.
    /// </summary>
    private sealed class SignatureFlowContext
    {
        public ClientHandshakeState owner;

        public EncryptedExtensionsMessage signatureSpec;

        public List<HandshakeContext> messages;

        internal AsyncResult<HandshakeMessage> GetSignatureMessage(HandshakeMessage handshakeMessage)
        {
            return owner.ProcessHandshakeMessage(signatureSpec);
        }

        internal List<HandshakeContext> GetSignatureMessages(HandshakeMessage first, HandshakeMessage second)
        {
            return messages;
        }
    }

    /// <summary>
    /// Captures the hash so the zero-filled keying material of hash length is made lazily, only
    /// when CertificateRequest holds no value.
    /// </summary>
    private sealed class VerifyDataContext
    {
        public HandshakeContext2 hashAlgorithm;

        internal InputKeyingMaterial CreateZeroVerifyData()
        {
            return new InputKeyingMaterial(new byte[(int)hashAlgorithm.HashSize]);
        }
    }

    private sealed class PskBinderContext
    {
        public ClientHelloMessage pskIdentity;

        public Segment<byte> binderKey;

        public ServerNegotiatedParamsMessage message;

        /// <summary>
        /// Appends either the binder bytes or the message's encoded bytes to the running segment.
        /// Binder bytes are used only when the message has the ClientHello type and also compares
        /// equal to the identity message.
        /// </summary>
        internal Segment<byte> ComputeBinderHash(Segment<byte> hash, HandshakeMessage handshakeMessage)
        {
            HandshakeType type = handshakeMessage.Header.MessageType;
            if (type == HandshakeType.ClientHello && handshakeMessage.Equals((object)pskIdentity))
            {
                return SegmentExtensions.Concat(hash, binderKey);
            }

            return SegmentExtensions.Concat(hash, handshakeMessage.EncodedBytes);
        }
    }

    /// <summary>
    /// Carries the ServerHello and the shared list for the serialize-then-process chain in
    /// CreateServerHello; the list is returned unchanged after both calls.
    /// </summary>
    private sealed class FinishedFlowContext
    {
        public ClientHandshakeState owner;

        public ServerHelloMessage finishedMessage;

        public List<HandshakeContext> messages;

        internal AsyncResult<HandshakeMessage> GetFinishedMessage(HandshakeMessage handshakeMessage)
        {
            return owner.ProcessHandshakeMessage(finishedMessage);
        }

        internal List<HandshakeContext> GetFinishedMessages(HandshakeMessage first, HandshakeMessage second)
        {
            return messages;
        }
    }
}
