/*
 * Wraps a native BCrypt key handle behind an SSH key-algorithm descriptor and offers import,
 * export, signing, verification, padded encryption and key agreement on it. The descriptor picks
 * the native algorithm name, blob types and codec, and subclasses hook in through the virtual
 * members. Two flags, KeyImported and HasPrivateKey, record whether a public key or a full pair is
 * loaded. Most operations call EnsureKeyGenerated or EnsurePrivateKeyAvailable first, so using an
 * empty instance generates a fresh pair. Static state holds a lazily run ECDH probe and a cached
 * per-name lookup of ChannelKind.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

[System.Security.SecuritySafeCritical]
internal abstract class AlgorithmKeyBase : IDisposable, IKeyAlgorithm
{
	private const uint StatusInvalidSignature = 0xC000A000;
	private const uint StatusInvalidParameter = 0xC000000D;

	/// <summary>
	/// Native key; set by generation or import and released in Dispose(bool).
	/// </summary>
	private BCryptInterop.SafeKeyHandle handle;
	private readonly int keySize;
	private readonly string defaultOid;
	private static readonly System.Func<CacheKey, ChannelKind> memoizedLookupParameters;
	private static readonly Lazy<bool> x25519SupportedLazy;
	/// <summary>
	/// Shared, never-opened handle passed as the second handle argument to every BCrypt import and
	/// export call here.
	/// </summary>
	private static readonly BCryptInterop.SafeKeyHandle emptyContextSite;
	private bool isDisposed;
	private bool isFullKeyAvailable;
	private bool isKeyAvailable;
	/// <summary>
	/// Holds a clone of the last private blob passed to ImportPrivateKey; StoreKeyData resets it to
	/// null.
	/// </summary>
	private byte[] preHashSeed;
	private SshKeyAlgorithm algorithmDescriptor;
	private readonly IBlobKeyFormat defaultInternalPrivateKeyFormat;
	public abstract bool Validate(SignatureParameters2 signVerifyParameters);
	static AlgorithmKeyBase()

	{
		// The plain lookup is assigned first and then replaced by its memoized wrapper. Every call
		// through GetCachedAlgorithm goes through that wrapper, keyed by CacheKey.
		memoizedLookupParameters = LookupChannelKind;

		// ExecutionAndPublication runs the probe at most once, even when several threads ask for
		// the value at the same time.
		x25519SupportedLazy = new Lazy<bool>(ProbeEcdhSupport, LazyThreadSafetyMode.ExecutionAndPublication);
		emptyContextSite = new BCryptInterop.SafeKeyHandle();
		memoizedLookupParameters = Rebex.Utils.Functional.FuncUtils.Memoize(memoizedLookupParameters);
	}



	/// <summary>
	/// Copies the key size, name and blob codec out of the descriptor once, so later getters do not
	/// go back to it.
	/// </summary>
	protected AlgorithmKeyBase(SshKeyAlgorithm descriptor)
	{
		if (descriptor == null) {
			throw new System.ArgumentNullException("algorithmDescriptor");
		}

		algorithmDescriptor = descriptor;
		defaultInternalPrivateKeyFormat = descriptor.KeyData.BlobFormat;
		keySize = descriptor.KeyData.KeyParameters.Size;
		defaultOid = descriptor.ComplexName.Name;
	}



	public SshKeyAlgorithm Descriptor {
		get {
			ThrowIfDisposed();
			return algorithmDescriptor;
		}
		private set {
			ThrowIfDisposed();
			algorithmDescriptor = value;
		}
	}

	public virtual AsymmetricKeyAlgorithmId AlgorithmId {
		get {
			ThrowIfDisposed();
			return Descriptor.AlgorithmId;
		}
	}

	public virtual string Name {
		get {
			ThrowIfDisposed();
			return defaultOid;
		}
	}

	public virtual int KeySize {
		get {
			ThrowIfDisposed();
			return keySize;
		}
	}

	public virtual IBlobKeyFormat KeyInfoCodec {
		get {
			ThrowIfDisposed();
			return defaultInternalPrivateKeyFormat;
		}
	}

	/// <summary>
	/// True once any key, public or full pair, has been loaded or generated.
	/// </summary>
	protected virtual bool KeyImported {
		get {
			ThrowIfDisposed();
			return isKeyAvailable;
		}
		private set {
			ThrowIfDisposed();
			isKeyAvailable = value;
		}
	}

	/// <summary>
	/// True only when the loaded key includes private material, as set by ImportPrivateKey or
	/// GenerateKey.
	/// </summary>
	protected virtual bool HasPrivateKey {
		get {
			ThrowIfDisposed();
			return isFullKeyAvailable;
		}
		private set {
			ThrowIfDisposed();
			isFullKeyAvailable = value;
		}
	}

	protected virtual byte[] KeyBytes {
		get {
			ThrowIfDisposed();
			return preHashSeed;
		}
		set {
			ThrowIfDisposed();
			preHashSeed = value;
		}
	}



	/// <summary>
	/// Imports a public-key blob. It is one-shot: once any key is loaded, a second import throws
	/// instead of replacing it.
	/// </summary>
	public virtual void ImportKey(byte[] keyData)
	{
		ThrowIfDisposed();
		if (IsKeyLoaded())
			ThrowKeyAlreadyPresent();
		StoreKeyData(keyData);
	}



	public virtual void ImportPrivateKey(byte[] keyData)
	{
		ThrowIfDisposed();
		if (IsKeyLoaded())
			ThrowKeyAlreadyPresent();

		ImportPrivateKeyBlob(keyData);

		// A clone is kept so later changes to the caller's array do not change the stored bytes.
		KeyBytes = (byte[])keyData.Clone();

		MarkKeyPairLoaded();
	}



	/// <summary>
	/// Converts the structure to the descriptor's private blob format and then follows the same
	/// checks as ImportPrivateKey.
	/// </summary>
	public virtual void ImportPrivateKeyInfo(PrivateKeyInfo privateKeyInfo)
	{
		ThrowIfDisposed();
		var marshalledKey = KeyInfoCodec.PrivateKeyInfoToBlob(privateKeyInfo);
		ImportPrivateKey(marshalledKey);
	}



	public virtual bool SupportsParameters(DecryptionParameters parameters)
	{
		return false;
	}



	public void Dispose()
	{
		Dispose(true);
		// Set after Dispose(true), so the handle is released before later calls start failing with
		// ObjectDisposedException.
		isDisposed = true;
	}



	public virtual void ImportKey(PublicKeyInfo publicKeyInfo)
	{
		ThrowIfDisposed();
		if (IsKeyLoaded())
			ThrowKeyAlreadyPresent();

		var marshalledKey = KeyInfoCodec.PublicKeyInfoToBlob(publicKeyInfo);
		StoreKeyData(marshalledKey);
	}



	public virtual PublicKeyInfo GetPublicKeyInfo()
	{
		ThrowIfDisposed();

		var marshalledKey = ExportPublicKeyBytes();

		return KeyInfoCodec.BlobToPublicKeyInfo(marshalledKey);
	}



	public virtual PrivateKeyInfo GetPrivateKeyInfo(bool exportable)
	{
		ThrowIfDisposed();

		var marshalledKey = ExportPrivateKeyBytes();

		return KeyInfoCodec.BlobToPrivateKeyInfo(marshalledKey);
	}



	public virtual CspParameters GetCspParameters()
	{
		ThrowIfDisposed();
		return null;
	}



	/// <summary>
	/// Loads a public-only key. It marks the instance as holding a key without a private part,
	/// which makes EnsurePrivateKeyAvailable throw later.
	/// </summary>
	protected void StoreKeyData(byte[] keyData)
	{
		ImportPublicKeyBytes(keyData);

		HasPrivateKey = false;
		KeyImported = true;

		KeyBytes = null;
	}



	/// <summary>
	/// Signs an already computed hash. Without a loaded key, a new pair is generated first.
	/// </summary>
	protected virtual byte[] SignHash(byte[] hash, SignatureParameters2 signVerifyParameters)
	{
		if (hash == null)
			throw new System.ArgumentNullException("hash");
		if (signVerifyParameters == null)
			throw new System.ArgumentNullException("signVerifyParameters");

		EnsurePrivateKeyAvailable();

		var parameters = CreateSignatureContext(signVerifyParameters);

		byte[] signatureBuffer = null;
		try {
			int signatureBufferLength;
			// The first call passes a null buffer so BCrypt reports the signature length. The
			// second call fills a buffer of that size.
			BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptSignHash(handle, parameters.Handle, hash, hash.Length, null, 0, out signatureBufferLength, parameters.Flags)
				);

			signatureBuffer = new byte[signatureBufferLength];



			BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptSignHash(handle, parameters.Handle, hash, hash.Length, signatureBuffer, signatureBuffer.Length, out signatureBufferLength, parameters.Flags)
				);

		} finally {
			// Releases any padding structure built by CreateSignatureContext, on both success and
			// failure.
			parameters?.Dispose();
		}

		return signatureBuffer;
	}



	/// <summary>
	/// Returns false for a bad signature or bad parameters instead of throwing. Calling it without
	/// a loaded key generates a new pair, which will then check against its own fresh key.
	/// </summary>
	protected virtual bool VerifyHash(byte[] hash, byte[] signature, SignatureParameters2 signVerifyParameters)
	{
		if (hash == null)
			throw new System.ArgumentNullException("hash");
		if (signature == null)
			throw new System.ArgumentNullException("signature");
		if (signVerifyParameters == null)
			throw new System.ArgumentNullException("signVerifyParameters");

		EnsureKeyGenerated();

		var parameters = CreateSignatureContext(signVerifyParameters);

		System.Boolean retval;

		try {
			var status = BCryptInterop.BCryptVerifySignature(handle, parameters.Handle, hash, hash.Length, signature, signature.Length, parameters.Flags);

			switch (status) {
				case StatusInvalidSignature:
					retval = false;
					break;
				case StatusInvalidParameter:
					retval = false;
					break;
				default:
					// Any other status goes to ThrowOnNtStatusError. The result is true only when
					// that call returns without throwing.
					BCryptInterop.ThrowOnNtStatusError(status);
					retval = true;
					break;
			}
		} finally {
			parameters?.Dispose();
		}

		return retval;
	}



	protected virtual byte[] ExportPrivateKeyBytes()
	{
		return ExportPrivateKeyBlob();
	}



	/// <summary>
	/// Uses the same two-call size query as SignHash. The public blob type comes from the
	/// descriptor.
	/// </summary>
	protected virtual byte[] ExportPublicKeyBytes()
	{
		EnsureKeyGenerated();

		uint publicKeyLength;

		BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptExportKey(handle, emptyContextSite, GetPublicExportBlobType(), null, 0, out publicKeyLength, 0)
		);
		var retval = new byte[publicKeyLength];
		BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptExportKey(handle, emptyContextSite, GetPublicExportBlobType(), retval, publicKeyLength, out publicKeyLength, 0)
		);

		return retval;
	}



	protected virtual void Dispose(bool disposing)
	{
		if (!disposing) {
			return;
		}

		if (handle != null) {
			handle.Dispose();
		}
	}



	/// <summary>
	/// OnKeyCreated runs between generation and finalization, so a subclass can act on the handle
	/// before it is finalized. The temporary algorithm handle is disposed after finalization.
	/// </summary>
	protected virtual void GenerateKey(object state = null)
	{
		using (var algorithm = new AlgorithmHandle(GetAlgorithmName())) {
			BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptGenerateKeyPair((BCryptInterop.SafeAlgorithmHandle)algorithm, out handle, KeySize, 0));
			OnKeyCreated(handle, state);
			BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptFinalizeKeyPair(handle, 0));
			MarkKeyPairLoaded();
		}
	}



	protected virtual void OnKeyCreated(BCryptInterop.SafeKeyHandle keyHandle, object state)
	{
	}



	/// <summary>
	/// Builds a derivation object from this private key and a peer key. The peer raw key is turned
	/// into a blob by DeriveKey and imported into a second instance made by the descriptor.
	/// </summary>
	protected virtual DerivedKey CreateOtherPartyKey(byte[] otherRawPublicKey)
	{
		if (otherRawPublicKey == null)
			throw new System.ArgumentNullException("otherRawPublicKey");

		EnsurePrivateKeyAvailable();

		var otherPublicKey = DeriveKey(otherRawPublicKey);
		var keyCreationContext = Descriptor.CreateKey();
		try {
			keyCreationContext.ImportKey(otherPublicKey);
			var retval = keyCreationContext.handle;
			// Moves the handle out of the temporary instance, so disposing it in finally leaves
			// the handle for NativeKeyDerivationFunction to use.
			keyCreationContext.handle = null;
			return new NativeKeyDerivationFunction(handle, retval);
		} finally {
			keyCreationContext?.Dispose();
		}
	}



	/// <summary>
	/// Empty input returns an empty array without any native call. Other input goes to
	/// RunPaddedOperation with the encrypt callback.
	/// </summary>
	protected virtual byte[] EncryptOaepSha1(byte[] rgb, DecryptionParameters parameters)
	{
		if (rgb == null)
			throw new System.ArgumentNullException("rgb");
		if (rgb.Length == 0)
			return new byte[0];

		var signDelegate = new BCryptInterop.DecryptCallback(BCryptInterop.BCryptEncryptBuffer);
		return RunPaddedOperation(rgb, parameters, signDelegate);
	}



	protected byte[] EncryptOaepSha2(byte[] rgb, DecryptionParameters parameters)
	{
		if (rgb == null)
			throw new System.ArgumentNullException("rgb");
		if (rgb.Length == 0)
			return new byte[0];

		var signDelegate = new BCryptInterop.DecryptCallback(BCryptInterop.BCryptEncryptBuffer);
		return RunPaddedOperation(rgb, parameters, signDelegate);
	}



	/// <summary>
	/// Replaces handle with the imported pair. The caller sets the loaded flags afterwards.
	/// </summary>
	protected virtual void ImportPrivateKeyBlob(byte[] keyData)
	{
		using (var algorithm = new AlgorithmHandle(GetAlgorithmName())) {
			BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptImportKeyPair((BCryptInterop.SafeAlgorithmHandle)algorithm, emptyContextSite, GetPrivateImportBlobType(), out handle, keyData, keyData.Length, 0));
		}
	}



	/// <summary>
	/// Runs a native buffer operation with either OAEP or the other padding, based on
	/// parameters.Format. SHA-224 is rejected before any padding choice is made.
	/// </summary>
	private byte[] RunPaddedOperation(byte[] data, DecryptionParameters parameters, BCryptInterop.DecryptCallback operation)
	{
		if (parameters.HashAlgorithm == HashingAlgorithmId.SHA224)
			throw new System.Security.Cryptography.CryptographicException("RSA/OAEP with SHA-224 is not supported for this key.");

		// For example, Format Der gives OAEP with flag 4 and a hash-info buffer. Any other format
		// gives flag 2 and a zero padding pointer.
		bool useOaep = parameters.Format == KeyFormat.Der;

		HashAlgorithmInfo hashInfo = null;
		if (useOaep) {
			// OAEP here needs the MGF hash to equal the main hash. A mismatch throws instead of
			// falling back.
			if (parameters.MgfHashAlgorithm != parameters.HashAlgorithm)
				throw new System.Security.Cryptography.CryptographicException("RSA/OAEP with mismatched hash algorithms is not supported for this key.");

			hashInfo = new HashAlgorithmInfo(parameters.HashAlgorithm, parameters.Label);
		}

		byte[] output = null;
		try {
			var paddingInfo = hashInfo != null ? (BCryptInterop.SafeBufferHandle)hashInfo : new BCryptInterop.SafeBufferHandle(System.IntPtr.Zero);
			uint flags = useOaep ? 4u : 2u;

			int outputLength;
			// Size query first with a null output buffer; the second call writes into an array of
			// the reported length.
			BCryptInterop.ThrowOnNtStatusError(operation(handle, data, data.Length, paddingInfo, null, 0, null, 0, out outputLength, flags));

			output = new byte[outputLength];

			BCryptInterop.ThrowOnNtStatusError(operation(handle, data, data.Length, paddingInfo, null, 0, output, outputLength, out outputLength, flags));
		} finally {
			hashInfo?.Dispose();
		}

		return output;
	}



	protected virtual void ImportPublicKeyBytes(byte[] keyData)
	{
		using (var algorithm = new AlgorithmHandle(GetAlgorithmName())) {
			BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptImportKeyPair((BCryptInterop.SafeAlgorithmHandle)algorithm, emptyContextSite, GetPublicImportBlobType(), out handle, keyData, keyData.Length, 0));
		}
	}



	/// <summary>
	/// Returns at once when a full pair is loaded. When nothing is loaded, a pair is generated.
	/// When only a public key was imported, generation is skipped and the check below throws.
	/// </summary>
	protected virtual void EnsurePrivateKeyAvailable()
	{
		if (IsKeyLoaded() && HasPrivateKey) {
			return;
		}

		EnsureKeyGenerated();

		if (!HasPrivateKey)
			throw new System.InvalidOperationException("Private key not available.");
	}



	protected virtual void EnsureKeyGenerated()
	{
		ThrowIfDisposed();

		if (!IsKeyLoaded()) {
			GenerateKey();
		}
	}



	/// <summary>
	/// A key counts as loaded when either flag is set. MarkKeyPairLoaded sets both, and
	/// StoreKeyData sets only KeyImported.
	/// </summary>
	protected virtual bool IsKeyLoaded()
	{
		ThrowIfDisposed();

		if (KeyImported) {
			return true;
		}

		return HasPrivateKey;
	}



	protected virtual void ThrowIfDisposed()
	{
		if (isDisposed)
			throw new System.ObjectDisposedException(GetType().FullName);
	}



	/// <summary>
	/// The key includes the current NativeAlgorithmsEnabled value, so the same name gives a
	/// separate cached result for each value of that flag.
	/// </summary>
	internal static ChannelKind GetCachedAlgorithm(string algorithmName)
	{
		var key = new CacheKey(algorithmName, AlgorithmFeatures.NativeAlgorithmsEnabled);
		return memoizedLookupParameters(key);
	}



	internal static bool SupportsEcdh() => x25519SupportedLazy.Value;



	protected static void ThrowKeyAlreadyPresent() => throw new System.InvalidOperationException("Key already present.");



	private string GetPrivateExportBlobType() => Descriptor.KeyData.PrivateExportBlobType;



	private string GetPrivateImportBlobType() => Descriptor.KeyData.PrivateImportBlobType;



	private void MarkKeyPairLoaded()
	{
		KeyImported = true;
		HasPrivateKey = true;
	}



	private string GetPublicExportBlobType() => Descriptor.KeyData.PublicExportBlobType;



	private string GetPublicImportBlobType() => Descriptor.KeyData.PublicImportBlobType;



	/// <summary>
	/// Needs a private key: it generates a pair when nothing is loaded and throws when only a
	/// public key is present.
	/// </summary>
	private byte[] ExportPrivateKeyBlob()
	{
		EnsurePrivateKeyAvailable();

		uint privateKeyLength;

		BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptExportKey(handle, emptyContextSite, GetPrivateExportBlobType(), null, 0, out privateKeyLength, 0)
		);
		var retval = new byte[privateKeyLength];
		BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptExportKey(handle, emptyContextSite, GetPrivateExportBlobType(), retval, privateKeyLength, out privateKeyLength, 0)
		);

		return retval;
	}



	/// <summary>
	/// Maps signature parameters to an owned native buffer, a pointer and flags. For Padding None
	/// it gives a null owner, a zero pointer and flag 0.
	/// </summary>
	private NativeKeyContext CreateSignatureContext(SignatureParameters2 parameters)
	{
		if (parameters.Padding == SignStatus.None)
			return new NativeKeyContext(null, System.IntPtr.Zero, 0u);

		// SHA-224 is rejected for every padding except None.
		if (parameters.HashAlgorithm == SignatureHashAlgorithm.SHA224)
			throw new System.Security.Cryptography.CryptographicException("RSA/PSS with SHA-224 is not supported for this key.");

		// Padding Valid uses only the hash algorithm and flag 2. Every other non-None padding
		// falls through to the salted form with flag 8.
		if (parameters.Padding == SignStatus.Valid) {
			var options = new SignatureHashInfo(parameters.HashAlgorithm);
			return new NativeKeyContext(options, options.GetPointer(), 2u);
		}

		if (parameters.HashAlgorithm != parameters.MaskHashAlgorithm)
			throw new System.Security.Cryptography.CryptographicException("RSA/PSS with mismatched hash algorithms is not supported for this key.");

		var pssOptions = new SignatureInfo(parameters.HashAlgorithm, parameters.SaltLength);
		return new NativeKeyContext(pssOptions, pssOptions.GetPointer(), 8u);
	}



	private BCryptAlgorithmName GetAlgorithmName() => Descriptor.BCryptAlgorithmName;



	/// <summary>
	/// Maps an algorithm name to a ChannelKind. It returns Input when native algorithms are
	/// unavailable or the name is unknown or disabled. It returns Duplex for an "ecdh-" name when
	/// the ECDH probe failed. Everything else returns Output.
	/// </summary>
	private static ChannelKind LookupChannelKind(CacheKey key)
	{
		if (!AlgorithmFeatures.NativeAlgorithmsAvailable) {
			return ChannelKind.Input;
		}

		var parametersId = key.AlgorithmName;
		var parameters = SshKeyAlgorithm.GetByName(parametersId);

		if ((parameters == null) || !parameters.IsEnabled) {
			return ChannelKind.Input;
		}

		// Ordinal comparison, so only the exact lowercase prefix "ecdh-" triggers the probe.
		if (parametersId.StartsWith("ecdh-", System.StringComparison.Ordinal)) {
			if (!x25519SupportedLazy.Value) {
				return ChannelKind.Duplex;
			}
		}

		return ChannelKind.Output;
	}



	/// <summary>
	/// Tries a full round trip on the "ecdh-sha2-nistp256" descriptor. One instance's raw public
	/// key is converted by a second instance, and a TRUNCATE derivation is run. Any
	/// CryptographicException along the way counts as unsupported.
	/// </summary>
	private static bool ProbeEcdhSupport()
	{
		var descriptor = SshKeyAlgorithm.GetByName("ecdh-sha2-nistp256");
		if (descriptor == null || !descriptor.IsEnabled) {
			return false;
		}

		try {
			using (var factory = new EcdhKeyExchange(descriptor))
			using (var privateKeyFactory = new EcdhKeyExchange(descriptor)) {
				var privateKeyPublicPart = privateKeyFactory.GetPublicKeyInfo().GetRawKey();

				var publicKey = factory.ConvertKey(privateKeyPublicPart);
				try {
					var handshakeResult = publicKey.DeriveKey(new HmacRequest()
						{ Kdf = "TRUNCATE"});
				} finally {
					publicKey?.Dispose();
				}
			}
		} catch (System.Security.Cryptography.CryptographicException) {
			return false;
		}

		return true;
	}



	/// <summary>
	/// Returns null without touching the peer key when the ECDH probe failed. Otherwise it derives
	/// with TRUNCATE and reverses the bytes in place before returning them.
	/// </summary>
	protected virtual byte[] DeriveSecret(byte[] otherRawPublicKey)
	{
		if (!x25519SupportedLazy.Value) {
			return null;
		}

		var peerPublicKey = CreateOtherPartyKey(otherRawPublicKey);
		try {
			var result = peerPublicKey.DeriveKey(new HmacRequest()
				{ Kdf = "TRUNCATE"});
			Array.Reverse(result);
			return result;
		} finally {
			peerPublicKey?.Dispose();
		}
	}



	/// <summary>
	/// Turns a peer raw key into an importable blob. The base always throws, so CreateOtherPartyKey
	/// and DeriveSecret only work when a subclass overrides this.
	/// </summary>
	protected virtual byte[] DeriveKey(byte[] otherRawPublicKey)
	{
		throw new System.Security.Cryptography.CryptographicException("Key derivation is not supported by this algorithm.");
	}

	/// <summary>
	/// Cache key for the memoized lookup. Equality and hash use both the name and the flag.
	/// </summary>
	private class CacheKey : IEquatable<CacheKey>
	{
		private string value;
		private bool isEnabled;
		public CacheKey(string algorithmName, bool enabled)
		{
			AlgorithmName = algorithmName;
			IsEnabled = enabled;
		}



		public string AlgorithmName {
			get => value;
			set => this.value = value;
		}

		public bool IsEnabled {
			get => isEnabled;
			set => isEnabled = value;
		}



		public bool Equals(CacheKey other)
		{
			if (other == null) {
				return false;
			}

			if (System.Object.ReferenceEquals(this, other)) {
				return true;
			}

			return string.Equals(AlgorithmName, other.AlgorithmName) && IsEnabled == other.IsEnabled;
		}



		public override bool Equals(object obj)
		{
			if (obj == null) {
				return false;
			}

			if (System.Object.ReferenceEquals(this, obj)) {
				return true;
			}

			if (obj.GetType() != GetType()) {
				return false;
			}

			return Equals((CacheKey)obj);
		}



		/// <summary>
		/// A null name hashes as 0. For example, a null name with the flag false gives 0 * 397 ^
		/// false.GetHashCode().
		/// </summary>
		public override int GetHashCode() => ((AlgorithmName != null ? AlgorithmName.GetHashCode() : 0) * 397) ^
		                                     IsEnabled.GetHashCode();



		public static bool operator ==(CacheKey left, CacheKey right) => System.Object.Equals(left, right);



		public static bool operator !=(CacheKey left, CacheKey right) => !System.Object.Equals(left, right);
	}

	/// <summary>
	/// Pairs a native pointer and flags with the object that owns the memory behind the pointer, so
	/// disposing the context frees that memory.
	/// </summary>
	private class NativeKeyContext : IDisposable
	{
		private uint flags;
		private System.IntPtr handle;
		private IDisposable owner;
		public NativeKeyContext(IDisposable owner, System.IntPtr handle, uint flags)
		{
			Owner = owner;
			Handle = handle;
			Flags = flags;
		}



		public uint Flags {
			get => flags;
			private set => flags = value;
		}

		public System.IntPtr Handle {
			get => handle;
			private set => handle = value;
		}

		private IDisposable Owner {
			get => owner;
			set => owner = value;
		}



		/// <summary>
		/// Disposes the owner once and clears both owner and pointer, so a second Dispose does
		/// nothing. When the owner is null, as for Padding None, it does nothing at all.
		/// </summary>
		public void Dispose()
		{
			if (Owner != null) {
				Owner.Dispose();
				Owner = null;
				Handle = System.IntPtr.Zero;
			}
		}
	}
}
