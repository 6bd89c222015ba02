/*
 * Runs a staged key schedule over channel states. An early secret is extracted from a pre-shared
 * key or zeros. Each later base secret is extracted with a salt derived from the previous one, and
 * labelled client and server traffic secrets come from it and the transcript hash. Those secrets
 * expand into write keys and IVs that initialise the encryptor and decryptor stored in a new
 * ChannelStateBase. Each public step takes the previous state and returns a new one, and several
 * check HandshakeState to keep the stages in order.
 */
using System;
using Rebex.Security.Cryptography;

internal class TlsKeySchedule : IKeyScheduleService, IDisposable
{
	#region フィールド

	/// <summary>
	/// Passed as the MAC algorithm name when a key agreement derives the handshake base secret in
	/// ComputeSharedSecret.
	/// </summary>
	private const string LogTagHmac = "HMAC";
	/// <summary>
	/// Supplies key settings and IV length per cipher suite, and is the factory for every encryptor
	/// and decryptor that CreateChannelState builds.
	/// </summary>
	readonly LogWriter _aeadTransformProvider;
	/// <summary>
	/// Performs every Extract, DeriveSecret and ExpandLabel step; this class only chooses the
	/// inputs, labels and output lengths.
	/// </summary>
	readonly Clock _handshakeSecretDeriverProvider;
	readonly X509SignerProvider _signerProvider;
	/// <summary>
	/// Creates a new HashProvider on each call; every method that obtains one disposes it in a
	/// finally block.
	/// </summary>
	readonly IHashServiceProvider _hashServiceProvider;
	bool _disposed;

	#endregion

	#region コンストラクタ

	public TlsKeySchedule(
		Clock deriver, X509SignerProvider signerProvider,
		IHashServiceProvider hashServiceProvider, LogWriter aeadTransformProvider)
	{
		if (deriver == null)
			throw new ArgumentNullException(nameof(deriver));

		if (signerProvider == null)
			throw new ArgumentNullException("handshakeSecretDeriverProvider");

		if (hashServiceProvider == null)
			throw new ArgumentNullException(nameof(hashServiceProvider));

		if (aeadTransformProvider == null)
			throw new ArgumentNullException(nameof(aeadTransformProvider));

		_handshakeSecretDeriverProvider = deriver;
		_signerProvider = signerProvider;
		_hashServiceProvider = hashServiceProvider;
		_aeadTransformProvider = aeadTransformProvider;
	}

	#endregion

	#region メソッド

	/// <summary>
	/// Starts the schedule by extracting the early secret. From it, the client early traffic secret
	/// is derived over the transcript hash and the binder secret over EmptyHash. The Early state
	/// has no cipher objects, no server or resumption secret, and a default cipher suite. It keeps
	/// only the algorithm id, so disposing the provider afterwards does not affect it.
	/// </summary>
	public ChannelStateBase DeriveHandshakeSecrets(
		AlertLevel role, InputKeyingMaterial psk, HandshakeContext2 hashService, RecordCounter2 recordCounter = null)
	{
		ThrowIfDisposed();

		// A default role is rejected, because CreateChannelState later compares the role with
		// Client to choose which side's keys encrypt.
		if (role == default(AlertLevel))
			throw new ArgumentException(nameof(role));

		if (!psk.IsKeyMaterialValid)
			throw new ArgumentException(nameof(psk));

		if (hashService == null)
			throw new ArgumentNullException(nameof(hashService));

		HashProvider algorithm = GetHashAlgorithm(hashService);

		try
		{
			PreBaseSecret salt = PreBaseSecret.Create(hashService.HashSize);

			// Without PSK bytes the extract input is HashSize zero bytes, e.g. 32 zeros for a
			// 32-byte hash.
			InputKeyingMaterial keyingMaterial = psk.KeyMaterial.IsEmpty
				? new InputKeyingMaterial((Segment<byte>)new byte[(int)hashService.HashSize])
				: psk;

			BaseSecret earlySecret = new BaseSecret(
				_handshakeSecretDeriverProvider.Extract(
					new ExpandParameters(salt, keyingMaterial, hashService.HashSize, algorithm)),
				algorithm.ToHashingSettings());

			ClientSecret clientEarlySecret = new ClientSecret(
				_handshakeSecretDeriverProvider.DeriveSecret(
					new CipherParameters3(
						(Secret)earlySecret, Tls13Constants.ClientEarlyTrafficLabel, hashService.TranscriptHash, algorithm)),
				algorithm.ToHashingSettings());

			BinderSecret binder = new BinderSecret(
				_handshakeSecretDeriverProvider.DeriveSecret(
					new CipherParameters3(
						(Secret)earlySecret, Tls13Constants.ResumptionBinderLabel, hashService.EmptyHash, algorithm)),
				algorithm.AlgorithmId.ToHashSettings());

			KeySet keys = new KeySet(earlySecret, clientEarlySecret, default(ServerSecret), binder, default(ResumptionSecret));

			return new ChannelState(
				role, HandshakeContext3.Early,
				Optional<CipherParameters2>.None, Optional<RecordCipherContext>.None,
				keys, algorithm.AlgorithmId, default(CipherSuite), recordCounter).CreateWrapper();
		}
		finally
		{
			if (algorithm != null)
				((IDisposable)algorithm).Dispose();
		}
	}

	/// <summary>
	/// Adds a resumption secret to an Application state. It is derived from the stored base secret
	/// with the resumption label over the current transcript hash, and it replaces only the last
	/// key set entry. Slots, hash id, peer info and random source carry over.
	/// </summary>
	public ChannelStateBase DeriveTrafficSecrets(ChannelStateBase lastKeyScheduleResult, HandshakeContext2 hashService)
	{
		ThrowIfDisposed();

		ValidateArguments(lastKeyScheduleResult, hashService);

		if (lastKeyScheduleResult.HandshakeState != HandshakeContext3.Application)
			throw new ArgumentException(nameof(lastKeyScheduleResult));

		KeySet keys = lastKeyScheduleResult.Keys;
		ResumptionSecret resumptionSecret;

		HashProvider algorithm = GetHashAlgorithm(lastKeyScheduleResult.HashAlgorithm);

		try
		{
			resumptionSecret = new ResumptionSecret(
				_handshakeSecretDeriverProvider.DeriveSecret(
					new CipherParameters3(
						(Secret)keys.BaseSecret, Tls13Constants.ResumptionMasterLabel, hashService.TranscriptHash, algorithm)),
				algorithm.ToHashingSettings());
		}
		finally
		{
			if (algorithm != null)
				((IDisposable)algorithm).Dispose();
		}

		KeySet updatedKeys = new KeySet(keys.BaseSecret, keys.ClientSecret, keys.ServerSecret, keys.PrivateKey, resumptionSecret);

		return new ChannelState(
			lastKeyScheduleResult.Settings, HandshakeContext3.Application,
			lastKeyScheduleResult.ReceiveSlot, lastKeyScheduleResult.SendSlot,
			updatedKeys, lastKeyScheduleResult.HashAlgorithm, lastKeyScheduleResult.PeerInfo,
			lastKeyScheduleResult.RandomSource).CreateWrapper();
	}

	/// <summary>
	/// Client handshake step: the same derivation as DeriveServerSecrets, but with stage
	/// HandshakePending. In that stage CreateChannelState parks the client encryptor or the server
	/// decryptor in pending positions until UpdateTrafficKeys builds the Handshake state.
	/// </summary>
	public ChannelStateBase DeriveClientSecrets(
		ChannelStateBase lastKeyScheduleResult, HandshakeContext2 hashService, Optional<KeyMaterial2> keyMaterial,
		NamedGroup? namedGroup, CipherSuite cipherSuite)
	{
		ThrowIfDisposed();

		return DeriveHandshakeTrafficSecrets(
			lastKeyScheduleResult, hashService, keyMaterial, namedGroup, cipherSuite, HandshakeContext3.HandshakePending);
	}

	/// <summary>
	/// Same handshake derivation with stage Handshake, so both cipher objects are active at once.
	/// </summary>
	public ChannelStateBase DeriveServerSecrets(
		ChannelStateBase lastKeyScheduleResult, HandshakeContext2 hashService, Optional<KeyMaterial2> keyMaterial,
		NamedGroup? namedGroup, CipherSuite cipherSuite)
	{
		ThrowIfDisposed();

		return DeriveHandshakeTrafficSecrets(
			lastKeyScheduleResult, hashService, keyMaterial, namedGroup, cipherSuite, HandshakeContext3.Handshake);
	}

	/// <summary>
	/// Combines a server's Handshake state with its Application state. The result takes its receive
	/// slot from the application state and its send slot, keys and hash id from the handshake
	/// state. It keeps the application state as Parent for ResolveAppSecrets, and sets the second
	/// random-source counter to the application state's WriteCount.
	/// </summary>
	public ChannelStateBase MergeSecrets(ChannelStateBase handshakeSecrets, ChannelStateBase appSecrets)
	{
		ThrowIfDisposed();

		if (handshakeSecrets == null)
			throw new ArgumentNullException(nameof(handshakeSecrets));

		if (appSecrets == null)
			throw new ArgumentNullException(nameof(appSecrets));

		if ((handshakeSecrets.HandshakeState != HandshakeContext3.Handshake)
				|| (handshakeSecrets.Settings != AlertLevel.Server))
			throw new ArgumentException(nameof(handshakeSecrets));

		if ((appSecrets.HandshakeState != HandshakeContext3.Application)
				|| (appSecrets.Settings != AlertLevel.Server))
			throw new ArgumentException(nameof(appSecrets));

		return new ChannelState(
			handshakeSecrets.Settings, HandshakeContext3.Combined,
			appSecrets.ReceiveSlot, handshakeSecrets.SendSlot,
			Optional<CipherParameters2>.None, Optional<RecordCipherContext>.None,
			handshakeSecrets.Keys, handshakeSecrets.HashAlgorithm, handshakeSecrets.PeerInfo,
			(Optional<ChannelStateBase>)appSecrets,
			handshakeSecrets.RandomSource.WithCounters(null, appSecrets.RandomSource.WriteCount, null));
	}

	/// <summary>
	/// Turns a HandshakePending state into a Handshake state; a Handshake input is returned as is,
	/// so repeating the call is harmless. A client takes the pending receive slot and keeps its
	/// send slot, while a server keeps its receive slot and takes the pending send slot. Binder and
	/// resumption entries are cleared and the random source is cloned.
	/// </summary>
	public ChannelStateBase UpdateTrafficKeys(ChannelStateBase lastKeyScheduleResult)
	{
		if (lastKeyScheduleResult == null)
			throw new ArgumentNullException(nameof(lastKeyScheduleResult));

		if ((lastKeyScheduleResult.HandshakeState != HandshakeContext3.HandshakePending)
				&& (lastKeyScheduleResult.HandshakeState != HandshakeContext3.Handshake))
			throw new ArgumentException(nameof(lastKeyScheduleResult));

		if (lastKeyScheduleResult.HandshakeState == HandshakeContext3.Handshake)
			return lastKeyScheduleResult;

		bool isClient = lastKeyScheduleResult.Settings == AlertLevel.Client;
		KeySet keys = lastKeyScheduleResult.Keys;

		return new ChannelState(
			lastKeyScheduleResult.Settings, HandshakeContext3.Handshake,
			isClient ? lastKeyScheduleResult.PendingReceiveSlot : lastKeyScheduleResult.ReceiveSlot,
			isClient ? lastKeyScheduleResult.SendSlot : lastKeyScheduleResult.PendingSendSlot,
			new KeySet(keys.BaseSecret, keys.ClientSecret, keys.ServerSecret, default(BinderSecret), default(ResumptionSecret)),
			lastKeyScheduleResult.HashAlgorithm, lastKeyScheduleResult.PeerInfo,
			lastKeyScheduleResult.RandomSource.Clone()).CreateWrapper();
	}

	/// <summary>
	/// Produces an Application state. The previous base secret yields a salt, and a master secret
	/// is extracted from that salt and HashSize zero bytes. Client and server application traffic
	/// secrets are then derived from it over the transcript hash, with the cipher suite taken from
	/// the previous state's PeerInfo.
	/// </summary>
	public ChannelStateBase DeriveEarlySecrets(ChannelStateBase lastKeyScheduleResult, HandshakeContext2 hashService)
	{
		ThrowIfDisposed();

		ValidateArguments(lastKeyScheduleResult, hashService);

		HashProvider algorithm = GetHashAlgorithm(lastKeyScheduleResult.HashAlgorithm);

		try
		{
			PreBaseSecret derivedSecret = DerivePreBaseSecret(lastKeyScheduleResult.Keys.BaseSecret, algorithm, hashService);

			BaseSecret masterSecret = new BaseSecret(
				_handshakeSecretDeriverProvider.Extract(
					new ExpandParameters(
						derivedSecret,
						new InputKeyingMaterial((Segment<byte>)new byte[(int)hashService.HashSize]),
						hashService.HashSize, algorithm)),
				algorithm.ToHashingSettings());

			return DeriveTrafficState(
				new ExtendedKeyScheduleState(
					lastKeyScheduleResult, HandshakeContext3.Application, hashService, lastKeyScheduleResult.PeerInfo,
					masterSecret, algorithm,
					Tls13Constants.ClientApplicationTrafficLabel, Tls13Constants.ServerApplicationTrafficLabel));
		}
		finally
		{
			if (algorithm != null)
				((IDisposable)algorithm).Dispose();
		}
	}

	/// <summary>
	/// Key update for both traffic secrets: each is expanded with the traffic-update label into a
	/// new secret. CreateChannelState then builds fresh keys, IVs and cipher objects in the
	/// Application stage, restarting the counters, while the base secret stays the same.
	/// </summary>
	public ChannelStateBase DeriveFinalSecrets(ChannelStateBase lastKeyScheduleResult)
	{
		ThrowIfDisposed();

		KeySet keys = lastKeyScheduleResult.Keys;
		HashProvider algorithm = GetHashAlgorithm(lastKeyScheduleResult.HashAlgorithm);

		try
		{
			ClientSecret clientSecret = UpdateClientSecret(keys.ClientSecret, algorithm);
			ServerSecret serverSecret = UpdateServerSecret(keys.ServerSecret, algorithm);

			return CreateChannelState(
				new KeyScheduleState(
					lastKeyScheduleResult, HandshakeContext3.Application, lastKeyScheduleResult.PeerInfo,
					keys.BaseSecret, algorithm),
				clientSecret, serverSecret);
		}
		finally
		{
			if (algorithm != null)
				((IDisposable)algorithm).Dispose();
		}
	}

	/// <summary>
	/// Applies the update to one half only. The result takes its receive slot from the updated
	/// state, keeps the old send slot, stores the updated client secret beside the old server
	/// secret, and uses a read-split random source. Only after the result is built are the old
	/// state marked send-complete and the updated one receive-complete.
	/// </summary>
	public ChannelStateBase DeriveExporterSecrets(ChannelStateBase lastKeyScheduleResult)
	{
		ThrowIfDisposed();

		ChannelStateBase finalSecrets = DeriveFinalSecrets(lastKeyScheduleResult);
		KeySet keys = lastKeyScheduleResult.Keys;

		ChannelStateBase result = new ChannelState(
			finalSecrets.Settings, finalSecrets.HandshakeState,
			finalSecrets.ReceiveSlot, lastKeyScheduleResult.SendSlot,
			Optional<CipherParameters2>.None, Optional<RecordCipherContext>.None,
			new KeySet(keys.BaseSecret, finalSecrets.Keys.ClientSecret, keys.ServerSecret, keys.PrivateKey, keys.PublicKey),
			lastKeyScheduleResult.HashAlgorithm, lastKeyScheduleResult.PeerInfo,
			(Optional<ChannelStateBase>)null, lastKeyScheduleResult.RandomSource.SplitRead()).CreateWrapper();

		lastKeyScheduleResult.MarkSendComplete();
		finalSecrets.MarkReceiveComplete();

		return result;
	}

	/// <summary>
	/// Mirror of DeriveExporterSecrets for the other half: old receive slot, updated send slot,
	/// updated server secret and a write-split random source. Afterwards the old state is marked
	/// receive-complete and the updated one send-complete.
	/// </summary>
	public ChannelStateBase DeriveResumptionSecrets(ChannelStateBase lastKeyScheduleResult)
	{
		ThrowIfDisposed();

		ChannelStateBase finalSecrets = DeriveFinalSecrets(lastKeyScheduleResult);
		KeySet keys = lastKeyScheduleResult.Keys;

		ChannelStateBase result = new ChannelState(
			finalSecrets.Settings, finalSecrets.HandshakeState,
			lastKeyScheduleResult.ReceiveSlot, finalSecrets.SendSlot,
			Optional<CipherParameters2>.None, Optional<RecordCipherContext>.None,
			new KeySet(keys.BaseSecret, keys.ClientSecret, finalSecrets.Keys.ServerSecret, keys.PrivateKey, keys.PublicKey),
			lastKeyScheduleResult.HashAlgorithm, lastKeyScheduleResult.PeerInfo,
			(Optional<ChannelStateBase>)null, lastKeyScheduleResult.RandomSource.SplitWrite()).CreateWrapper();

		lastKeyScheduleResult.MarkReceiveComplete();
		finalSecrets.MarkSendComplete();

		return result;
	}

	/// <summary>
	/// Returns the application state that MergeSecrets stored as Parent. The input must be
	/// Combined, with a Parent present and in the Application stage.
	/// </summary>
	public ChannelStateBase ResolveAppSecrets(ChannelStateBase handshakeSecretsWithAppSecretsEncryptor)
	{
		ThrowIfDisposed();

		if (handshakeSecretsWithAppSecretsEncryptor == null)
			throw new ArgumentNullException(nameof(handshakeSecretsWithAppSecretsEncryptor));

		if ((handshakeSecretsWithAppSecretsEncryptor.HandshakeState != HandshakeContext3.Combined)
				|| handshakeSecretsWithAppSecretsEncryptor.Parent.IsNone
				|| (handshakeSecretsWithAppSecretsEncryptor.Parent.GetValue().HandshakeState != HandshakeContext3.Application))
			throw new ArgumentException(nameof(handshakeSecretsWithAppSecretsEncryptor));

		return handshakeSecretsWithAppSecretsEncryptor.Parent.GetValue();
	}

	#endregion

	#region IDisposable

	/// <summary>
	/// Only sets the flag; the injected providers are not disposed, and repeated calls do nothing.
	/// </summary>
	public void Dispose()
	{
		if (_disposed)
			return;

		_disposed = true;
	}

	protected virtual void ThrowIfDisposed()
	{
		if (_disposed)
			ThrowHelper.ThrowObjectDisposed(GetType());
	}

	protected void OnDisposing(bool disposing)
	{
	}
	#endregion

	/// <summary>
	/// Both update helpers expand the secret with the traffic-update label and an empty context to
	/// the digest length, e.g. 48 bytes for a 48-byte digest; only the wrapper type differs.
	/// </summary>
	private ClientSecret UpdateClientSecret(ClientSecret secret, HashProvider algorithm)
		=> new ClientSecret(
			_handshakeSecretDeriverProvider.ExpandLabel(
				new CipherParameters3(
					(Secret)secret, Tls13Constants.TrafficUpdateLabel, new ValidatedBytes(Segment<byte>.Empty),
					HashProvider.GetDigestLength(algorithm.AlgorithmId).Value, algorithm)),
			algorithm.ToHashingSettings());

	private ServerSecret UpdateServerSecret(ServerSecret secret, HashProvider algorithm)
		=> new ServerSecret(
			_handshakeSecretDeriverProvider.ExpandLabel(
				new CipherParameters3(
					(Secret)secret, Tls13Constants.TrafficUpdateLabel, new ValidatedBytes(Segment<byte>.Empty),
					HashProvider.GetDigestLength(algorithm.AlgorithmId).Value, algorithm)),
			algorithm.ToHashingSettings());

	private static void ValidateArguments(ChannelStateBase lastKeyScheduleResult, HandshakeContext2 hashService)
	{
		if (lastKeyScheduleResult == null)
			throw new ArgumentNullException(nameof(lastKeyScheduleResult));

		if (hashService == null)
			throw new ArgumentNullException(nameof(hashService));
	}

	/// <summary>
	/// Both traffic secrets come from the same base secret and transcript hash and differ only by
	/// the client and server labels held in the state.
	/// </summary>
	private ChannelStateBase DeriveTrafficState(ExtendedKeyScheduleState state)
	{
		HashAlgorithm2 hashSettings = state.HashingAlgorithm.ToHashingSettings();

		ClientSecret clientSecret = new ClientSecret(
			_handshakeSecretDeriverProvider.DeriveSecret(
				new CipherParameters3(
					(Secret)state.Secret, state.ClientLabel, state.ScheduleParameters.TranscriptHash, state.HashingAlgorithm)),
			hashSettings);

		ServerSecret serverSecret = new ServerSecret(
			_handshakeSecretDeriverProvider.DeriveSecret(
				new CipherParameters3(
					(Secret)state.Secret, state.ServerLabel, state.ScheduleParameters.TranscriptHash, state.HashingAlgorithm)),
			hashSettings);

		return CreateChannelState(state, clientSecret, serverSecret);
	}

	/// <summary>
	/// Expands each side's traffic secret into a write key of the suite's key length and an IV of
	/// its IV length. Cipher objects are then built by role: a client encrypts with client keys and
	/// decrypts with server keys, and a server does the reverse. The key set keeps the previous
	/// state's last two entries.
	/// </summary>
	private ChannelStateBase CreateChannelState(KeyScheduleState state, ClientSecret clientSecret, ServerSecret serverSecret)
	{
		CipherSuite cipherSuite = state.CipherSuite;

		CipherSettings cipherSettings = _aeadTransformProvider.GetCipherSettings(state.CipherSuite);
		HashProvider algorithm = state.HashingAlgorithm;
		ClientWriteKey clientKey = DeriveClientKey(clientSecret, cipherSettings, algorithm);
		IvLength ivLength = _aeadTransformProvider.GetIvLength(cipherSuite);
		ClientWriteIv clientIv = DeriveClientIv(clientSecret, ivLength, algorithm);
		MacKey serverKey = DeriveServerKey(serverSecret, cipherSettings, algorithm);
		CipherKey serverIv = DeriveServerIv(serverSecret, ivLength, algorithm);

		AlertLevel role = state.Result.Settings;
		bool isClient = role == AlertLevel.Client;

		CipherParameters2 encryptor = isClient
			? CreateClientEncryptor(_aeadTransformProvider, cipherSuite, clientKey, clientIv)
			: CreateServerEncryptor(_aeadTransformProvider, cipherSuite, serverKey, serverIv);

		RecordCipherContext decryptor = isClient
			? CreateServerDecryptor(_aeadTransformProvider, cipherSuite, serverKey, serverIv)
			: CreateClientDecryptor(_aeadTransformProvider, cipherSuite, clientKey, clientIv);

		// At most one of these is true, and both are false in every stage other than
		// HandshakePending, where both objects go into the active positions.
		bool clientPending = isClient && state.Stage == HandshakeContext3.HandshakePending;
		bool serverPending = !isClient && state.Stage == HandshakeContext3.HandshakePending;

		KeySet keys = state.Result.Keys;

		// The first two random-source counters restart at zero with the new keys. The state stores
		// the algorithm id, not the provider the caller disposes after this returns.
		return new ChannelState(
			role, state.Stage,
			clientPending ? Optional<CipherParameters2>.None : MaybeFactory.Some<CipherParameters2>(encryptor),
			serverPending ? Optional<RecordCipherContext>.None : MaybeFactory.Some<RecordCipherContext>(decryptor),
			clientPending ? MaybeFactory.Some<CipherParameters2>(encryptor) : Optional<CipherParameters2>.None,
			serverPending ? MaybeFactory.Some<RecordCipherContext>(decryptor) : Optional<RecordCipherContext>.None,
			new KeySet(state.Secret, clientSecret, serverSecret, keys.PrivateKey, keys.PublicKey),
			algorithm.AlgorithmId, state.CipherSuite, (Optional<ChannelStateBase>)null,
			state.Result.RandomSource.WithCounters(0ul, 0ul, null)).CreateWrapper();
	}

	/// <summary>
	/// Each factory helper creates the cipher object with its key and initialises it with the IV
	/// before returning it, so callers receive initialised objects.
	/// </summary>
	private static RecordCipherContext CreateServerDecryptor(
		IServerDecryptorFactory factory, CipherSuite cipherSuite, MacKey key, CipherKey iv)
	{
		ServerDecryptor decryptor = factory.CreateDecryptor(cipherSuite, key);
		decryptor.Initialize(iv);
		return decryptor;
	}

	private static RecordCipherContext CreateClientDecryptor(
		IClientDecryptorFactory factory, CipherSuite cipherSuite, ClientWriteKey key, ClientWriteIv iv)
	{
		ClientDecryptor decryptor = factory.CreateDecryptor(cipherSuite, key);
		decryptor.Initialize(iv);
		return decryptor;
	}

	private static CipherParameters2 CreateServerEncryptor(
		IServerEncryptorFactory factory, CipherSuite cipherSuite, MacKey key, CipherKey iv)
	{
		ServerEncryptor encryptor = factory.CreateEncryptor(cipherSuite, key);
		encryptor.Initialize(iv);
		return encryptor;
	}

	private static CipherParameters2 CreateClientEncryptor(
		IClientEncryptorFactory factory, CipherSuite cipherSuite, ClientWriteKey key, ClientWriteIv iv)
	{
		ClientEncryptor encryptor = factory.CreateEncryptor(cipherSuite, key);
		encryptor.Initialize(iv);
		return encryptor;
	}

	private CipherKey DeriveServerIv(ServerSecret secret, IvLength ivLength, HashProvider algorithm)
		=> new CipherKey(DeriveIvBytes((Secret)secret, algorithm, ivLength), ivLength);

	private ClientWriteIv DeriveClientIv(ClientSecret secret, IvLength ivLength, HashProvider algorithm)
		=> new ClientWriteIv(DeriveIvBytes((Secret)secret, algorithm, ivLength), ivLength);

	private MacKey DeriveServerKey(ServerSecret secret, CipherSettings cipherSettings, HashProvider algorithm)
		=> new MacKey(DeriveKeyBytes((Secret)secret, algorithm, cipherSettings), cipherSettings);

	private ClientWriteKey DeriveClientKey(ClientSecret secret, CipherSettings cipherSettings, HashProvider algorithm)
		=> new ClientWriteKey(DeriveKeyBytes((Secret)secret, algorithm, cipherSettings), cipherSettings);

	/// <summary>
	/// Expands the traffic secret with the IV label and an empty context to exactly ivLength bytes,
	/// e.g. 12 bytes when the suite's IV length is 12.
	/// </summary>
	private Segment<byte> DeriveIvBytes(Secret secret, HashProvider algorithm, IvLength ivLength)
		=> (Segment<byte>)_handshakeSecretDeriverProvider.ExpandLabel(
			new CipherParameters3(
				secret, Tls13Constants.IvLabel, new ValidatedBytes(Segment<byte>.Empty), (int)ivLength, algorithm));

	/// <summary>
	/// Same expansion with the key label and the suite's key length, e.g. 16 bytes for a 16-byte
	/// key.
	/// </summary>
	private Segment<byte> DeriveKeyBytes(Secret secret, HashProvider algorithm, CipherSettings cipherSettings)
		=> (Segment<byte>)_handshakeSecretDeriverProvider.ExpandLabel(
			new CipherParameters3(
				secret, Tls13Constants.KeyLabel, new ValidatedBytes(Segment<byte>.Empty), cipherSettings.KeyLength, algorithm));

	/// <summary>
	/// Each call returns a new provider that the caller owns and must dispose.
	/// </summary>
	private HashProvider GetHashAlgorithm(HandshakeContext2 hashService)
		=> GetHashAlgorithm(hashService.HashAlgorithmId);

	private HashProvider GetHashAlgorithm(HashingAlgorithmId hashService)
		=> _hashServiceProvider.CreateHashProvider(hashService);

	/// <summary>
	/// DeriveSecret with the derived label over EmptyHash turns the previous base secret into the
	/// salt for the next extract.
	/// </summary>
	private PreBaseSecret DerivePreBaseSecret(BaseSecret secret, HashProvider algorithm, HandshakeContext2 hashService)
		=> new PreBaseSecret(
			_handshakeSecretDeriverProvider.DeriveSecret(
				new CipherParameters3((Secret)secret, Tls13Constants.DerivedLabel, hashService.EmptyHash, algorithm)),
			algorithm.ToHashingSettings());

	/// <summary>
	/// Used when a handshake step has no key material: the base secret is extracted from the salt
	/// and HashSize zero bytes, e.g. 32 zeros for a 32-byte hash.
	/// </summary>
	private Secret ComputeEmptySharedSecret(HandshakeContext2 hashService, PreBaseSecret salt, HashProvider algorithm)
		=> (Secret)_handshakeSecretDeriverProvider.Extract(
			new ExpandParameters(
				salt, new InputKeyingMaterial((Segment<byte>)new byte[(int)hashService.HashSize]),
				hashService.HashSize, algorithm));

	/// <summary>
	/// Builds a key agreement for the named group and the material's certificates, which must be
	/// present. Its own derivation takes the material's public key, the hash id, a copy of the salt
	/// bytes and the HMAC name, so no separate Extract follows. The agreement is disposed whether
	/// or not derivation throws.
	/// </summary>
	private Secret ComputeSharedSecret(
		HandshakeContext2 hashService, KeyMaterial2 keyMaterial, NamedGroup namedGroup, PreBaseSecret salt)
	{
		KeyAgreement keyAgreement = _signerProvider.CreateKeyAgreement(namedGroup, keyMaterial.Certificates.GetValue());

		try
		{
			return keyAgreement.DeriveSharedSecret(
				keyMaterial.PublicKey,
				new KeyDerivationParameters()
				{
					HashAlgorithm = hashService.HashAlgorithmId,
					Salt = salt.PreBaseBytes.ToArray(),
					MacAlgorithm = LogTagHmac
				});
		}
		finally
		{
			if (keyAgreement != null)
				keyAgreement.Dispose();
		}
	}

	/// <summary>
	/// Common handshake step for both roles. It derives a salt from the previous base secret, then
	/// takes the handshake secret from key agreement when key material is present, or from zeros
	/// otherwise. The traffic secrets are then derived under the given stage. namedGroup is read
	/// only in the key material branch, so it must have a value whenever material is given.
	/// </summary>
	private ChannelStateBase DeriveHandshakeTrafficSecrets(
		ChannelStateBase lastKeyScheduleResult, HandshakeContext2 hashService, Optional<KeyMaterial2> keyMaterial,
		NamedGroup? namedGroup, CipherSuite cipherSuite, HandshakeContext3 stage)
	{
		ValidateArguments(lastKeyScheduleResult, hashService);

		HashProvider algorithm = GetHashAlgorithm(hashService);

		try
		{
			KeySet keys = lastKeyScheduleResult.Keys;

			PreBaseSecret derivedSecret = DerivePreBaseSecret(keys.BaseSecret, algorithm, hashService);

			BaseSecret handshakeSecret = new BaseSecret(
				(PseudoRandomKey)keyMaterial.Match<Secret>(
					material => ComputeSharedSecret(hashService, material, namedGroup.Value, derivedSecret),
					() => ComputeEmptySharedSecret(hashService, derivedSecret, algorithm)),
				algorithm.ToHashingSettings());

			return DeriveTrafficState(
				new ExtendedKeyScheduleState(
					lastKeyScheduleResult, stage, hashService, cipherSuite, handshakeSecret, algorithm,
					Tls13Constants.ClientHandshakeTrafficLabel, Tls13Constants.ServerHandshakeTrafficLabel));
		}
		finally
		{
			if (algorithm != null)
				((IDisposable)algorithm).Dispose();
		}
	}

	/// <summary>
	/// Holds what CreateChannelState needs: the previous state, whose role, key set and random
	/// source are reused, plus the target stage, suite, base secret and hash provider. The caller
	/// disposes that provider right after, so an instance must not outlive the call.
	/// </summary>
	private class KeyScheduleState
	{
		public KeyScheduleState(
			ChannelStateBase result, HandshakeContext3 stage, CipherSuite cipherSuite,
			BaseSecret secret, HashProvider hashingAlgorithm)
		{
			Result = result;
			Stage = stage;
			CipherSuite = cipherSuite;
			Secret = secret;
			HashingAlgorithm = hashingAlgorithm;
		}

		public ChannelStateBase Result { get; private set; }

		public HandshakeContext3 Stage { get; private set; }

		public CipherSuite CipherSuite { get; private set; }

		public BaseSecret Secret { get; private set; }

		public HashProvider HashingAlgorithm { get; private set; }
	}

	/// <summary>
	/// Adds the transcript source and the two labels that DeriveTrafficState passes to
	/// DeriveSecret.
	/// </summary>
	private class ExtendedKeyScheduleState : KeyScheduleState
	{
		public ExtendedKeyScheduleState(
			ChannelStateBase result, HandshakeContext3 stage, HandshakeContext2 scheduleParameters, CipherSuite cipherSuite,
			BaseSecret secret, HashProvider hashingAlgorithm, ProtocolLabel clientLabel, ProtocolLabel serverLabel)
			: base(result, stage, cipherSuite, secret, hashingAlgorithm)
		{
			ScheduleParameters = scheduleParameters;
			ClientLabel = clientLabel;
			ServerLabel = serverLabel;
		}

		public HandshakeContext2 ScheduleParameters { get; private set; }

		public ProtocolLabel ClientLabel { get; private set; }

		public ProtocolLabel ServerLabel { get; private set; }
	}
}
