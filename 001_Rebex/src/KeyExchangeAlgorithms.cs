/*
 * Holds symmetric cipher settings, registers shared key-blob and key-info helpers, and defines
 * asymmetric key classes on AsymmetricKeyAlgorithmBase: two key-agreement types (Diffie-Hellman
 * and elliptic-curve), an RSA signature key that filters hash choices by key size, and a general
 * signer/verifier. The key classes share one pattern: each public method first calls
 * ThrowIfDisposed, then delegates to a base-class helper (DeriveSharedKey, DeriveSecret, SignHash,
 * VerifySignature). The agreement classes override DeriveKey to turn a peer value into a key blob
 * for the base class. Extension methods expand KeySizes ranges into concrete sizes.
 */
#nullable disable
using System;
using System.Linq;

internal class CipherContext {
	private AlgorithmHandle algorithm;
	
	private CipherDirection transformMode;
	
	private byte[] key;
	
	private int keySize;
	
	/// <summary>
	/// The only property with a public setter, so this value can change after construction while
	/// the other settings stay fixed.
	/// </summary>
	private int? extraSize;
	
	private byte[] initialVector;
	
	public CipherContext(AlgorithmHandle algorithmHandle, CipherDirection transformMode, byte[] key, int keySize, byte[] initialVector, int? extraSize) {
		// The mode is checked before the null checks, so a bad mode is reported even when other
		// arguments are also null; any value other than Encrypt or Decrypt is rejected, including
		// integers cast to the enum.
		if (transformMode != CipherDirection.Encrypt && transformMode != CipherDirection.Decrypt) {
			throw new ArgumentException("transformMode");
		}
		if (algorithmHandle == null) {
			throw new ArgumentNullException("algorithmHandle");
		}
		if (key == null) {
			throw new ArgumentNullException("key");
		}
		// Only the sign is checked: zero or negative throws, and nothing compares keySize with
		// key.Length.
		if (keySize <= 0) {
			throw new ArgumentOutOfRangeException("keySize");
		}
		Algorithm = algorithmHandle;
		TransformMode = transformMode;
		Key = ArrayCopier.Copy(key);
		KeySize = keySize;
		ExtraSize = extraSize;
		// A null initial vector is allowed and stays null.
		InitialVector = initialVector == null ? null : ArrayCopier.Copy(initialVector);
	}
	
	public AlgorithmHandle Algorithm {
		get {
			return algorithm;
		}
		private set {
			algorithm = value;
		}
	}
	
	public CipherDirection TransformMode {
		get {
			return transformMode;
		}
		private set {
			transformMode = value;
		}
	}
	
	public byte[] Key {
		get {
			return key;
		}
		private set {
			key = value;
		}
	}
	
	public int KeySize {
		get {
			return keySize;
		}
		private set {
			keySize = value;
		}
	}
	
	public int? ExtraSize {
		get {
			return extraSize;
		}
		set {
			extraSize = value;
		}
	}
	
	public byte[] InitialVector {
		get {
			return initialVector;
		}
		private set {
			initialVector = value;
		}
	}
}
/// <summary>
/// The static constructor creates each helper once, so every caller of a getter gets the same
/// shared instance.
/// </summary>
internal static class ExchangeAlgorithms {
	private static readonly IKeyBlobConverter primaryKeyExchange;
	
	private static readonly IKeyBlobConverter curveKeyExchange;
	
	private static readonly IKeyBlobConverter fallbackKeyExchange;
	
	private static readonly IKeyInfoFormat signatureProvider;
	
	private static readonly IKeyBlobConverter diffieHellmanKeyExchange;
	
	public static IKeyBlobConverter PrimaryKeyExchange {
		get {
			return primaryKeyExchange;
		}
	}
	
	public static IKeyBlobConverter CurveKeyExchange {
		get {
			return curveKeyExchange;
		}
	}
	
	public static IKeyBlobConverter FallbackKeyExchange {
		get {
			return fallbackKeyExchange;
		}
	}
	
	public static IKeyInfoFormat SignatureProvider {
		get {
			return signatureProvider;
		}
	}
	
	public static IKeyBlobConverter DiffieHellmanKeyExchange {
		get {
			return diffieHellmanKeyExchange;
		}
	}
	
	static ExchangeAlgorithms() {
		primaryKeyExchange = new RsaKeyBlobConverter();
		curveKeyExchange = new DsaKeyBlobConverter();
		fallbackKeyExchange = new DsaV2KeyBlobConverter();
		signatureProvider = new RsaPublicKeyFormatter();
		diffieHellmanKeyExchange = new DhKeyBlobCodec();
	}
}
[System.Security.SecuritySafeCritical]
internal class DiffieHellmanKeyExchange : AsymmetricKeyAlgorithmBase, IKeyExchange, IKeyAgreement, IDiffieHellmanKey {
	public DiffieHellmanKeyExchange(SshAlgorithmDescriptor descriptor) :
		base(descriptor) {
	}
	
	/// <summary>
	/// Key agreement only, so this reports false for every padding and hash.
	/// </summary>
	public override bool CanSign(SignaturePadding padding) {
		return false;
	}
	
	public byte[] GetKeyBlob() {
		return DhKeyBlobCodec.GetDhPublicValue(ExportPublicKeyData());
	}
	
	public virtual KeyDerivationBase CreateTransform(byte[] otherPublicValue) {
		ThrowIfDisposed();
		return DeriveSharedKey(otherPublicValue);
	}
	
	public byte[] ProcessPublicValue(byte[] otherPublicValue) {
		ThrowIfDisposed();
		// Unlike the elliptic-curve variant, the Diffie-Hellman secret goes through
		// ArrayCopier.Normalize before it is returned.
		return ArrayCopier.Normalize(DeriveSecret(otherPublicValue));
	}
	
	public void ImportParameters(Rebex.Security.Cryptography.DiffieHellmanParameters parameters) {
		// The private blob is imported when X is present, so a key that has both is loaded with
		// its private part. When X and Y are both missing, new key material is created from the same
		// parameters.
		if (parameters.X != null && parameters.X.Length != 0) {
			byte[] array2 = DhKeyBlobCodec.ExportDhKeyBlob(parameters, true, true);
			ImportPrivateKeyData(array2);
		} else if (parameters.Y != null && parameters.Y.Length != 0) {
			byte[] array = DhKeyBlobCodec.ExportDhKeyBlob(parameters, false, true);
			LoadKeyData(array);
		} else {
			// Only parameters with neither X nor Y reach this branch.
			CreateKey(parameters);
		}
	}
	
	public override void SetPublicKey(Rebex.Security.Cryptography.Pkcs.PublicKeyInfo publicKey) {
		ThrowIfDisposed();
		throw new NotSupportedException();
	}
	
	public Rebex.Security.Cryptography.DiffieHellmanParameters ExportParameters(bool includePrivateParameters) {
		ThrowIfDisposed();
		// Exporting from an instance with no key creates one from null parameters first, so this
		// call has a side effect on a fresh object.
		if (!HasKey()) {
			CreateKey(null);
		}
		// If private data is requested but the key has none, the public parameters are returned
		// without an error.
		if (includePrivateParameters && HasPrivateKey) {
			return DhKeyBlobCodec.ImportDhPrivateKeyBlob(ExportPrivateKeyData());
		}
		return DhKeyBlobCodec.ImportDhPublicKeyBlob(ExportPublicKeyData());
	}
	
	protected override byte[] DeriveKey(byte[] publicValue) {
		// The peer's Y is swapped into our own domain parameters and then encoded with the same
		// flags as the Y-only import path in ImportParameters, so the base class receives the peer
		// value as a public key blob.
		Rebex.Security.Cryptography.DiffieHellmanParameters dfp = DhKeyBlobCodec.ImportDhPublicKeyBlob(ExportPublicKeyData());
		dfp.Y = publicValue;
		return DhKeyBlobCodec.ExportDhKeyBlob(dfp, false, true);
	}
}
[System.Security.SecuritySafeCritical]
internal class RsaSignatureKey : AbstractSignatureEngine {
	public override bool CanSign(SignaturePadding padding) {
		// Only the default padding qualifies. MD5, SHA1 and MD4 are limited to keys up to 2048
		// bits, so a 3072-bit key with SHA1 gives false while SHA256 gives true; any other hash
		// gives false.
		if (padding.Padding == PaddingMode2.Default) {
			switch (padding.HashAlgorithm) {
				case Rebex.Security.Certificates.SignatureHashAlgorithm.MD5:
				case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1:
				case Rebex.Security.Certificates.SignatureHashAlgorithm.MD4:
					return KeySize <= 2048;
				case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA256:
				case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA384:
				case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA512:
					return true;
			}
		}
		return false;
	}
	
	public RsaSignatureKey(SshAlgorithmDescriptor descriptor) :
		base(descriptor) {
	}
}
[System.Security.SecuritySafeCritical]
internal class EcdhKeyExchange : AsymmetricKeyAlgorithmBase, IKeyExchange, IKeyAgreement, IVerifier {
	public EcdhKeyExchange(SshAlgorithmDescriptor descriptor) :
		base(descriptor) {
	}
	
	public override bool CanSign(SignaturePadding padding) {
		return false;
	}
	
	public virtual KeyDerivationBase CreateTransform(byte[] otherPublicValue) {
		ThrowIfDisposed();
		return DeriveSharedKey(otherPublicValue);
	}
	
	public byte[] ProcessPublicValue(byte[] otherPublicValue) {
		ThrowIfDisposed();
		return DeriveSecret(otherPublicValue);
	}
	
	protected override byte[] DeriveKey(byte[] privateValue) {
		CurveKind dgu = EcKeyBlobs.ToPrivateCurve(AlgorithmDescriptor.Identity.Key);
		// The flag is true only for this exact identity name; every other curve is encoded with
		// false.
		bool dgv = AlgorithmDescriptor.Identity.Name == "ecdh-sha2-curve25519";
		// The blob length comes from the descriptor's key size in bytes, not from the length of
		// privateValue.
		AsymmetricKeySize dgy = AlgorithmDescriptor.KeyInfo.KeySize;
		return EcKeyBlobs.EncodeEcPrivateBlob(privateValue, dgu, dgy.SizeInBytes, dgv);
	}
}
[System.Security.SecuritySafeCritical]
internal class SignatureHashKey : AsymmetricKeyAlgorithmBase, ISigner, IVerifier {
	public SignatureHashKey(SshAlgorithmDescriptor descriptor) :
		base(descriptor) {
	}
	
	public override bool CanSign(SignaturePadding padding) {
		ThrowIfDisposed();
		// Every hash with the default padding is accepted except MD5SHA1, and unlike the other
		// CanSign overrides this one throws on a disposed key.
		if (padding.Padding == PaddingMode2.Default && padding.HashAlgorithm != Rebex.Security.Certificates.SignatureHashAlgorithm.MD5SHA1) {
			return true;
		}
		return false;
	}
	
	public virtual byte[] CreateSignature(byte[] hash, SignaturePadding padding) {
		ThrowIfDisposed();
		return SignHash(hash, padding);
	}
	
	public virtual bool VerifySignature2(byte[] hash, byte[] signature, SignaturePadding padding) {
		ThrowIfDisposed();
		return VerifySignature(hash, signature, padding);
	}
}
internal static class KeySizesExtensions {
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Not applicable")]
	public static System.Collections.Generic.IEnumerable<int> EnumerateLegalSizes(this System.Security.Cryptography.KeySizes keySizes) {
		if (keySizes == null) {
			throw new ArgumentNullException("keySizes");
		}
		// Sizes run from MinSize to MaxSize in SkipSize steps: Min 512, Max 1024, Skip 64 yields
		// 512, 576 and so on up to 1024, nine values. When MinSize is greater than MaxSize,
		// nothing is yielded.
		for (int keySize = keySizes.MinSize; keySize <= keySizes.MaxSize; keySize += keySizes.SkipSize) {
			yield return keySize;
			// With a zero or negative step the loop could never advance, so only MinSize is
			// produced.
			if (keySizes.SkipSize <= 0) {
				yield break;
			}
		}
	}
	
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "ArgumentNullException is thrown with appropriate error message.")]
	public static System.Collections.Generic.IEnumerable<int> EnumerateAllLegalSizes(this System.Collections.Generic.IEnumerable<System.Security.Cryptography.KeySizes> keySizesCollection) {
		if (keySizesCollection == null) {
			throw new ArgumentNullException("keySizesCollection");
		}
		// This method is not an iterator, so a null collection throws at once. Ranges are
		// flattened in order with duplicates kept, and a null element throws only when enumeration
		// reaches it.
		return keySizesCollection.SelectMany((System.Security.Cryptography.KeySizes sizes) => sizes.EnumerateLegalSizes());
	}
}
