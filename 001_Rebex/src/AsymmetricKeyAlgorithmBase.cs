/*
 * Wraps a native Windows CNG (BCrypt) asymmetric key described by an SshAlgorithmDescriptor, and
 * uses it for signing, verifying, encryption and shared-secret derivation. Keys enter as blobs
 * that KeyFormatter converts to and from PublicKeyInfo and PrivateKeyInfo. An operation that needs
 * a key when none is loaded generates a fresh key pair. A key can be set only once per instance,
 * and the flags IsKeyLoaded and HasPrivateKey record whether the native handle holds a public key
 * or a full pair. Static state memoizes the key type for each algorithm name and provider setting,
 * and probes ECDH support lazily once per process.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Utils.Functional;
using SignatureHashAlgorithm = Rebex.Security.Certificates.SignatureHashAlgorithm;

[System.Security.SecuritySafeCritical]
internal abstract class AsymmetricKeyAlgorithmBase : IDisposable, IPkcsKeyResult
{
	/// <summary>
	/// NTSTATUS codes that VerifySignature turns into a false result instead of an exception.
	/// </summary>
	private const uint StatusInvalidSignature = 0xC000A000;
	private const uint StatusInvalidParameter = 0xC000000D;

	/// <summary>
	/// Native key handle, filled by the import methods and by CreateKey; DeriveSharedKey also takes
	/// over the handle of a temporary instance.
	/// </summary>
	private BCryptNative.BCryptKeyHandle _keyHandle;
	private readonly int _keySize;
	private readonly string _algorithmName;
	/// <summary>
	/// Wrapped by FuncUtils.Memoize and keyed by AlgorithmCacheKey, whose Equals and GetHashCode
	/// compare name and provider flag by value.
	/// </summary>
	private static readonly Func<AlgorithmCacheKey, KeyType> _keyTypeResolver;
	/// <summary>
	/// ExecutionAndPublication means the ECDH probe runs at most once, even when several threads
	/// ask at the same time.
	/// </summary>
	private static readonly Lazy<bool> _ecdhSupported;
	/// <summary>
	/// Shared default handle, passed to every BCrypt import and export call as its second
	/// key-handle argument.
	/// </summary>
	private static readonly BCryptNative.BCryptKeyHandle _emptyKeyHandle;
	private bool _disposed;
	private bool _hasPrivateKey;
	private bool _isKeyLoaded;
	/// <summary>
	/// Copy of the last imported private blob; set to null when a public key is loaded.
	/// </summary>
	private byte[] _keyData;
	private SshAlgorithmDescriptor _algorithmDescriptor;
	private readonly IKeyBlobConverter _keyFormatter;

	public abstract bool CanSign(SignaturePadding padding);

	static AsymmetricKeyAlgorithmBase()
	{
		// The resolver is built once, so all instances share the same ResolveKeyType wrapper.
		_keyTypeResolver = FuncUtils.Memoize<KeyType, AlgorithmCacheKey>(new Func<AlgorithmCacheKey, KeyType>(ResolveKeyType));
		_ecdhSupported = new Lazy<bool>(new Func<bool>(CheckEcdhSupport), LazyThreadSafetyMode.ExecutionAndPublication);
		_emptyKeyHandle = new BCryptNative.BCryptKeyHandle();
	}

	/// <summary>
	/// Copies the name, the bit size and the blob converter out of the descriptor once; a null
	/// descriptor throws ArgumentNullException.
	/// </summary>
	protected AsymmetricKeyAlgorithmBase(SshAlgorithmDescriptor algorithmDescriptor)
	{
		if (algorithmDescriptor == null) throw new ArgumentNullException("algorithmDescriptor");

		_algorithmDescriptor = algorithmDescriptor;
		_algorithmName = algorithmDescriptor.Identity.Name;
		_keySize = algorithmDescriptor.KeyInfo.KeySize.SizeInBits;
		_keyFormatter = algorithmDescriptor.KeyInfo.Specification;
	}

	public SshAlgorithmDescriptor AlgorithmDescriptor
	{
		get
		{
			ThrowIfDisposed();
			return _algorithmDescriptor;
		}

		private set
		{
			ThrowIfDisposed();
			_algorithmDescriptor = value;
		}
	}

	/// <summary>
	/// Gets the <see cref="AsymmetricKeyAlgorithmId"/> value that identifies the algorithm.
	/// </summary>
	/// <value>
	/// A <see cref="AsymmetricKeyAlgorithmId"/> value that identifies the algorithm.
	/// </value>
	public virtual AsymmetricKeyAlgorithmId AlgorithmId
	{
		get
		{
			ThrowIfDisposed();
			return AlgorithmDescriptor.AsymmetricAlgorithmId;
		}
	}

	public virtual string AlgorithmName
	{
		get
		{
			ThrowIfDisposed();
			return _algorithmName;
		}
	}

	/// <summary>
	/// Gets the size, in bits, of the key used by the asymmetric algorithm.
	/// </summary>
	public virtual int KeySize
	{
		get
		{
			ThrowIfDisposed();
			return _keySize;
		}
	}

	public virtual IKeyBlobConverter KeyFormatter
	{
		get
		{
			ThrowIfDisposed();
			return _keyFormatter;
		}
	}

	protected virtual bool IsKeyLoaded
	{
		get
		{
			ThrowIfDisposed();
			return _isKeyLoaded;
		}

		private set
		{
			ThrowIfDisposed();
			_isKeyLoaded = value;
		}
	}

	protected virtual bool HasPrivateKey
	{
		get
		{
			ThrowIfDisposed();
			return _hasPrivateKey;
		}

		private set
		{
			ThrowIfDisposed();
			_hasPrivateKey = value;
		}
	}

	protected virtual byte[] KeyData
	{
		get
		{
			ThrowIfDisposed();
			return _keyData;
		}

		set
		{
			ThrowIfDisposed();
			_keyData = value;
		}
	}

	/// <summary>
	/// Loads a public key blob; throws if any key, public or private, is already present.
	/// </summary>
	public virtual void SetKeyData(byte[] keyData)
	{
		ThrowIfDisposed();
		if (HasKey()) ThrowKeyAlreadyPresent();
		LoadKeyData(keyData);
	}

	/// <summary>
	/// Imports the native key first, so a failed import leaves KeyData and the flags untouched; the
	/// clone keeps later changes to the caller's array out of KeyData.
	/// </summary>
	public virtual void ImportPrivateKeyData(byte[] privateKeyData)
	{
		ThrowIfDisposed();
		if (HasKey()) ThrowKeyAlreadyPresent();
		ImportNativePrivateKey(privateKeyData);
		KeyData = (byte[])privateKeyData.Clone();
		MarkKeyPairLoaded();
	}

	/// <summary>
	/// The duplicate-key check happens inside ImportPrivateKeyData, after the formatter has encoded
	/// the blob.
	/// </summary>
	public virtual void ImportPrivateKey(PrivateKeyInfo privKey)
	{
		ThrowIfDisposed();
		var keyBlob = KeyFormatter.EncodePrivateKey(privKey);
		ImportPrivateKeyData(keyBlob);
	}

	public virtual bool CanEncrypt(VerificationRequest request)
	{
		return false;
	}

	/// <summary>
	/// Releases the native handle, then sets the flag that makes every ThrowIfDisposed-guarded
	/// member throw ObjectDisposedException.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);

		_disposed = true;
	}

	/// <summary>
	/// Encodes the PublicKeyInfo into the algorithm's blob format and loads it as a public-only
	/// key.
	/// </summary>
	public virtual void SetPublicKey(PublicKeyInfo pubKey)
	{
		ThrowIfDisposed();
		if (HasKey()) ThrowKeyAlreadyPresent();
		var keyBlob = KeyFormatter.EncodePublicKey(pubKey);
		LoadKeyData(keyBlob);
	}

	/// <summary>
	/// If no key is loaded, EnsureKeyLoaded generates a new pair, so the result is then that new
	/// pair's public key.
	/// </summary>
	public virtual PublicKeyInfo ExportPublicKey()
	{
		ThrowIfDisposed();
		var rawPublicKey = ExportPublicKeyData();
		return KeyFormatter.DecodePublicKey(rawPublicKey);
	}

	/// <summary>
	/// Goes through ExportNativePrivateKey, which requires a private key and generates a pair when
	/// none is loaded.
	/// </summary>
	public virtual PrivateKeyInfo ExportPrivateKey(bool includeExtendedInformation)
	{
		ThrowIfDisposed();
		var rawPrivateKey = ExportPrivateKeyData();
		return KeyFormatter.DecodePrivateKey(rawPrivateKey);
	}

	public virtual CspParameters GetCspParameters()
	{
		ThrowIfDisposed();
		return null;
	}

	/// <summary>
	/// Imports an algorithm-specific public key.
	/// </summary>
	/// <param name="key">
	/// The public key blob.
	/// </param>
	protected void LoadKeyData(byte[] key)
	{
		ImportNativePublicKey(key);

		KeyData = null;
		IsKeyLoaded = true;
		HasPrivateKey = false;
	}

	/// <summary>
	/// Signs a hash with the native key.
	/// </summary>
	/// <param name="hash"> Hash to be signed</param>
	/// <param name="signatureParameters"> Signature parameters</param>
	protected virtual byte[] SignHash(byte[] hash, SignaturePadding signatureParameters)
	{
		if (hash == null) throw new ArgumentNullException("hash");
		if (signatureParameters == null) throw new ArgumentNullException("signVerifyParameters");

		// If no key is loaded, this generates a new key pair; if only a public key is loaded, it
		// throws InvalidOperationException.
		EnsurePrivateKeyAvailable();

		using (NativeKeyContext context = CreatePaddingContext(signatureParameters))
		{
			int length;
			BCryptNative.CheckStatus(BCryptNative.BCryptSignHash(_keyHandle, context.Handle, hash, hash.Length, null, 0, out length, context.Flags));

			var signature = new byte[length];
			BCryptNative.CheckStatus(BCryptNative.BCryptSignHash(_keyHandle, context.Handle, hash, hash.Length, signature, signature.Length, out length, context.Flags));

			return signature;
		}
	}

	/// <summary>
	/// Verifies a hash signature with the native key.
	/// </summary>
	/// <param name="hash"> Hash to be verified</param>
	/// <param name="signature"> Hash Signature</param>
	/// <param name="signatureParameters"> Signature parameters</param>
	protected virtual bool VerifySignature(byte[] hash, byte[] signature, SignaturePadding signatureParameters)
	{
		if (hash == null) throw new ArgumentNullException("hash");
		if (signature == null) throw new ArgumentNullException("signature");
		if (signatureParameters == null) throw new ArgumentNullException("signVerifyParameters");

		EnsureKeyLoaded();

		using (NativeKeyContext context = CreatePaddingContext(signatureParameters))
		{
			uint ntstatus = BCryptNative.BCryptVerifySignature(_keyHandle, context.Handle, hash, hash.Length, signature, signature.Length, context.Flags);
			if (ntstatus == StatusInvalidSignature)
				return false;
			if (ntstatus == StatusInvalidParameter)
				return false;

			BCryptNative.CheckStatus(ntstatus);
			return true;
		}
	}

	protected virtual byte[] ExportPrivateKeyData() => ExportNativePrivateKey();

	/// <summary>
	/// Same two-call sizing as SignHash: it queries the length, allocates, then exports the public
	/// blob type.
	/// </summary>
	protected virtual byte[] ExportPublicKeyData()
	{
		EnsureKeyLoaded();

		uint length;
		BCryptNative.CheckStatus(BCryptNative.BCryptExportKey(_keyHandle, _emptyKeyHandle, GetPublicExportBlobType(), null, 0u, out length, 0u));

		var result = new byte[(int)length];
		BCryptNative.CheckStatus(BCryptNative.BCryptExportKey(_keyHandle, _emptyKeyHandle, GetPublicExportBlobType(), result, length, out length, 0u));

		return result;
	}

	/// <summary>
	/// Only the disposing path releases the native key handle; with disposing false, nothing is
	/// released.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (!disposing)
		{
			return;
		}

		if (_keyHandle != null)
			_keyHandle.Dispose();
	}

	/// <summary>
	/// Generates a KeySize-bit pair for the descriptor's CNG algorithm. OnKeyCreated runs between
	/// generation and finalization, because key properties must be set on the handle before
	/// BCryptFinalizeKeyPair makes it usable. The instance is then marked as holding a private key.
	/// </summary>
	protected virtual void CreateKey(object parameters = null)
	{
		using (var algorithm = new AlgorithmHandle(GetCngAlgorithm()))
		{
			BCryptNative.CheckStatus(BCryptNative.BCryptGenerateKeyPair(algorithm, out _keyHandle, KeySize, 0u));

			OnKeyCreated(_keyHandle, parameters);

			BCryptNative.CheckStatus(BCryptNative.BCryptFinalizeKeyPair(_keyHandle, 0u));

			MarkKeyPairLoaded();
		}
	}

	/// <summary>
	/// Hook for subclasses to configure a freshly generated key handle before it is finalized; the
	/// base does nothing.
	/// </summary>
	protected virtual void OnKeyCreated(BCryptNative.BCryptKeyHandle keyHandle, object parameters)
	{
	}

	/// <summary>
	/// Requires a private key of its own. DeriveKey turns the peer's raw public key into a blob,
	/// and a temporary instance made from the same descriptor imports that blob. Its handle is then
	/// moved into a NativeKeyDerivation together with this instance's handle.
	/// </summary>
	protected virtual KeyDerivationBase DeriveSharedKey(byte[] otherRawPublicKey)
	{
		if (otherRawPublicKey == null) throw new ArgumentNullException("otherRawPublicKey");

		EnsurePrivateKeyAvailable();

		byte[] otherKeyData = DeriveKey(otherRawPublicKey);

		BCryptNative.BCryptKeyHandle otherKeyHandle;
		using (AsymmetricKeyAlgorithmBase other = AlgorithmDescriptor.CreateFactory())
		{
			other.SetKeyData(otherKeyData);
			otherKeyHandle = other._keyHandle;
			// Taking the handle out of the temporary instance keeps its Dispose, at the end of the
			// using block, from releasing the handle that NativeKeyDerivation now holds.
			other._keyHandle = null;
		}

		return new NativeKeyDerivation(_keyHandle, otherKeyHandle);
	}

	/// <summary>
	/// An empty input returns an empty array without calling BCrypt; null throws
	/// ArgumentNullException.
	/// </summary>
	protected virtual byte[] EncryptData(byte[] rgb, VerificationRequest request)
	{
		if (rgb == null) throw new ArgumentNullException("rgb");
		if (rgb.Length == 0) return new byte[0];

		var function = new BCryptNative.EncryptionFunction(BCryptNative.BCryptEncrypt);
		return RunEncryptionFunction(rgb, request, function);
	}

	protected byte[] EncryptDataWithHash(byte[] rgb, VerificationRequest request)
	{
		if (rgb == null) throw new ArgumentNullException("rgb");
		if (rgb.Length == 0) return new byte[0];

		var function = new BCryptNative.EncryptionFunction(BCryptNative.BCryptEncrypt);
		return RunEncryptionFunction(rgb, request, function);
	}

	/// <summary>
	/// Imports the blob as the descriptor's private import type, replacing _keyHandle; CheckStatus
	/// throws on a malformed blob.
	/// </summary>
	protected virtual void ImportNativePrivateKey(byte[] privateKeyData)
	{
		using (var algorithm = new AlgorithmHandle(GetCngAlgorithm()))
		{
			BCryptNative.CheckStatus(BCryptNative.BCryptImportKeyPair(algorithm, _emptyKeyHandle, GetPrivateImportBlobType(), out _keyHandle, privateKeyData, privateKeyData.Length, 0u));
		}
	}

	/// <summary>
	/// SHA-224 is rejected before the padding is checked, so it fails for OAEP and non-OAEP alike.
	/// OAEP also requires the MGF hash to equal the main hash, and its label is carried in
	/// ManagedHashInfo. Non-OAEP passes a zero padding handle with flag value 2, and OAEP passes
	/// flag value 4.
	/// </summary>
	private byte[] RunEncryptionFunction(byte[] data, VerificationRequest request, BCryptNative.EncryptionFunction function)
	{
		if (request.HashAlgorithm == HashingAlgorithmId.SHA224)
			throw new CryptographicException("RSA/OAEP with SHA-224 is not supported for this key.");

		bool isOaep = request.Padding == EncryptionPadding.Oaep;

		ManagedHashInfo paddingInfo;
		if (isOaep)
		{
			if (request.MgfHashAlgorithm != request.HashAlgorithm)
				throw new CryptographicException("RSA/OAEP with mismatched hash algorithms is not supported for this key.");

			paddingInfo = new ManagedHashInfo(request.HashAlgorithm, request.Label);
		}
		else
		{
			paddingInfo = null;
		}

		try
		{
			BCryptNative.BCryptNativeHandle paddingHandle = paddingInfo != null ? (BCryptNative.BCryptNativeHandle)paddingInfo : new BCryptNative.BCryptNativeHandle(IntPtr.Zero);
			uint flags = isOaep ? 4u : 2u;

			int length;
			// Sizing call: there is no output buffer, so only the required length comes back.
			BCryptNative.CheckStatus(function(_keyHandle, data, data.Length, paddingHandle, null, 0, null, 0, out length, flags));

			var result = new byte[length];
			BCryptNative.CheckStatus(function(_keyHandle, data, data.Length, paddingHandle, null, 0, result, length, out length, flags));

			return result;
		}
		finally
		{
			// The padding info is disposed in finally, so it is released even when a BCrypt call
			// throws.
			if (paddingInfo != null)
				paddingInfo.Dispose();
		}
	}

	protected virtual void ImportNativePublicKey(byte[] publicKeyData)
	{
		using (var algorithm = new AlgorithmHandle(GetCngAlgorithm()))
		{
			BCryptNative.CheckStatus(BCryptNative.BCryptImportKeyPair(algorithm, _emptyKeyHandle, GetPublicImportBlobType(), out _keyHandle, publicKeyData, publicKeyData.Length, 0u));
		}
	}

	/// <summary>
	/// Example: after SetPublicKey, HasKey is true but HasPrivateKey is false. EnsureKeyLoaded then
	/// does nothing, and the check below throws "Private key not available."
	/// </summary>
	protected virtual void EnsurePrivateKeyAvailable()
	{
		if (HasKey() && HasPrivateKey)
			return;

		EnsureKeyLoaded();

		if (!HasPrivateKey)
			throw new InvalidOperationException("Private key not available.");
	}

	/// <summary>
	/// Generates a new key pair only when neither a public nor a private key is present.
	/// </summary>
	protected virtual void EnsureKeyLoaded()
	{
		ThrowIfDisposed();
		if (HasKey())
			return;

		CreateKey(null);
	}

	/// <summary>
	/// A key counts as present if either IsKeyLoaded or HasPrivateKey is set.
	/// </summary>
	protected virtual bool HasKey()
	{
		ThrowIfDisposed();
		if (IsKeyLoaded)
			return true;

		return HasPrivateKey;
	}

	protected virtual void ThrowIfDisposed()
	{
		if (_disposed) throw new ObjectDisposedException(GetType().FullName);
	}

	/// <summary>
	/// The cache key includes the current ConfigWarnings.NativeProvider value, so the same name
	/// under a different provider setting is resolved separately.
	/// </summary>
	internal static KeyType GetCachedAlgorithm(string algorithmName)
	{
		var key = new AlgorithmCacheKey(algorithmName, ConfigWarnings.NativeProvider);
		return _keyTypeResolver(key);
	}

	internal static bool IsEcdhSupported() => _ecdhSupported.Value;

	/// <summary>
	/// Throws exception informing user that a key cannot be overwritten by another key
	/// </summary>
	/// <exception cref="InvalidOperationException">Thrown when there is already a key present</exception>
	protected static void ThrowKeyAlreadyPresent() => throw new InvalidOperationException("Key already present.");

	private string GetPrivateExportBlobType() => AlgorithmDescriptor.KeyInfo.ExportPrivateBlobId;

	private string GetPrivateImportBlobType() => AlgorithmDescriptor.KeyInfo.ImportPrivateBlobId;

	private void MarkKeyPairLoaded()
	{
		IsKeyLoaded = true;
		HasPrivateKey = true;
	}

	private string GetPublicExportBlobType() => AlgorithmDescriptor.KeyInfo.ExportPublicBlobId;

	private string GetPublicImportBlobType() => AlgorithmDescriptor.KeyInfo.ImportPublicBlobId;

	private byte[] ExportNativePrivateKey()
	{
		EnsurePrivateKeyAvailable();

		uint length;
		BCryptNative.CheckStatus(BCryptNative.BCryptExportKey(_keyHandle, _emptyKeyHandle, GetPrivateExportBlobType(), null, 0u, out length, 0u));

		var result = new byte[(int)length];
		BCryptNative.CheckStatus(BCryptNative.BCryptExportKey(_keyHandle, _emptyKeyHandle, GetPrivateExportBlobType(), result, length, out length, 0u));

		return result;
	}

	/// <summary>
	/// Maps the signature parameters to a native padding pointer and a flag value. None gives a
	/// zero pointer, flag 0 and no owner. Pkcs1 gives flag 2. Any other mode is treated as PSS,
	/// which needs matching main and MGF hashes and uses flag 8 with the salt length. SHA-224 is
	/// rejected for every mode except None.
	/// </summary>
	private NativeKeyContext CreatePaddingContext(SignaturePadding signatureParameters)
	{
		if (signatureParameters.Padding == PaddingMode2.None)
			return new NativeKeyContext(null, IntPtr.Zero, 0u);

		if (signatureParameters.HashAlgorithm == SignatureHashAlgorithm.SHA224)
			throw new CryptographicException("RSA/PSS with SHA-224 is not supported for this key.");

		if (signatureParameters.Padding == PaddingMode2.Pkcs1)
		{
			var pkcs1Info = new ManagedSignatureInfo(signatureParameters.HashAlgorithm);
			return new NativeKeyContext(pkcs1Info, pkcs1Info.GetNativeHandle(), 2u);
		}

		if (signatureParameters.HashAlgorithm != signatureParameters.MgfHashAlgorithm)
			throw new CryptographicException("RSA/PSS with mismatched hash algorithms is not supported for this key.");

		var pssInfo = new ManagedKeyInfo(signatureParameters.HashAlgorithm, signatureParameters.SaltLength);
		return new NativeKeyContext(pssInfo, pssInfo.GetNativeHandle(), 8u);
	}

	private CngAlgorithm GetCngAlgorithm() => AlgorithmDescriptor.BCryptName;

	/// <summary>
	/// The decision order is: ManagedOnly gives Public; an unknown or unrestricted descriptor gives
	/// Public; a restricted name that does not start with "ecdh-" gives Private; a restricted ECDH
	/// name gives Private when the probe succeeded and Secret when it did not. Example: a
	/// restricted "ecdh-sha2-nistp256" with a failed probe resolves to Secret.
	/// </summary>
	private static KeyType ResolveKeyType(AlgorithmCacheKey key)
	{
		if (ConfigWarnings.ManagedOnly)
			return KeyType.Public;

		string algorithmName = key.AlgorithmName;
		SshAlgorithmDescriptor descriptor = SshAlgorithmDescriptor.FromName(algorithmName);
		if (descriptor == null || !descriptor.IsRestricted)
			return KeyType.Public;

		if (!algorithmName.StartsWith("ecdh-", StringComparison.Ordinal))
			return KeyType.Private;

		if (!_ecdhSupported.Value)
			return KeyType.Secret;

		return KeyType.Private;
	}

	/// <summary>
	/// Probes support by running a real P-256 exchange between two fresh EcdhKeyExchange instances.
	/// Only a CryptographicException maps to false; any other exception propagates out of the Lazy
	/// value.
	/// </summary>
	private static bool CheckEcdhSupport()
	{
		SshAlgorithmDescriptor descriptor = SshAlgorithmDescriptor.FromName("ecdh-sha2-nistp256");
		if (descriptor == null || !descriptor.IsRestricted)
			return false;

		try
		{
			using (var first = new EcdhKeyExchange(descriptor))
			using (var second = new EcdhKeyExchange(descriptor))
			{
				byte[] publicKey = second.ExportPublicKey().GetPublicKeyBytes();
				using (KeyDerivationBase derivation = first.CreateTransform(publicKey))
				{
					var parameters = new KeyDerivationParameters { MacAlgorithm = "TRUNCATE" };
					derivation.DeriveKey(parameters);
					return true;
				}
			}
		}
		catch (CryptographicException)
		{
			return false;
		}
	}

	/// <summary>
	/// Returns null rather than throwing when ECDH is unsupported. The derived bytes are reversed
	/// before they are returned; for example, derived 01 02 03 comes back as 03 02 01.
	/// </summary>
	protected virtual byte[] DeriveSecret(byte[] otherRawPublicKey)
	{
		if (!IsEcdhSupported())
			return null;

		using (KeyDerivationBase derivation = DeriveSharedKey(otherRawPublicKey))
		{
			var parameters = new KeyDerivationParameters { MacAlgorithm = "TRUNCATE" };
			byte[] secret = derivation.DeriveKey(parameters);
			Array.Reverse<byte>(secret);
			return secret;
		}
	}

	/// <summary>
	/// Base behaviour: algorithms that do not override this cannot be used with DeriveSharedKey or
	/// DeriveSecret.
	/// </summary>
	protected virtual byte[] DeriveKey(byte[] otherRawPublicKey) => throw new CryptographicException("Key derivation is not supported by this algorithm.");

	/// <summary>
	/// Value-equality key for the key-type cache; it pairs an algorithm name with the provider
	/// setting.
	/// </summary>
	private class AlgorithmCacheKey : IEquatable<AlgorithmCacheKey>
	{
		public AlgorithmCacheKey(string algorithmName, bool useNativeProvider)
		{
			AlgorithmName = algorithmName;
			UseNativeProvider = useNativeProvider;
		}

		public string AlgorithmName { get; set; }
		public bool UseNativeProvider { get; set; }

		public bool Equals(AlgorithmCacheKey other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return string.Equals(AlgorithmName, other.AlgorithmName) && UseNativeProvider == other.UseNativeProvider;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			return Equals((AlgorithmCacheKey)obj);
		}

		/// <summary>
		/// A null name contributes 0 to the hash, so keys with a null name remain hashable.
		/// </summary>
		public override int GetHashCode() => unchecked(((!ReferenceEquals(AlgorithmName, null) ? AlgorithmName.GetHashCode() : 0) * 397) ^ UseNativeProvider.GetHashCode());

		public static bool operator ==(AlgorithmCacheKey left, AlgorithmCacheKey right) => Equals(left, right);

		public static bool operator !=(AlgorithmCacheKey left, AlgorithmCacheKey right) => !Equals(left, right);
	}

	/// <summary>
	/// Ties a native padding pointer and its flag value to the managed object that owns the memory
	/// behind the pointer, so disposing the context frees that memory.
	/// </summary>
	private class NativeKeyContext : IDisposable
	{
		public NativeKeyContext(IDisposable owner, IntPtr handle, uint flags)
		{
			Owner = owner;
			Handle = handle;
			Flags = flags;
		}

		public uint Flags { get; private set; }
		public IntPtr Handle { get; private set; }
		private IDisposable Owner { get; set; }

		/// <summary>
		/// Disposes the owner only once, then zeroes Handle; a context with no owner, as for None
		/// padding, releases nothing.
		/// </summary>
		public void Dispose()
		{
			if (Owner == null)
			{
				return;
			}
			Owner.Dispose();
			Owner = null;
			Handle = IntPtr.Zero;
		}
	}
}
