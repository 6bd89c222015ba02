/*
 * Wraps a Windows CNG key handle so that signing, RSA decryption, key deletion and public or
 * private key export all go through NCrypt calls. The constructor reads the key's "Algorithm
 * Group" property once to fix algorithmId, and the support checks, signing, decryption and export
 * all branch on that value. Each NCrypt call with variable-length output (signing, decryption,
 * property reads, export) is made twice: first with a null buffer to learn the size, then again
 * with a buffer of that size. Most public members start with ThrowIfDisposed, and ReleaseUnmanaged
 * passes handle cleanup to ReleaseHandles.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

#pragma warning disable 1591

[Platform("windows")]
[System.Security.SecuritySafeCritical]
internal partial class CngAsymmetricKey : AsymmetricKeyWrapper
{
	/// <summary>
	/// Used when no SSH algorithm descriptor with a specification matches the exported key info;
	/// {0} receives that AsymmetricKeyInfo.
	/// </summary>
	private const string invalidKeyMessage = "Could not find parser for the: {0}";

	/// <summary>
	/// Joined with the key size in bits to name a curve when the EC public blob is not generic, so
	/// a 256-bit key gives "nistp256".
	/// </summary>
	private const string NIST_PREFIX = "nistp";

	/// <summary>
	/// Set only in the constructor; a group name outside the switch leaves it at -1, which makes
	/// both support checks return false and DecryptData throw.
	/// </summary>
	private readonly AsymmetricKeyAlgorithmId algorithmId;

	/// <summary>
	/// Native key handle passed to every NCrypt call in this class.
	/// </summary>
	private readonly IntPtr keyHandle;

	private readonly bool ownHandle;

	private readonly IntPtr providerHandle;

	/// <summary>
	/// Set only after NCryptDeleteKey succeeds, just before the wrapper disposes itself.
	/// </summary>
	private bool keyDeleted;

	/// <summary>
	/// Initializes a new instance of the <see cref="CngAsymmetricKey"/> class.
	/// </summary>
	/// <param name="kh">Handle to CNG the key.</param>
	/// <param name="ph">Pointer to CNG key storage provider.</param>
	/// <param name="getCspParameters">Function which returns <see cref="CspParameters"/> for KSP.</param>
	/// <param name="ownHandle">A Boolean value indicating whether <paramref name="kh"/> should be released after use.</param>
	public CngAsymmetricKey(IntPtr kh, IntPtr ph, Func<CspParameters> getCspParameters, bool ownHandle)
		: base(getCspParameters)
	{
		keyHandle = kh;
		providerHandle = ph;
		this.ownHandle = ownHandle;
		// keyHandle must already be assigned here because Get reads the property through it; the
		// group name arrives as UTF-16 with trailing NULs removed.
		string algid = this.Get("Algorithm Group");

	switch (algid)
	{
		case "RSA":
		this.algorithmId = AsymmetricKeyAlgorithmId.RSA;
		break;
	case "DSA":
		this.algorithmId = AsymmetricKeyAlgorithmId.DSA;
		break;
	case "ECDSA":
		this.algorithmId = AsymmetricKeyAlgorithmId.ECDsa;
		break;
		case "ECDH":
		this.algorithmId = AsymmetricKeyAlgorithmId.ECDH;
		break;
		case "DH":
		this.algorithmId = AsymmetricKeyAlgorithmId.DiffieHellman;
		break;
		default:
		// Any other group name, or one that differs in case, falls through to this marker value.
		this.algorithmId = (AsymmetricKeyAlgorithmId)(-1);
		break;
	}

	}

	/// <summary>
	/// Determines whether the Cryptography Next Generation (CNG) key storage and cryptographic services are available.
	/// </summary>
	public static bool IsCngAvailable
	{
		// CNG counts as available only if the system is not at the Windows 2000 level and the
		// validator also reports CNG support.
		get { return !RsaKeyStructure.IsWindows2000AndMinimal && ArgumentValidator.IsCNGSupported; }
	}

	/// <summary>
	/// Determines whether a given <see cref="SignaturePadding"/> is supported for use with this signature provider instance.
	/// </summary>
	public override bool SupportsSignatureHash(SignaturePadding digest)
	{
		AsymmetricKeyAlgorithmId keyId = this.algorithmId;

		switch (keyId)
		{
			// RSA accepts PKCS#1 v1.5, or PSS only when the MGF hash equals the message hash; PSS
			// with SHA256 and an SHA1 MGF returns false.
			case AsymmetricKeyAlgorithmId.RSA:
				if (!(digest.Padding == PaddingMode2.PKCS
					|| digest.Padding == PaddingMode2.PKCS_PSS && digest.HashAlgorithm == digest.MgfHashAlgorithm))
					return false;
				break;
			case AsymmetricKeyAlgorithmId.ECDsa:
				if (digest.Padding != PaddingMode2.ECDSA)
					return false;
				if (digest.HashAlgorithm == SignatureHashAlgorithm.MD5SHA1)
					return false;
				break;
			// DSA, ECDH, DH and unrecognized keys cannot sign through this wrapper.
			default:
				return false;
		}

		// check whether the hash algorithm is supported
		var hashAlg = digest.HashAlgorithm;
		// Second gate on the hash itself: only SHA-1 and the SHA-2 sizes listed pass, so MD5SHA1
		// is rejected for RSA here as well.
		switch (hashAlg)
		{
			case SignatureHashAlgorithm.MD5SHA1:
				return false;
			case SignatureHashAlgorithm.SHA1:
			case SignatureHashAlgorithm.SHA256:
			case SignatureHashAlgorithm.SHA384:
			case SignatureHashAlgorithm.SHA512:
				return true;
			default:
				return false;
		}
	}

	[System.Security.SecuritySafeCritical]
	public override byte[] SignHash(byte[] hash, SignaturePadding digest)
	{
		ThrowIfDisposed();

		// the algorithm is not supported for CNG
		if (digest.HashAlgorithm == SignatureHashAlgorithm.MD5SHA1)
			throw new CryptographicException("MD5SHA1 signatures are not supported for CNG keys.");

		// Holds whichever native padding structure gets built, so that the finally block frees it
		// even when an NCrypt call throws.
		IDisposable toDispose = null;

		try
		{
			PaddingMode2 padding = digest.Padding;
			IntPtr paddingInfo;
			int paddingMode;

			if (this.algorithmId == AsymmetricKeyAlgorithmId.RSA)
			{
				if (padding == PaddingMode2.PKCS)
				{
					// the padding info holds a pointer to the hash algorithm name, followed by the name itself
					byte[] hashAlgorithm = Encoding.Unicode.GetBytes(digest.HashAlgorithm.ToString() + "\0");
					// Layout is a pointer-sized slot followed by the UTF-16 name with its
					// terminator, and the slot points back into this same buffer just past itself;
					// on 64-bit with SHA256 that is 8 + 14 = 22 bytes.
					var buffer = new NativeBuffer(IntPtr.Size + hashAlgorithm.Length);
					toDispose = buffer;
					buffer.WriteIntPtr(0, new IntPtr(buffer.GetPointer().ToInt64() + IntPtr.Size));
					buffer.WriteBytes(hashAlgorithm, 0, hashAlgorithm.Length, IntPtr.Size);
					paddingInfo = buffer.GetPointer();
					// Mode value that goes with the pointer-to-name padding info built just above.
					paddingMode = 2;
				}
				else if (padding == PaddingMode2.PKCS_PSS)
				{
					// see https://msdn.microsoft.com/en-us/library/windows/desktop/bb931421.aspx
					if (digest.HashAlgorithm != digest.MgfHashAlgorithm)
						throw new CryptographicException("RSA/PSS with mismatched hash algorithms is not supported for this key.");

					// Holds the hash and salt length for PSS; its IntPtr conversion supplies the
					// padding info pointer, so it must stay alive until the finally block.
					var pssInfo = new ManagedKeyInfo(digest.HashAlgorithm, digest.SaltLength);
					toDispose = pssInfo;
					paddingInfo = (IntPtr)pssInfo;
					paddingMode = 8;
				}
				else
				{
					throw new CryptographicException("Padding scheme is not supported for this algorithm.");
				}
			}
			else
			{
				// no padding info is used for ECDSA
				if (padding != PaddingMode2.ECDSA)
					throw new CryptographicException("Padding scheme is not supported for this algorithm.");
				paddingInfo = IntPtr.Zero;
				paddingMode = 0;
			}

			int size;

			// Size query: no output buffer is passed, so NCrypt only reports how many bytes the
			// signature needs.
			int result = RsaKeyStructure.NCryptSignHash(
				keyHandle, paddingInfo, hash, hash.Length, null, 0, out size, paddingMode);
			if (result != 0)
				throw new CryptographicException(StringFormatter.Format("Unable to prepare to sign hash using CNG key (0x{0:X8}).", new object[] { result }));

			byte[] signature = new byte[size];
			result = RsaKeyStructure.NCryptSignHash(
				keyHandle, paddingInfo, hash, hash.Length, signature, size, out size, paddingMode);
			if (result != 0)
				throw new CryptographicException(StringFormatter.Format("Unable to sign hash using CNG key (0x{0:X8}).", new object[] { result }));

			// The second call reports the bytes actually written, which can be fewer than were
			// allocated, so the result is cut to that size.
			return ArrayCopier.Get(signature, 0, size);
		}
		finally
		{
			if (toDispose != null)
				toDispose.Dispose();
		}
	}

	/// <summary>
	/// Only RSA keys qualify, and only when the MGF and message hashes match; the padding kind is
	/// not checked here, so DecryptData can still reject the request.
	/// </summary>
	public override bool SupportsPadding(VerificationRequest asymmetric)
	{
		AsymmetricKeyAlgorithmId keyId = this.algorithmId;

		switch (keyId)
		{
			case AsymmetricKeyAlgorithmId.RSA:
				break;
			default:
				return false;
		}

		if (asymmetric.MgfHashAlgorithm != asymmetric.HashAlgorithm)
			return false;

		return true;
	}

	[System.Security.SecuritySafeCritical]
	public override byte[] DecryptData(byte[] content, VerificationRequest asymmetric)
	{
		ThrowIfDisposed();

		if (this.algorithmId != AsymmetricKeyAlgorithmId.RSA)
			throw new CryptographicException("Decryption is only supported with RSA algorithm.");

		ManagedHashInfo disposable;
		int flag;
		switch (asymmetric.Padding)
		{
			case EncryptionPadding.Pkcs1:
				disposable = null;
				// NCRYPT_PAD_PKCS1_FLAG
				flag = 2;
				break;
			case EncryptionPadding.Oaep:
				if (asymmetric.MgfHashAlgorithm != asymmetric.HashAlgorithm)
					throw new CryptographicException("RSA/OAEP with mismatched hash algorithms is not supported for this key.");
				// Carries the OAEP hash and label; its IntPtr conversion becomes the padding info,
				// and it is disposed in the finally block.
				disposable = new ManagedHashInfo(asymmetric.HashAlgorithm, asymmetric.Label);
				// NCRYPT_PAD_OAEP_FLAG
				flag = 4;
				break;
			default:
				throw new CryptographicException("Padding scheme is not supported for this algorithm.");
		}

		try
		{
			IntPtr paddingInfo = (disposable != null) ? (IntPtr)disposable : IntPtr.Zero;

			ThrowIfDisposed();

			// Starts at -1 so that a call which never writes the size is caught by the size < 0
			// check.
			int size = -1;
			int result = RsaKeyStructure.NCryptDecrypt(
				keyHandle, content, content.Length, paddingInfo, null, 0, out size, flag);
			if (result != 0 || size < 0)
				throw new CryptographicException(StringFormatter.Format("Unable to decrypt value using CNG key (0x{0:X8}).", new object[] { result }));

			byte[] decrypted = new byte[size];
			result = RsaKeyStructure.NCryptDecrypt(
				keyHandle, content, content.Length, paddingInfo, decrypted, size, out size, flag);
			if (result != 0)
				throw new CryptographicException(StringFormatter.Format("Unable to decrypt value using CNG key (0x{0:X8}).", new object[] { result }));

			// Decrypted output is usually shorter than the size from the first call, so the buffer
			// is cut to the length reported by the second call.
			decrypted = ArrayCopier.Get(decrypted, 0, size);
			return decrypted;
		}
		finally
		{
			if (disposable != null)
				((IDisposable)disposable).Dispose();
		}
	}

	/// <summary>
	/// Deletes the key from the key storage provider.
	/// </summary>
	/// <param name="deletePersisted">
	/// <b>true</b> to delete the key silently; <b>false</b> otherwise.
	/// </param>
	/// <param name="strictMode">
	/// <b>true</b> if it should throw a <see cref="CryptographicException" /> when the key cannot be deleted;
	/// <b>false</b> if the failure should be quietly ignored.
	/// </param>
	public void DeleteKey(bool deletePersisted, bool strictMode)
	{
		ThrowIfDisposed();

		// deletePersisted only switches this flag value; it is passed to NCryptDeleteKey
		// unchanged.
		int flags = deletePersisted ? 64 : 0;
		int result = RsaKeyStructure.NCryptDeleteKey(keyHandle, flags);
		if (result != 0)
		{
			if (strictMode)
				throw new CryptographicException(StringFormatter.Format("Unable to delete CNG key (0x{0:X8}).", new object[] { result }));
			// In non-strict mode a failed delete returns here with keyDeleted still false and the
			// wrapper not disposed.
			return;
		}
		// After a successful delete the wrapper marks the key as deleted and disposes itself, so
		// it should not be used afterwards.
		this.keyDeleted = true;
		this.Dispose();
	}

	/// <summary>
	/// Returns a value indicating whether there exists a key with the current parameters in the current key store.
	/// </summary>
	public static bool Exists(CspParameters cspParameters)
	{
		// A null result from AcquireCng counts as "not found"; the using block accepts null and
		// disposes the wrapper only when one was returned.
		using (var returnedCng = AcquireCng(cspParameters, true, false))
			return returnedCng != null;
	}

	/// <summary>
	/// Exports the public key information for an asymmetric algorithm.
	/// </summary>
	public PublicKeyInfo ExportPublicKey()
	{
		ThrowIfDisposed();

		// EC keys (ECDSA and ECDH) export as ECCPUBLICBLOB and all other keys as PUBLICBLOB.
		bool isEC = UsesECKey();
		string blobType = (isEC) ? "ECCPUBLICBLOB" : "PUBLICBLOB";
		byte[] blob;
		AsymmetricKeyInfo asnObject;

		blob = this.Export(true, blobType);
		// The key size comes from the first four bytes of the "Length" property, read as an Int32.
		asnObject = new AsymmetricKeyInfo
		{
			AlgorithmId = this.algorithmId,
			KeySizeInBits = BitConverter.ToInt32(this.GetProp("Length"), 0)
		};

		// Must run after KeySizeInBits is set, because the fallback curve name is built from it.
		ImportECDomainParameters(blob, asnObject);

		// The descriptor is chosen from the algorithm, size and curve, and its specification then
		// decodes the same blob that was exported above.
		SshAlgorithmDescriptor descriptor = SshAlgorithmDescriptor.FromBCryptTraits(asnObject);
		if (descriptor == null || !descriptor.KeyInfo.HasSpecification)
			throw new CryptographicException(StringFormatter.Format(invalidKeyMessage, new object[] { asnObject }));

		return descriptor.KeyInfo.Specification.DecodePublicKey(blob);
	}

	private void ImportECDomainParameters(byte[] blob, AsymmetricKeyInfo asnObject)
	{
		if (!this.UsesECKey())
			return;

		// A generic blob does not fix a NIST curve, so the name comes from the ECCCurveName
		// property in lower case; otherwise the size gives it, so 384 bits becomes "nistp384".
		if (EcKeyBlobs.IsGenericKeyBlob(blob))
			asnObject.Curve = this.Get("ECCCurveName").ToLowerInvariant();
		else
			asnObject.Curve = NIST_PREFIX + asnObject.KeySizeInBits.ToString();
	}

	private bool UsesECKey()
	{
		return this.algorithmId == AsymmetricKeyAlgorithmId.ECDsa
			|| this.algorithmId == AsymmetricKeyAlgorithmId.ECDH;
	}

	/// <summary>
	/// Exports asymmetric private key information as a <see cref="PrivateKeyInfo"/>.
	/// </summary>
	[System.Security.SecuritySafeCritical]
	public override PrivateKeyInfo ExportPrivateKey(bool exportParameters)
	{
		ThrowIfDisposed();

		// FIPS mode restrictions
		if (algorithmId == AsymmetricKeyAlgorithmId.RSA && ArgumentValidator.IsFipsModeEnabled && !ArgumentValidator.IsWindows8OrLater)
		{
			// An RSA key under FIPS mode before Windows 8 takes a separate path that does not ask
			// for the PKCS#8 format.
			return this.ExportV1PrivateKey(exportParameters);
		}

		// In every other case CNG produces a PKCS#8 blob, which PrivateKeyInfo loads directly with
		// no password.
		byte[] blob = Export(exportParameters, "PKCS8_PRIVATEKEY");

		var privateKey = new PrivateKeyInfo();

		privateKey.Load(blob, null);

		return privateKey;
	}

	private PrivateKeyInfo ExportV1PrivateKey(bool exportParameters)
	{
		// The full RSA private blob is decoded into RSAParameters, which are then passed through
		// RsaManaged to build the PrivateKeyInfo.
		byte[] blob = Export(exportParameters, "RSAFULLPRIVATEBLOB");
		RSAParameters parameters = ExchangeAlgorithms.PrimaryKeyExchange.DecodePrivateKey(blob).GetRSAParameters();

		parameters.D = null;

		if (ConfigWarnings.IsWindowsVista)
			throw new CryptographicException("Unable to export RSA CNG private key on Windows Vista in FIPS-only mode.");

		// create PrivateKeyInfo instance based on specified parameters
		var rsa = new RsaManaged();
		rsa.ImportParameters(parameters);
		return new PrivateKeyInfo(rsa.ExportParameters(true));
	}

	[System.Security.SecuritySafeCritical]
	protected override void ReleaseUnmanaged()
	{
		ReleaseHandles();
	}

	internal static CngAsymmetricKey FromPrivateKey(PrivateKeyInfo privateKey, CngKeyParameters cspParameters)
	{
		if (privateKey == null)
			throw new ArgumentNullException("privateKey");

		ConvertKeyBlob(privateKey, cspParameters);
		// ConvertKeyBlob receives the caller's parameters first; the key is then opened with the
		// parameters rewritten by FixCspParameters.
		return AcquireCng(FixCspParameters(cspParameters), true, true);
	}

	private static void FreeProvider(IntPtr providerHandle)
	{
		RsaKeyStructure.ThrowCngError(
			RsaKeyStructure.NCryptFreeObject(providerHandle));
	}

	private static IntPtr OpenSoftwareCngProvider()
	{
		IntPtr providerHandle;
		RsaKeyStructure.ThrowCngError(
			RsaKeyStructure.NCryptOpenStorageProvider(
				out providerHandle, "Microsoft Software Key Storage Provider", 0));
		return providerHandle;
	}

	/// <summary>
	/// Converts parameters.
	/// </summary>
	/// <param name="cspParameters">The parameters given by user.</param>
	/// <returns>The downgrade CspParameters for CNG.</returns>
	private static CspParameters FixCspParameters(CngKeyParameters cspParameters)
	{
		// Provider type 0 with the software key storage provider name; only the container name and
		// the machine-store choice are taken from the caller, and KeyNumber is reset to 0.
		var ret = new CspParameters(0, "Microsoft Software Key Storage Provider", cspParameters.KeyContainerName);
		if (cspParameters.UseMachineKeyStore)
			ret.Flags |= CspProviderFlags.UseMachineKeyStore;
		ret.KeyNumber = 0;

		return ret;
	}

	private static void FinalizeKey(IntPtr keyHandle)
	{
		RsaKeyStructure.ThrowCngError(
			RsaKeyStructure.NCryptFinalizeKey(keyHandle, 0u));
	}

	private static void SetExportPolicy(IntPtr keyHandle)
	{
		// https://msdn.microsoft.com/en-us/library/windows/desktop/aa376322(v=vs.85).aspx
		// allow export and plaintext export
		byte[] policy = BitConverter.GetBytes(3);
		RsaKeyStructure.ThrowCngError(
			RsaKeyStructure.NCryptSetProperty(
				keyHandle, "Export Policy",
				policy, policy.Length, 0u));
	}

	private static byte[] Serialize(PrivateKeyInfo privateKey)
	{
		var s = new MemoryStream();
		privateKey.Save(s);
		return s.ToArray();
	}

	private byte[] GetProp(string name)
	{
		ThrowIfDisposed();

		// Same size-then-fill pattern as signing: -1 lets a call that never writes the size fail
		// the check.
		int actualSize = -1;
		int result = RsaKeyStructure.NCryptGetProperty(
			this.keyHandle, name, null, 0, out actualSize, 0);
		if (result != 0 || actualSize < 0)
			throw new CryptographicException(StringFormatter.Format("Unable to get CNG key property (0x{0:X8}).", new object[] { result }));

		byte[] buffer = new byte[actualSize];
		result = RsaKeyStructure.NCryptGetProperty(
			keyHandle, name, buffer, actualSize, out actualSize, 0);
		if (result != 0)
			throw new CryptographicException(StringFormatter.Format("Unable to get CNG key property (0x{0:X8}).", new object[] { result }));
		else
		{
			buffer = ArrayCopier.Get(buffer, 0, actualSize);
			return buffer;
		}
	}

	private string Get(string propname)
	{
		var str = GetProp(propname);
		// Property strings are UTF-16 with a NUL terminator; trimming turns "RSA\0" into "RSA",
		// which the constructor switch then matches.
		return Encoding.Unicode.GetString(str).TrimEnd('\0');
	}

	private byte[] Export(bool exportParameters, string format)
	{
		// Same flag value as in DeleteKey, chosen here by exportParameters.
		int flags = exportParameters ? 64 : 0;

		int actualSize;
		int result = RsaKeyStructure.NCryptExportKey(
			this.keyHandle, IntPtr.Zero, format, IntPtr.Zero, null, 0, out actualSize, flags);
		if (result != 0 || actualSize < 0)
			throw new CryptographicException(StringFormatter.Format("Unable to export CNG key (0x{0:X8}).", new object[] { result }));

		byte[] buffer = new byte[actualSize];
		result = RsaKeyStructure.NCryptExportKey(
			keyHandle, IntPtr.Zero, format, IntPtr.Zero, buffer, actualSize, out actualSize, flags);
		if (result != 0)
			throw new CryptographicException(StringFormatter.Format("Unable to export CNG key (0x{0:X8}).", new object[] { result }));

		return buffer;
	}
}
