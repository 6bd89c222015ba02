using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

[SupportedOSPlatform("windows")]
[SecuritySafeCritical]
internal partial class CngKey : CspKeyBase
{
	/// <summary>
	/// Format string for the error thrown when ExportPublicKey finds no SSH algorithm with a blob
	/// encoder for the key's parameters.
	/// </summary>
	const string exceptionUnsupportedAlgorithm = "Could not find parser for the: {0}";
	/// <summary>
	/// Prefix joined with the key size to name a curve when the exported blob carries no curve
	/// name, e.g. "nistp" + 384 gives "nistp384".
	/// </summary>
	const string algorithmECNistPrefix = "nistp";

	const string SoftwareKeyStorageProvider = "Microsoft Software Key Storage Provider";
	/// <summary>
	/// Flag values passed as the dwFlags argument of the NCrypt calls below; the padding flags
	/// select how the padding-info pointer is read.
	/// </summary>
	const int NCRYPT_SILENT_FLAG = 64;
	const int NCRYPT_PAD_PKCS1_FLAG = 2;
	const int NCRYPT_PAD_OAEP_FLAG = 4;
	const int NCRYPT_PAD_PSS_FLAG = 8;
	/// <summary>
	/// The two export flags are OR-ed into the value 3 that EnableExportOfPrivateKey writes to the
	/// "Export Policy" property.
	/// </summary>
	const int NCRYPT_ALLOW_EXPORT_FLAG = 1;
	const int NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG = 2;

	readonly AsymmetricKeyAlgorithmId algorithm;
	readonly IntPtr key;
	readonly bool ephemeralKey;
	readonly IntPtr provider;
	/// <summary>
	/// Set only after NCryptDeleteKey succeeds, just before Dispose runs.
	/// </summary>
	bool keyDeleted;

	public CngKey(IntPtr key, IntPtr provider, Func<CspParameters> getParameters, bool ephemeralKey) : base(getParameters)
	{
		// The key handle must be assigned before GetStringProperty runs, because that call queries
		// this handle.
		this.key = key;
		this.ephemeralKey = ephemeralKey;
		this.provider = provider;

		string algorithmString = GetStringProperty("Algorithm Group");
		switch (algorithmString)
		{
			case "RSA":
				this.algorithm = AsymmetricKeyAlgorithmId.RSA;
				break;
			case "DSA":
				this.algorithm = AsymmetricKeyAlgorithmId.DSA;
				break;
			case "ECDSA":
				this.algorithm = AsymmetricKeyAlgorithmId.ECDsa;
				break;
			case "ECDH":
				this.algorithm = AsymmetricKeyAlgorithmId.ECDH;
				break;
			case "DH":
				this.algorithm = AsymmetricKeyAlgorithmId.DiffieHellman;
				break;
			// Unknown groups map to -1, which makes CanSign and CanDecrypt return false and makes
			// SignHash and DecryptValue reject or fail the request.
			default:
				this.algorithm = (AsymmetricKeyAlgorithmId)(-1);
				break;
		}
	}

	/// <summary>
	/// Requires both the native CNG entry points and platform CNG support to be present.
	/// </summary>
	public static bool IsSupported => CngNative.IsAvailable && ArgumentValidator.SupportsCng;

	public override bool CanSign(SignatureParameters2 parameters)
	{
		// The first switch filters the padding and key-type combinations, and the second limits
		// the hash to five algorithms; MD5SHA1 therefore always returns false here and also throws
		// in SignHash.
		switch (this.algorithm)
		{
			case AsymmetricKeyAlgorithmId.DSA:
			case AsymmetricKeyAlgorithmId.ECDsa:
				// DSA and ECDSA take no padding, so only SignStatus.Invalid is accepted, and MD5
				// is refused for them even though the second switch would allow it.
				if (parameters.Padding != SignStatus.Invalid)
					return false;
				if (parameters.HashAlgorithm == SignatureHashAlgorithm.MD5)
					return false;
				break;
			// RSA accepts SignStatus.Valid (signed with the PKCS#1 flag), or SignStatus.Pending
			// (signed with the PSS flag) only when the MGF hash equals the message hash.
			case AsymmetricKeyAlgorithmId.RSA:
				if (!(parameters.Padding == SignStatus.Valid ||
					(parameters.Padding == SignStatus.Pending && parameters.HashAlgorithm == parameters.MgfHashAlgorithm)))
					return false;
				break;
			default:
				return false;
		}

		switch (parameters.HashAlgorithm)
		{
			case SignatureHashAlgorithm.MD5:
			case SignatureHashAlgorithm.SHA1:
			case SignatureHashAlgorithm.SHA256:
			case SignatureHashAlgorithm.SHA384:
			case SignatureHashAlgorithm.SHA512:
				return true;
			default:
				return false;
		}
	}

	[SecuritySafeCritical]
	public override byte[] SignHash(byte[] hash, SignatureParameters2 parameters)
	{
		ThrowIfDisposed();

		SignatureHashAlgorithm hashAlgorithm = parameters.HashAlgorithm;
		if (hashAlgorithm == SignatureHashAlgorithm.MD5SHA1)
			throw new CryptographicException("MD5SHA1 signatures are not supported for CNG keys.");

		// Holds whichever padding structure is allocated below, so the finally block frees it
		// after both native sign calls, including when they throw.
		IDisposable padding = null;

		try
		{
			SignStatus paddingMode = parameters.Padding;
			int flags;

			IntPtr paddingPtr;
			if (this.algorithm != AsymmetricKeyAlgorithmId.RSA)
			{
				if (paddingMode != SignStatus.Invalid)
					throw new CryptographicException("Padding scheme is not supported for this algorithm.");
				paddingPtr = IntPtr.Zero;
				flags = 0;
			}
			else if (paddingMode == SignStatus.Valid)
			{
				// Builds a pointer-sized field that points to a null-terminated UTF-16 hash name
				// stored right after it in the same native block. On a 64-bit process "SHA256\0"
				// is 14 bytes, so the block is 22 bytes and offset 0 holds base+8.
				byte[] hashNameBuffer = Encoding.Unicode.GetBytes(hashAlgorithm.ToString() + "\0");
				NativeBlock block = new NativeBlock(IntPtr.Size + hashNameBuffer.Length);
				padding = block;
				block.WriteIntPtr(0, new IntPtr(block.GetPointer().ToInt64() + IntPtr.Size));
				block.Write(hashNameBuffer, 0, hashNameBuffer.Length, IntPtr.Size);
				paddingPtr = block.GetPointer();

				flags = NCRYPT_PAD_PKCS1_FLAG;
			}
			else if (paddingMode == SignStatus.Pending)
			{
				// Only one hash is passed to the PSS structure, so a different MGF hash cannot be
				// expressed and is rejected.
				if (parameters.HashAlgorithm != parameters.MgfHashAlgorithm)
					throw new CryptographicException("RSA/PSS with mismatched hash algorithms is not supported for this key.");

				SignatureInfo pssInfo = new SignatureInfo(parameters.HashAlgorithm, parameters.SaltLength);
				padding = pssInfo;
				paddingPtr = (IntPtr)pssInfo;

				flags = NCRYPT_PAD_PSS_FLAG;
			}
			else
			{
				throw new CryptographicException("Padding scheme is not supported for this algorithm.");
			}

			// The first call passes a null output buffer and returns only the required signature
			// length.
			int hr = CngNative.NCryptSignHash(this.key, paddingPtr, hash, hash.Length, null, 0, out int length, flags);
			if (hr != 0) throw new CryptographicException(StringFormatter.Format("Unable to prepare to sign hash using CNG key (0x{0:X8}).", new object[] { hr }));

			byte[] signature = new byte[length];
			hr = CngNative.NCryptSignHash(this.key, paddingPtr, hash, hash.Length, signature, length, out length, flags);
			if (hr != 0) throw new CryptographicException(StringFormatter.Format("Unable to sign hash using CNG key (0x{0:X8}).", new object[] { hr }));
			// The second call may write fewer bytes than the size estimate, so the buffer is
			// trimmed to the returned length.
			signature = BufferUtil.Slice(signature, 0, length);

			return signature;
		}
		finally
		{
			padding?.Dispose();
		}
	}

	public override bool CanDecrypt(DecryptionParameters parameters)
	{
		// Only RSA keys can decrypt, and only when the OAEP MGF hash equals the label hash; no
		// other constraint is checked here.
		if (this.algorithm != AsymmetricKeyAlgorithmId.RSA)
			return false;

		if (parameters.MgfHashAlgorithm != parameters.HashAlgorithm)
			return false;

		return true;
	}

	[SecuritySafeCritical]
	public override byte[] DecryptValue(byte[] ciphertext, DecryptionParameters parameters)
	{
		ThrowIfDisposed();

		if (this.algorithm != AsymmetricKeyAlgorithmId.RSA)
			throw new CryptographicException("Decryption is only supported with RSA algorithm.");

		HashAlgorithmInfo padding;
		int flags;

		// KeyFormat.Pem selects PKCS#1 decryption with no padding info, KeyFormat.Der selects OAEP
		// with a hash-and-label structure, and any other value throws before native memory is
		// allocated.
		switch (parameters.Padding)
		{
			case KeyFormat.Pem:
				padding = null;
				flags = NCRYPT_PAD_PKCS1_FLAG;
				break;
			case KeyFormat.Der:
				if (parameters.MgfHashAlgorithm != parameters.HashAlgorithm)
					throw new CryptographicException("RSA/OAEP with mismatched hash algorithms is not supported for this key.");

				padding = new HashAlgorithmInfo(parameters.HashAlgorithm, parameters.Label);
				flags = NCRYPT_PAD_OAEP_FLAG;
				break;
			default:
				throw new CryptographicException("Padding scheme is not supported for this algorithm.");
		}

		try
		{
			IntPtr paddingPtr = padding != null ? (IntPtr)padding : IntPtr.Zero;

			ThrowIfDisposed();
			// Starting at -1 lets the check below detect a size that the first call never set.
			int length = -1;
			int status = CngNative.NCryptDecrypt(this.key, ciphertext, ciphertext.Length, paddingPtr, null, 0, out length, flags);
			if (status != 0 || length < 0)
				throw new CryptographicException(StringFormatter.Format("Unable to decrypt value using CNG key (0x{0:X8}).", new object[] { status }));

			byte[] plaintext = new byte[length];
			status = CngNative.NCryptDecrypt(key, ciphertext, ciphertext.Length, paddingPtr, plaintext, length, out length, flags);
			if (status != 0)
				throw new CryptographicException(StringFormatter.Format("Unable to decrypt value using CNG key (0x{0:X8}).", new object[] { status }));
			// The plaintext size is only known after decryption, so the estimate-sized buffer is
			// trimmed to the bytes actually produced.
			plaintext = BufferUtil.Slice(plaintext, 0, length);

			return plaintext;
		}
		finally
		{
			((IDisposable)padding)?.Dispose();
		}
	}

	public void DeleteKey(bool silent, bool throwOnError)
	{
		ThrowIfDisposed();

		// A silent delete passes NCRYPT_SILENT_FLAG so the provider shows no UI.
		int flags = silent ? NCRYPT_SILENT_FLAG : 0;

		int hr = CngNative.NCryptDeleteKey(key, flags);
		// On failure the object stays undisposed and keyDeleted stays false, so the caller can
		// retry or dispose it normally.
		if (hr != 0)
		{
			if (throwOnError)
				throw new CryptographicException(StringFormatter.Format("Unable to delete CNG key (0x{0:X8}).", new object[] { hr }));
			return;
		}

		keyDeleted = true;
		Dispose();
	}

	public static bool KeyExists(CspParameters cspParameters)
	{
		// A null result means no key was found; the using statement accepts null, and any key that
		// was opened is disposed at once.
		using (CngKey cngKey = OpenKey(cspParameters, true, false))
		{
			return cngKey != null;
		}
	}

	public PublicKeyInfo ExportPublicKey()
	{
		ThrowIfDisposed();

		// EC keys are exported as ECCPUBLICBLOB and all other keys as PUBLICBLOB, and the same
		// blob is later passed to the matched SSH blob decoder.
		bool isEcKey = HasEccDetails;

		string blobType = isEcKey ? "ECCPUBLICBLOB" : "PUBLICBLOB";
		byte[] binaryRepresentation = Export(true, blobType);

		KeyParameters keyParameters = new KeyParameters()
		{
			AlgorithmId = this.algorithm,
			KeySizeInBits = BitConverter.ToInt32(GetProperty("Length"), 0),
		};

		parseDataFromBlob(binaryRepresentation, keyParameters);
		// The algorithm, the size and, for EC keys, the curve filled in by parseDataFromBlob
		// together select the SSH algorithm whose decoder reads the blob.
		SshKeyAlgorithm keyAlgorithm = SshKeyAlgorithm.GetByBCryptTraits(keyParameters);
		if (keyAlgorithm == null || !keyAlgorithm.KeyData.HasBlobEncoder)
			throw new CryptographicException(StringFormatter.Format(exceptionUnsupportedAlgorithm, new object[] { keyParameters }));

		return keyAlgorithm.KeyData.BlobEncoder.DecodePublicKey(binaryRepresentation);
	}

	private void parseDataFromBlob(byte[] binaryRepresentation, KeyParameters parsed)
	{
		// Non-EC keys need no curve, so their parameters are left as set by ExportPublicKey.
		if (!HasEccDetails)
			return;
		// When the blob carries a curve name, the key's "ECCCurveName" property is lowercased and
		// used; otherwise the name is derived from the key size, e.g. 256 bits gives "nistp256".
		if (CurveValidator.HasCurveName(binaryRepresentation))
		{
			parsed.Curve = GetStringProperty("ECCCurveName").ToLowerInvariant();
			return;
		}
		else
		{
			parsed.Curve = algorithmECNistPrefix + parsed.KeySizeInBits.ToString();
		}
	}

	private bool HasEccDetails => (algorithm == AsymmetricKeyAlgorithmId.ECDsa || algorithm == AsymmetricKeyAlgorithmId.ECDH);

	[SecuritySafeCritical]
	public override PrivateKeyInfo ExportPrivateKey(bool doInitialPublicCheck)
	{
		ThrowIfDisposed();

		// RSA keys on Vista or later but before Windows 7 take the RSAFULLPRIVATEBLOB route
		// instead of the PKCS#8 export used for all other cases.
		if (this.algorithm == AsymmetricKeyAlgorithmId.RSA && ArgumentValidator.IsVistaOrLater && !ArgumentValidator.IsWin7OrLater)
		{
			return CreatePrivateKeyInfoLegacyOsVersion(doInitialPublicCheck);
		}

		// When doInitialPublicCheck is true, Export passes NCRYPT_SILENT_FLAG so the export runs
		// without UI.
		byte[] rawBlob = Export(doInitialPublicCheck, "PKCS8_PRIVATEKEY");

		PrivateKeyInfo privateKeyInfo = new PrivateKeyInfo();
		privateKeyInfo.Load(rawBlob, null);
		return privateKeyInfo;
	}

	private PrivateKeyInfo CreatePrivateKeyInfoLegacyOsVersion(bool doInitialPublicCheck)
	{
		byte[] blob = Export(doInitialPublicCheck, "RSAFULLPRIVATEBLOB");
		// The full private blob is decoded into RSAParameters, and D is cleared before the
		// parameters are imported into a new RsaCngAlgorithm.
		RSAParameters rsaParams = AlgorithmRegistry.PrimaryAlgorithm.DecodePrivateBlob(blob).ToRsaParameters();

		rsaParams.D = null;

		// In FIPS-only mode this route throws instead of building a key through RsaCngAlgorithm.
		if (AlgorithmFeatures.FipsOnlyMode)
			throw new CryptographicException("Unable to export RSA CNG private key on Windows Vista in FIPS-only mode.");

		RsaCngAlgorithm rsa = new RsaCngAlgorithm();
		rsa.ImportParameters(rsaParams);
		return new PrivateKeyInfo(rsa.ExportParameters(true));
	}

	[SecuritySafeCritical]
	protected override void ReleaseResources() => FreeKeyHandles();

	/// <summary>
	/// Importing must finish before OpenKey, because the key is reopened by the name and store that
	/// MapCngKeyToCspParameters derives from the same options.
	/// </summary>
	internal static CngKey FromPrivateKeyInfo(PrivateKeyInfo privateKey, CngKeyOptions options)
	{
		if (privateKey is null)
			throw new ArgumentNullException(nameof(privateKey));

		ImportPrivateKey(privateKey, options);
		return OpenKey(MapCngKeyToCspParameters(options), true, true);
	}

	private static void FreeObject(IntPtr handle)
	{
		int hr = CngNative.NCryptFreeObject(handle);
		CngNative.CheckResult(hr);
	}

	private static IntPtr OpenSoftwareKey()
	{
		int hr = CngNative.NCryptOpenStorageProvider(out IntPtr provider, SoftwareKeyStorageProvider, 0);
		CngNative.CheckResult(hr);

		return provider;
	}

	private static CspParameters MapCngKeyToCspParameters(CngKeyOptions options)
	{
		// Provider type 0 together with the software key storage provider name and the key name as
		// container identify the key for OpenKey.
		var parameters = new CspParameters(
			0,
			SoftwareKeyStorageProvider,
			options.KeyName
		);

		// Machine-wide keys are stored separately from per-user keys, so this flag must match the
		// store used at import.
		if (options.UseMachineKeyStore)
			parameters.Flags |= CspProviderFlags.UseMachineKeyStore;

		parameters.KeyNumber = 0;

		return parameters;
	}

	private static void FinalizeKey(IntPtr key)
	{
		int hr = CngNative.NCryptFinalizeKey(key, 0u);
		CngNative.CheckResult(hr);
	}

	private static void EnableExportOfPrivateKey(IntPtr key)
	{
		// Produces the 4-byte value 3 (export allowed and plaintext export allowed) for the
		// "Export Policy" property.
		byte[] val = BitConverter.GetBytes(NCRYPT_ALLOW_EXPORT_FLAG | NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG);
		int hr = CngNative.NCryptSetProperty(key, "Export Policy", val, val.Length, 0u);
		CngNative.CheckResult(hr);
	}

	private static byte[] EncodeCngKey(PrivateKeyInfo cngKey)
	{
		var writter = new MemoryStream();
		// Writes the key as unencrypted raw PKCS#8, with no password passed.
		cngKey.Save(writter, null, PrivateKeyFormat.RawPkcs8);

		return writter.ToArray();
	}

	private byte[] GetProperty(string name)
	{
		int status, length;

		ThrowIfDisposed();
		// Starting at -1 lets the check below detect a length that the first call never set.
		length = -1;
		status = CngNative.NCryptGetProperty(key, name, null, 0, out length, 0);
		if (status != 0 || length < 0)
			throw new CryptographicException(StringFormatter.Format("Unable to get CNG key property (0x{0:X8}).", new object[] { status }));

		byte[] blob = new byte[length];
		status = CngNative.NCryptGetProperty(key, name, blob, length, out length, 0);
		if (status != 0)
			throw new CryptographicException(StringFormatter.Format("Unable to get CNG key property (0x{0:X8}).", new object[] { status }));

		blob = BufferUtil.Slice(blob, 0, length);
		return blob;
	}

	private string GetStringProperty(string name)
	{
		byte[] bytes = GetProperty(name);
		// CNG string properties are UTF-16 with a trailing null terminator, which is trimmed off.
		return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
	}

	private byte[] Export(bool doInitialPublicCheck, string type)
	{
		int flags = doInitialPublicCheck ? NCRYPT_SILENT_FLAG : 0;
		int bufferSize;

		// The first call passes a null buffer to get the blob size for the given blob type; the
		// blob is returned without trimming to the second call's length.
		int status = CngNative.NCryptExportKey(this.key, IntPtr.Zero, type, IntPtr.Zero, null, 0, out bufferSize, flags);
		if (status != 0 || bufferSize < 0)
			throw new CryptographicException(StringFormatter.Format("Unable to export CNG key (0x{0:X8}).", new object[] { status }));

		byte[] buffer = new byte[bufferSize];
		status = CngNative.NCryptExportKey(key, IntPtr.Zero, type, IntPtr.Zero, buffer, bufferSize, out bufferSize, flags);
		if (status != 0)
			throw new CryptographicException(StringFormatter.Format("Unable to export CNG key (0x{0:X8}).", new object[] { status }));

		return buffer;
	}
}
