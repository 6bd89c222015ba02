/*
 * Runs the TLS 1.3 key schedule as a chain of steps: most public methods take the previous
 * HandshakeStateBase, derive secrets with the injected Deriver and a hash created for that call,
 * and return a new state. Early secrets come from a PSK or zeros, handshake secrets from a key
 * share or zeros, and the master secret from zeros again, with later Extracts salted by a derived
 * secret of the stage before. CreateState turns a client/server secret pair into keys, IVs and
 * transforms, oriented by the state's Channel (a ReadPhase) and staged by its Role (a
 * KeyScheduleStage).
 */
using System;
using Rebex.Security.Cryptography;

/// <summary>
/// TLS 1.3 key scheduler.
/// </summary>
/// <remarks>
/// In TLS 1.3, the traffic keys are not generated directly from the shared secret computed from
/// ephemeral keys' exchange; instead, the shared secret is fed to a key scheduler to derive the
/// handshake and application keys used during and after the handshake phase, respectively.
/// </remarks>
internal class KeySchedule : KeyScheduleService, IDisposable
{
  /// <summary>
  /// Algorithm name put in the HmacRequest that ExtractSharedSecret gives the key-share deriver, so
  /// the shared secret goes straight into an HMAC-based extract.
  /// </summary>
  private const string HmacName = "HMAC";
  private readonly AeadTransformProvider _aeadTransformProvider;
  /// <summary>
  /// Performs every Extract, DeriveSecret and ExpandLabel step; the class keeps no key material in
  /// its fields between calls.
  /// </summary>
  private readonly Deriver _deriver;
  private readonly HandshakeSecretDeriverProvider _handshakeSecretDeriverProvider;
  private readonly HashServiceProvider _hashServiceProvider;
  /// <summary>
  /// Set by Dispose; none of the providers above are disposed by this class.
  /// </summary>
  private bool _disposed;

  /// <summary>
  /// Initializes a new instance of <see cref="KeySchedule"/>.
  /// </summary>
  /// <param name="deriver">Secret deriver.</param>
  /// <param name="handshakeSecretDeriverProvider">Handshake secret deriver provider.</param>
  /// <param name="hashServiceProvider">Hash service provider.</param>
  /// <param name="aeadTransformProvider">AEAD transform provider.</param>
  public KeySchedule(
      Deriver deriver, HandshakeSecretDeriverProvider handshakeSecretDeriverProvider, HashServiceProvider hashServiceProvider, AeadTransformProvider aeadTransformProvider
      )
  {
    if (deriver == null) throw new ArgumentNullException(nameof(deriver));
    if (handshakeSecretDeriverProvider == null) throw new ArgumentNullException(nameof(handshakeSecretDeriverProvider));
    if (hashServiceProvider == null) throw new ArgumentNullException(nameof(hashServiceProvider));
    if (aeadTransformProvider == null) throw new ArgumentNullException(nameof(aeadTransformProvider));

    _deriver = deriver;
    _hashServiceProvider = hashServiceProvider;
    _handshakeSecretDeriverProvider = handshakeSecretDeriverProvider;
    _aeadTransformProvider = aeadTransformProvider;
  }

  /// <summary>
  /// Starts the schedule: Extract over a salt from PreBaseSecret.Create and the PSK gives the early
  /// base secret, from which the client early traffic secret (over the current transcript) and the
  /// binder secret (over the empty transcript) are derived. The result is at stage Early with no
  /// transforms and a default cipher suite. The hash is created from hashService.Algorithm and
  /// disposed when the method returns.
  /// </summary>
  public HandshakeStateBase CreateEarlySecrets(
      ReadPhase role, InputKeyingMaterial psk, IHashService hashService, RecordCounter counter = null
      )
  {
    ThrowIfDisposed();

    // The default ReadPhase is rejected; later steps orient transforms by whether this phase is
    // Header, so it has to be set here.
    if (role == default) throw new ArgumentException("role");
    if (!psk.IsValid) throw new ArgumentException("psk");
    if (hashService == null) throw new ArgumentNullException(nameof(hashService));

    using var hash = CreateHash(hashService);

    var preBaseSecret = PreBaseSecret.Create(hashService.Descriptor);
    // With no PSK bytes, a zero-filled buffer as long as the hash service's descriptor (32 bytes
    // for a descriptor of 32) becomes the keying material, so Extract always gets input.
    var keyingMaterial = psk.KeyBytes.IsEmpty
        ? new InputKeyingMaterial((DataBuffer<byte>)new byte[(int)hashService.Descriptor])
        : psk;

    var baseSecret = new BaseSecret(
        _deriver.Extract(new ExpandParameters(preBaseSecret, keyingMaterial, hashService.Descriptor, hash)),
        hash.ToDescriptor());
    var clientEarlyTrafficSecret = new ClientSecret(
        _deriver.DeriveSecret(new KeyDerivationInput((Secret)baseSecret, Tls13Labels.ClientEarlyTrafficSecret, hashService.Transcript, hash)),
        hash.ToDescriptor());
    // The descriptor comes from HashAlgorithmCache directly; hash.ToDescriptor() resolves to the
    // same call, so all three secrets share one size.
    var binderSecret = new BinderSecret(
        _deriver.DeriveSecret(new KeyDerivationInput((Secret)baseSecret, Tls13Labels.ResumptionBinderSecret, hashService.EmptyTranscript, hash)),
        HashAlgorithmCache.ToHashDescriptor(hash.Algorithm));
    // Here the fourth slot holds the binder secret; later steps read that slot as
    // HandshakeTrafficSecret and carry it forward until FinishKeySchedule clears it.
    var secrets = new HandshakeSecrets(baseSecret, clientEarlyTrafficSecret, default(ServerSecret), binderSecret, default(ResumptionSecret));

    return new HandshakeState(
        role,
        KeyScheduleStage.Early,
        Optional<HmacTransform>.None,
        Optional<AeadTransform>.None,
        secrets,
        hash.Algorithm,
        default(Tls13CipherSuite),
        counter
        ).CreateWrapper();
  }

  /// <summary>
  /// Needs an Application-stage state; derives the resumption master secret from the current
  /// BaseSecret over the current transcript and keeps transforms, suite and buffer as they were.
  /// </summary>
  public HandshakeStateBase AdvanceKeySchedule(HandshakeStateBase state, IHashService hashService)
  {
    ThrowIfDisposed();

    ValidateArguments(state, hashService);
    if (state.Role != KeyScheduleStage.Application) throw new ArgumentException("lastKeyScheduleResult");

    var secrets = state.Secrets;
    ResumptionSecret resumptionSecret;
    // The hash lives only for this derivation; the new state keeps just the old state's algorithm
    // id.
    using (var hash = CreateHash(state.HashAlgorithm))
    {
      resumptionSecret = new ResumptionSecret(
          _deriver.DeriveSecret(new KeyDerivationInput((Secret)secrets.BaseSecret, Tls13Labels.ResumptionMasterSecret, hashService.Transcript, hash)),
          hash.ToDescriptor());
    }

    // The fifth slot, read elsewhere as ExporterSecret, now holds the resumption secret in place
    // of what it held before.
    var updatedSecrets = new HandshakeSecrets(secrets.BaseSecret, secrets.ClientSecret, secrets.ServerSecret, secrets.HandshakeTrafficSecret, resumptionSecret);
    return new HandshakeState(
        state.Channel,
        KeyScheduleStage.Application,
        state.ClientSecret,
        state.ServerSecret,
        updatedSecrets,
        state.HashAlgorithm,
        state.Cipher,
        state.Buffer
        ).CreateWrapper();
  }

  /// <summary>
  /// This and DeriveFinishedSecrets both run DeriveHandshakeSecrets and differ only in stage:
  /// HandshakePending makes CreateState park one transform for FinishKeySchedule to install, while
  /// Handshake installs both at once.
  /// </summary>
  public HandshakeStateBase DeriveHandshakeTrafficSecrets(
      HandshakeStateBase state, IHashService hashService, Optional<EncodedPublicKey> keyShare, ExtensionKind? group, Tls13CipherSuite suite
      )
  {
    ThrowIfDisposed();

    return DeriveHandshakeSecrets(state, hashService, keyShare, group, suite, KeyScheduleStage.HandshakePending);
  }

  public HandshakeStateBase DeriveFinishedSecrets(
      HandshakeStateBase state, IHashService hashService, Optional<EncodedPublicKey> keyShare, ExtensionKind? group, Tls13CipherSuite suite
      )
  {
    ThrowIfDisposed();

    return DeriveHandshakeSecrets(state, hashService, keyShare, group, suite, KeyScheduleStage.Handshake);
  }

  /// <summary>
  /// Pairs a finished handshake state with an application state, both on the Body side: the result
  /// takes its encryptor slot from the application state and its decryptor slot from the handshake
  /// state, keeps the handshake secrets, and chains the application state so GetAppSecretsEncryptor
  /// can return it. The buffer's middle limit becomes the application buffer's Epoch. This
  /// HandshakeState is returned without CreateWrapper.
  /// </summary>
  public HandshakeStateBase DeriveApplicationSecrets(HandshakeStateBase handshakeSecrets, HandshakeStateBase appSecrets)
  {
    ThrowIfDisposed();

    if (handshakeSecrets == null) throw new ArgumentNullException(nameof(handshakeSecrets));
    if (appSecrets == null) throw new ArgumentNullException(nameof(appSecrets));
    if (handshakeSecrets.Role != KeyScheduleStage.Handshake || handshakeSecrets.Channel != ReadPhase.Body)
      throw new ArgumentException("handshakeSecrets");
    if (appSecrets.Role != KeyScheduleStage.Application || appSecrets.Channel != ReadPhase.Body)
      throw new ArgumentException("appSecrets");

    return new HandshakeState(
        handshakeSecrets.Channel,
        KeyScheduleStage.HandshakeWithApplication,
        appSecrets.ClientSecret,
        handshakeSecrets.ServerSecret,
        Optional<HmacTransform>.None,
        Optional<AeadTransform>.None,
        handshakeSecrets.Secrets,
        handshakeSecrets.HashAlgorithm,
        handshakeSecrets.Cipher,
        (Optional<HandshakeStateBase>)appSecrets,
        handshakeSecrets.Buffer.WithLimits(null, appSecrets.Buffer.Epoch, null)
        );
  }

  /// <summary>
  /// Completes a HandshakePending state by moving the parked transform into its active slot; a
  /// state already at Handshake comes back as is, so a second call changes nothing. For Header the
  /// encryptor was parked (ClientSecretBackup), for Body the decryptor (ServerSecretBackup),
  /// matching CreateState.
  /// </summary>
  public HandshakeStateBase FinishKeySchedule(HandshakeStateBase state)
  {
    if (state == null) throw new ArgumentNullException("lastKeyScheduleResult");
    if (state.Role != KeyScheduleStage.HandshakePending && state.Role != KeyScheduleStage.Handshake)
      throw new ArgumentException("lastKeyScheduleResult");
    if (state.Role == KeyScheduleStage.Handshake) return state;

    bool isHeaderPhase = state.Channel == ReadPhase.Header;
    var secrets = state.Secrets;

    return new HandshakeState(
        state.Channel,
        KeyScheduleStage.Handshake,
        isHeaderPhase ? state.ClientSecretBackup : state.ClientSecret,
        isHeaderPhase ? state.ServerSecret : state.ServerSecretBackup,
        new HandshakeSecrets(secrets.BaseSecret, secrets.ClientSecret, secrets.ServerSecret, default(BinderSecret), default(ResumptionSecret)),
        state.HashAlgorithm,
        state.Cipher,
        state.Buffer.Copy()
        ).CreateWrapper();
  }

  /// <summary>
  /// Moves to application secrets: a derived secret of the current BaseSecret salts an Extract over
  /// zero-filled keying material to give the master secret, from which client and server
  /// application traffic secrets are derived over the current transcript. CreateState installs both
  /// transforms, since the stage is Application.
  /// </summary>
  public HandshakeStateBase DeriveRecordKeys(HandshakeStateBase state, IHashService hashService)
  {
    ThrowIfDisposed();

    ValidateArguments(state, hashService);
    using var hash = CreateHash(state.HashAlgorithm);

    var preBaseSecret = DerivePreBaseSecret(state.Secrets.BaseSecret, hash, hashService);
    var masterSecret = new BaseSecret(
        _deriver.Extract(new ExpandParameters(
            preBaseSecret,
            new InputKeyingMaterial((DataBuffer<byte>)new byte[(int)hashService.Descriptor]),
            hashService.Descriptor,
            hash)),
        hash.ToDescriptor());

    return DeriveStageSecrets(new ExtendedKeyScheduleInput(
        state,
        KeyScheduleStage.Application,
        hashService,
        state.Cipher,
        masterSecret,
        hash,
        Tls13Labels.ClientApplicationTrafficSecret,
        Tls13Labels.ServerApplicationTrafficSecret));
  }

  /// <summary>
  /// Key update: each traffic secret is expanded with the update label, an empty context and the
  /// hash-size length (32 bytes for a 32-byte hash), then keys, IVs and both transforms are rebuilt
  /// from the new pair at stage Application while the base secret and other slots stay.
  /// </summary>
  public HandshakeStateBase DeriveTrafficSecrets(HandshakeStateBase state)
  {
    ThrowIfDisposed();

    var secrets = state.Secrets;
    using var hash = CreateHash(state.HashAlgorithm);

    var clientSecret = UpdateClientSecret(secrets.ClientSecret, hash);
    var serverSecret = UpdateServerSecret(secrets.ServerSecret, hash);

    return CreateState(
        new KeyScheduleInput(state, KeyScheduleStage.Application, state.Cipher, secrets.BaseSecret, hash),
        clientSecret,
        serverSecret);
  }

  /// <summary>
  /// Updates one direction only: the result takes the updated state's ClientSecret transform and
  /// client secret but keeps the old state's ServerSecret transform and server secret.
  /// DeriveTrafficSecrets still derives both sides.
  /// </summary>
  public HandshakeStateBase ChangeClientKeys(HandshakeStateBase state)
  {
    ThrowIfDisposed();

    var updated = DeriveTrafficSecrets(state);
    var result = new HandshakeState(
        updated.Channel,
        updated.Role,
        updated.ClientSecret,
        state.ServerSecret,
        Optional<HmacTransform>.None,
        Optional<AeadTransform>.None,
        new HandshakeSecrets(state.Secrets.BaseSecret, updated.Secrets.ClientSecret, state.Secrets.ServerSecret, state.Secrets.HandshakeTrafficSecret, state.Secrets.ExporterSecret),
        state.HashAlgorithm,
        state.Cipher,
        (Optional<HandshakeStateBase>)null,
        state.Buffer.AsReadSide()
        ).CreateWrapper();

    // Detaching runs only after the result has read its transforms from both states.
    state.DetachServerHandlers();
    updated.DetachClientHandlers();
    return result;
  }

  /// <summary>
  /// Mirror of ChangeClientKeys: keeps the old ClientSecret transform and client secret, takes the
  /// updated server side, and uses the buffer's write side instead of its read side.
  /// </summary>
  public HandshakeStateBase ChangeServerKeys(HandshakeStateBase state)
  {
    ThrowIfDisposed();

    var updated = DeriveTrafficSecrets(state);
    var result = new HandshakeState(
        updated.Channel,
        updated.Role,
        state.ClientSecret,
        updated.ServerSecret,
        Optional<HmacTransform>.None,
        Optional<AeadTransform>.None,
        new HandshakeSecrets(state.Secrets.BaseSecret, state.Secrets.ClientSecret, updated.Secrets.ServerSecret, state.Secrets.HandshakeTrafficSecret, state.Secrets.ExporterSecret),
        state.HashAlgorithm,
        state.Cipher,
        (Optional<HandshakeStateBase>)null,
        state.Buffer.AsWriteSide()
        ).CreateWrapper();

    state.DetachClientHandlers();
    updated.DetachServerHandlers();
    return result;
  }

  /// <summary>
  /// Returns the application state chained in by DeriveApplicationSecrets; the state must be at
  /// HandshakeWithApplication with a chained Application state, otherwise ArgumentException is
  /// thrown.
  /// </summary>
  public HandshakeStateBase GetAppSecretsEncryptor(HandshakeStateBase state)
  {
    ThrowIfDisposed();

    if (state == null) throw new ArgumentNullException("handshakeSecretsWithAppSecretsEncryptor");
    if (state.Role != KeyScheduleStage.HandshakeWithApplication
        || state.Chained.IsEmpty
        || state.Chained.GetValue().Role != KeyScheduleStage.Application)
      throw new ArgumentException("handshakeSecretsWithAppSecretsEncryptor");

    return state.Chained.GetValue();
  }

  /// <summary>
  /// Calling it more than once is harmless; only the flag changes, after which methods that call
  /// ThrowIfDisposed throw.
  /// </summary>
  public void Dispose()
  {
    if (_disposed) return;
    _disposed = true;
  }

  /// <summary>
  /// Throws an exception if this instance has been disposed.
  /// </summary>
  /// <exception cref="ObjectDisposedException"><see cref="IDisposable.Dispose"/> has been called.</exception>
  protected virtual void ThrowIfDisposed()
  {
    if (_disposed) ExceptionHelper.ThrowDisposed(GetType());
  }

  protected void DisposeResources(bool disposing)
  {
  }

  /// <summary>
  /// The new secret is ExpandLabel of the old one with the update label, empty context and
  /// hash-size length; UpdateServerSecret does the same for the server secret.
  /// </summary>
  private ClientSecret UpdateClientSecret(ClientSecret secret, HashProvider hash) =>
      new ClientSecret(
          _deriver.ExpandLabel(new KeyDerivationInput((Secret)secret, Tls13Labels.TrafficUpdateSecret, new HandshakeContext(DataBuffer<byte>.Empty), HashProvider.GetHashSize(hash.Algorithm).Value, hash)),
          hash.ToDescriptor());

  private ServerSecret UpdateServerSecret(ServerSecret secret, HashProvider hash) =>
      new ServerSecret(
          _deriver.ExpandLabel(new KeyDerivationInput((Secret)secret, Tls13Labels.TrafficUpdateSecret, new HandshakeContext(DataBuffer<byte>.Empty), HashProvider.GetHashSize(hash.Algorithm).Value, hash)),
          hash.ToDescriptor());

  private static void ValidateArguments(HandshakeStateBase state, IHashService hashService)
  {
    if (state == null) throw new ArgumentNullException("lastKeyScheduleResult");
    if (hashService == null) throw new ArgumentNullException(nameof(hashService));
  }

  /// <summary>
  /// Derives client and server traffic secrets from input.Key with the input's two labels over the
  /// same transcript, then passes both to CreateState; one descriptor serves both secrets.
  /// </summary>
  private HandshakeStateBase DeriveStageSecrets(ExtendedKeyScheduleInput input)
  {
    var descriptor = input.HashAlgorithmUsed.ToDescriptor();

    var clientSecret = new ClientSecret(
        _deriver.DeriveSecret(new KeyDerivationInput((Secret)input.Key, input.ClientLabel, input.Parameters.Transcript, input.HashAlgorithmUsed)),
        descriptor);
    var serverSecret = new ServerSecret(
        _deriver.DeriveSecret(new KeyDerivationInput((Secret)input.Key, input.ServerLabel, input.Parameters.Transcript, input.HashAlgorithmUsed)),
        descriptor);

    return CreateState(input, clientSecret, serverSecret);
  }

  /// <summary>
  /// Each secret is expanded into a key (length from the suite's key parameters) and an IV (length
  /// from the suite's IV descriptor). The Header phase encrypts with the client key and decrypts
  /// with the server key; the Body phase does the reverse.
  /// </summary>
  private HandshakeStateBase CreateState(KeyScheduleInput input, ClientSecret clientSecret, ServerSecret serverSecret)
  {
    var suite = input.Suite;
    var keyParameters = _aeadTransformProvider.GetKeyParameters(input.Suite);
    var hash = input.HashAlgorithmUsed;
    var clientKey = CreateClientKey(clientSecret, keyParameters, hash);
    var ivDescriptor = _aeadTransformProvider.GetIvDescriptor(suite);
    var clientIv = CreateClientIv(clientSecret, ivDescriptor, hash);
    var serverKey = CreateServerKey(serverSecret, keyParameters, hash);
    var serverIv = CreateServerIv(serverSecret, ivDescriptor, hash);

    var role = input.Secrets.Channel;
    bool isHeaderPhase = role == ReadPhase.Header;

    HmacTransform encryptor = isHeaderPhase
        ? CreateClientEncryptor(_aeadTransformProvider, suite, clientKey, clientIv)
        : CreateServerEncryptor(_aeadTransformProvider, suite, serverKey, serverIv);
    AeadTransform decryptor = isHeaderPhase
        ? CreateServerDecryptor(_aeadTransformProvider, suite, serverKey, serverIv)
        : CreateClientDecryptor(_aeadTransformProvider, suite, clientKey, clientIv);

    // At HandshakePending one transform goes to the backup slots instead of the active ones: the
    // encryptor for Header, the decryptor for Body. For example, Header at HandshakePending gives
    // an active decryptor and a parked encryptor; any other stage installs both.
    bool encryptorPending = isHeaderPhase && input.Stage == KeyScheduleStage.HandshakePending;
    bool decryptorPending = !isHeaderPhase && input.Stage == KeyScheduleStage.HandshakePending;
    // input.Key becomes the new base secret; the fourth and fifth slots come from the incoming
    // state, and the buffer limits are reset with WithLimits(0, 0, null).
    var secrets = input.Secrets.Secrets;

    return new HandshakeState(
        role,
        input.Stage,
        encryptorPending ? Optional<HmacTransform>.None : ListFactory.Some<HmacTransform>(encryptor),
        decryptorPending ? Optional<AeadTransform>.None : ListFactory.Some<AeadTransform>(decryptor),
        encryptorPending ? ListFactory.Some<HmacTransform>(encryptor) : Optional<HmacTransform>.None,
        decryptorPending ? ListFactory.Some<AeadTransform>(decryptor) : Optional<AeadTransform>.None,
        new HandshakeSecrets(input.Key, clientSecret, serverSecret, secrets.HandshakeTrafficSecret, secrets.ExporterSecret),
        hash.Algorithm,
        input.Suite,
        (Optional<HandshakeStateBase>)null,
        input.Secrets.Buffer.WithLimits(0ul, 0ul, null)
        ).CreateWrapper();
  }

  /// <summary>
  /// Each of the four builders below creates a builder from the suite and key, sets the IV on it
  /// and returns it as the transform; _aeadTransformProvider is passed as every factory type.
  /// </summary>
  private static AeadTransform CreateServerDecryptor(AeadFactory factory, Tls13CipherSuite suite, DhKeyMaterial key, EcKeyMaterial iv)
  {
    AeadTransformBuilder builder = factory.CreateDecryptor(suite, key);
    builder.SetIv(iv);
    return builder;
  }

  private static AeadTransform CreateClientDecryptor(KeyInfoFactory2 factory, Tls13CipherSuite suite, AeadKeyContext key, ExpandKeyInfo iv)
  {
    KeyInfoBuilder builder = factory.CreateDecryptor(suite, key);
    builder.SetIv(iv);
    return builder;
  }

  private static HmacTransform CreateServerEncryptor(HmacFactory factory, Tls13CipherSuite suite, DhKeyMaterial key, EcKeyMaterial iv)
  {
    HmacBuilder builder = factory.CreateEncryptor(suite, key);
    builder.SetIv(iv);
    return builder;
  }

  private static HmacTransform CreateClientEncryptor(HmacKeyFactory factory, Tls13CipherSuite suite, AeadKeyContext key, ExpandKeyInfo iv)
  {
    HmacKeyInfoBuilder builder = factory.CreateEncryptor(suite, key);
    builder.SetIv(iv);
    return builder;
  }

  private EcKeyMaterial CreateServerIv(ServerSecret secret, KeyDescriptor descriptor, HashProvider hash) =>
      new EcKeyMaterial(ExpandIv((Secret)secret, hash, descriptor), descriptor);

  private ExpandKeyInfo CreateClientIv(ClientSecret secret, KeyDescriptor descriptor, HashProvider hash) =>
      new ExpandKeyInfo(ExpandIv((Secret)secret, hash, descriptor), descriptor);

  private DhKeyMaterial CreateServerKey(ServerSecret secret, DhParameters parameters, HashProvider hash) =>
      new DhKeyMaterial(ExpandKey((Secret)secret, hash, parameters), parameters);

  private AeadKeyContext CreateClientKey(ClientSecret secret, DhParameters parameters, HashProvider hash) =>
      new AeadKeyContext(ExpandKey((Secret)secret, hash, parameters), parameters);

  /// <summary>
  /// IVs and keys are ExpandLabel of the traffic secret with the IV or key label and empty context;
  /// the IV length is the descriptor cast to int, the key length is parameters.KeyLength, e.g. 16
  /// bytes when KeyLength is 16.
  /// </summary>
  private DataBuffer<byte> ExpandIv(Secret secret, HashProvider hash, KeyDescriptor descriptor) =>
      (DataBuffer<byte>)_deriver.ExpandLabel(new KeyDerivationInput(secret, Tls13Labels.IvSecret, new HandshakeContext(DataBuffer<byte>.Empty), (int)descriptor, hash));

  private DataBuffer<byte> ExpandKey(Secret secret, HashProvider hash, DhParameters parameters) =>
      (DataBuffer<byte>)_deriver.ExpandLabel(new KeyDerivationInput(secret, Tls13Labels.KeySecret, new HandshakeContext(DataBuffer<byte>.Empty), parameters.KeyLength, hash));

  /// <summary>
  /// Each call creates a new HashProvider; every caller holds it in a using so it is disposed when
  /// its derivation ends.
  /// </summary>
  private HashProvider CreateHash(IHashService hashService) => CreateHash(hashService.Algorithm);

  private HashProvider CreateHash(HashingAlgorithmId algorithm) => _hashServiceProvider.Create(algorithm);

  /// <summary>
  /// Derive-Secret of the current base secret with the derived label over the empty transcript; the
  /// result salts the next Extract, linking each stage to the one before.
  /// </summary>
  private PreBaseSecret DerivePreBaseSecret(BaseSecret baseSecret, HashProvider hash, IHashService hashService) =>
      new PreBaseSecret(
          _deriver.DeriveSecret(new KeyDerivationInput((Secret)baseSecret, Tls13Labels.DerivedSecret, hashService.EmptyTranscript, hash)),
          hash.ToDescriptor());

  /// <summary>
  /// Used when no key share is given: Extract over zero-filled keying material of descriptor
  /// length, salted with the pre-base secret.
  /// </summary>
  private Secret ExtractZeroSecret(IHashService hashService, PreBaseSecret preBaseSecret, HashProvider hash) =>
      (Secret)_deriver.Extract(new ExpandParameters(
          preBaseSecret,
          new InputKeyingMaterial((DataBuffer<byte>)new byte[(int)hashService.Descriptor]),
          hashService.Descriptor,
          hash));

  /// <summary>
  /// Creates a deriver for the group and the key share's parameters, disposed on return, which
  /// computes the shared secret from the key share's public key and runs HMAC keyed with the
  /// pre-base secret bytes in one call.
  /// </summary>
  private Secret ExtractSharedSecret(IHashService hashService, EncodedPublicKey keyShare, ExtensionKind group, PreBaseSecret preBaseSecret)
  {
    using var deriver = _handshakeSecretDeriverProvider.Create(group, keyShare.Parameters.GetValue());
    return deriver.Derive(keyShare.PublicKey, new HmacRequest
    {
      HashAlgorithm = hashService.Algorithm,
      Key = preBaseSecret.SecretBytes.ToArray(),
      AlgorithmName = HmacName
    });
  }

  /// <summary>
  /// keyShare picks the input: with a key share the shared secret is extracted and group is read,
  /// without one zeros are extracted and group is not read. The hash here comes from
  /// hashService.Algorithm, not from the state.
  /// </summary>
  private HandshakeStateBase DeriveHandshakeSecrets(
      HandshakeStateBase state, IHashService hashService, Optional<EncodedPublicKey> keyShare, ExtensionKind? group, Tls13CipherSuite suite, KeyScheduleStage stage
      )
  {
    ValidateArguments(state, hashService);
    using var hash = CreateHash(hashService);

    var secrets = state.Secrets;
    var preBaseSecret = DerivePreBaseSecret(secrets.BaseSecret, hash, hashService);
    var handshakeSecret = new BaseSecret(
        (PseudoRandomKey)keyShare.Match<Secret>(
            key => ExtractSharedSecret(hashService, key, group.Value, preBaseSecret),
            () => ExtractZeroSecret(hashService, preBaseSecret, hash)),
        hash.ToDescriptor());

    return DeriveStageSecrets(new ExtendedKeyScheduleInput(
        state,
        stage,
        hashService,
        suite,
        handshakeSecret,
        hash,
        Tls13Labels.ClientHandshakeTrafficSecret,
        Tls13Labels.ServerHandshakeTrafficSecret));
  }

  /// <summary>
  /// Bundle of what CreateState needs: incoming state, target stage, suite, new base secret and the
  /// live hash; properties are set only in the constructor.
  /// </summary>
  private class KeyScheduleInput
  {
    public KeyScheduleInput(HandshakeStateBase secrets, KeyScheduleStage stage, Tls13CipherSuite suite, BaseSecret key, HashProvider hashAlgorithmUsed)
    {
      Secrets = secrets;
      Stage = stage;
      Suite = suite;
      Key = key;
      HashAlgorithmUsed = hashAlgorithmUsed;
    }

    public HandshakeStateBase Secrets { get; private set; }

    public KeyScheduleStage Stage { get; private set; }

    public Tls13CipherSuite Suite { get; private set; }

    public BaseSecret Key { get; private set; }

    public HashProvider HashAlgorithmUsed { get; private set; }
  }

  /// <summary>
  /// Adds the transcript source and client/server labels that DeriveStageSecrets uses;
  /// DeriveTrafficSecrets passes the base type because it expands existing secrets instead.
  /// </summary>
  private class ExtendedKeyScheduleInput : KeyScheduleInput
  {
    public ExtendedKeyScheduleInput(
        HandshakeStateBase secrets, KeyScheduleStage stage, IHashService parameters, Tls13CipherSuite suite, BaseSecret key, HashProvider hashAlgorithmUsed, HkdfLabel clientLabel, HkdfLabel serverLabel
        ) : base(secrets, stage, suite, key, hashAlgorithmUsed)
    {
      Parameters = parameters;
      ClientLabel = clientLabel;
      ServerLabel = serverLabel;
    }

    public IHashService Parameters { get; private set; }

    public HkdfLabel ClientLabel { get; private set; }

    public HkdfLabel ServerLabel { get; private set; }
  }
}
