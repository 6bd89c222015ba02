/*
 * Turns a native secret agreement between two key handles into key material, choosing the native
 * derivation function by the name in KeyDerivationParameters.MacAlgorithm. Each DeriveKey call
 * runs a new BCryptSecretAgreement and builds the attribute list for the chosen function. It then
 * hands both to DeriveKeyMaterialInternal, which calls BCryptDeriveKey twice, first to learn the
 * output length and then to fill it. Each agreed secret is disposed by the using block around its
 * derivation. Dispose(true) releases the second constructor handle before base disposal runs.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

// Derives key material from a native secret agreement.
[System.Security.SecuritySafeCritical]
internal class NativeKeyDerivation : KeyDerivationBase
{
	private readonly BCryptNative.BCryptKeyHandle _bcryptSecretHandle;
	private readonly BCryptNative.BCryptKeyHandle _bcryptHandle;
	/// <summary>
	/// Holds the secret from the latest GetKDFNativeParameterList call; each call overwrites it.
	/// </summary>
	private BCryptNative.NativeResultHandle _secret;

	public NativeKeyDerivation(BCryptNative.BCryptKeyHandle bcryptSecretHandle,
		BCryptNative.BCryptKeyHandle bcryptHandle)
	{
		_bcryptHandle = bcryptHandle;
		_bcryptSecretHandle = bcryptSecretHandle;
	}

	// Releases the unmanaged resources used by the provider.
	[System.Security.SecuritySafeCritical]
	private void DisposeInternal() => _bcryptHandle.Dispose();

	internal override void Dispose(bool disposing)
	{
		if (disposing)
			this.DisposeInternal();

		base.Dispose(disposing);
	}

	// Derives the key material.
	public override byte[] DeriveKey(KeyDerivationParameters kdf)
	{
		var kdfName = kdf.MacAlgorithm;

		// Names are matched exactly, so different casing fails. Any unknown name, including null,
		// falls to the default branch and throws CryptographicException.
		switch (kdfName)
		{
			case "HASH":
				return this.SshHashKdf(kdf);

			case "HMAC":
				return this.SshHmacKdf(kdf);

			case "TLS_PRF":
				return this.TlsPrfKeyDerivation(kdf);

			case "TRUNCATE":
				return this.Truncate();

			default:
				throw new CryptographicException("Unsupported key derivation function.");
		}
	}

	private byte[] Truncate()
	{
		// TRUNCATE takes no attributes, so a null list is passed and DeriveKeyMaterialInternal
		// uses the empty descriptor.
		using (var nativeParamList = this.GetKDFNativeParameterList())
			return DeriveKeyMaterialInternal(null, nativeParamList, "TRUNCATE");
	}

	private byte[] SshHmacKdf(KeyDerivationParameters kdf)
	{
		using (var nativeParamList = this.GetKDFNativeParameterList())
		{
			List<NativeAttribute> parameters = new List<NativeAttribute>();

			// Attributes are added in the order hash, prepend, append, then HMAC key. Zero, null
			// or empty inputs add nothing to the list.
			AddHashAlgorithm(kdf, parameters);
			AddSecretPrepend(kdf, parameters);
			AddSecretAppend(kdf, parameters);

			if (kdf.Salt != null && kdf.Salt.Length != 0)
				parameters.Add(new NativeAttribute(BCryptNative.NativeAttributeKind.HmacKey, kdf.Salt));

			return DeriveKeyMaterialInternal(parameters, nativeParamList, "HMAC");
		}
	}

	private byte[] TlsPrfKeyDerivation(KeyDerivationParameters kdf)
	{
		// Both checks run before any secret agreement is made. The seed must be exactly 64 bytes,
		// so a 32-byte seed throws "Invalid seed."
		if (kdf.Label == null || kdf.Label.Length == 0)
			throw new CryptographicException("Label required.");
		if (kdf.Seed == null || kdf.Seed.Length != 64)
			throw new CryptographicException("Invalid seed.");

		using (var nativeParamList = this.GetKDFNativeParameterList())
		{
			List<NativeAttribute> parameters = new List<NativeAttribute>();
			NativeAttribute label;
			NativeAttribute seed;

			label = new NativeAttribute(BCryptNative.NativeAttributeKind.TlsPrfLabel, kdf.Label);
			seed = new NativeAttribute(BCryptNative.NativeAttributeKind.TlsPrfSeed, kdf.Seed);
			parameters.AddRange(new NativeAttribute[] { label, seed });

			// A zero protocol is left out, so the native call receives only the label, the seed
			// and an optional hash.
			if (kdf.Protocol != 0)
			{
				NativeAttribute protocol;

				protocol = new NativeAttribute(BCryptNative.NativeAttributeKind.TlsPrfProtocol, (object)kdf.Protocol);
				parameters.Add(protocol);
			}

			AddHashAlgorithm(kdf, parameters);

			return DeriveKeyMaterialInternal(parameters, nativeParamList, "TLS_PRF");
		}
	}

	private static byte[] DeriveKeyMaterialInternal(List<NativeAttribute> parameters,
		BCryptNative.NativeResultHandle nativeParamList, string function)
	{
		uint requiredLength = 0;
		byte[] keyMaterial;

		using (var paramList = (parameters != null) ? new NativeAttributeList(parameters) : null)
		{
			// When there is no attribute list, NativeAttributeList.Empty is passed by reference
			// instead of a built descriptor.
			var descriptor = (paramList != null) ? paramList.ToDescriptor() : NativeAttributeList.Empty;

			// The first call passes a null buffer and zero length only to learn requiredLength.
			// The second call fills an array of exactly that size, so the result length is
			// whatever the native function reports.
			ExecutKDFOperationWithThrow(BCryptNative.BCryptDeriveKey(nativeParamList, function, ref descriptor, null, 0u, out requiredLength, 0u));
			keyMaterial = new byte[requiredLength];
			ExecutKDFOperationWithThrow(BCryptNative.BCryptDeriveKey(nativeParamList, function, ref descriptor, keyMaterial, requiredLength, out requiredLength, 0u));

			return keyMaterial;
		}
	}

	private byte[] SshHashKdf(KeyDerivationParameters fnc)
	{
		byte[] hashValue;

		using (var nativeParamList = this.GetKDFNativeParameterList())
		{
			List<NativeAttribute> parameters = new List<NativeAttribute>();

			AddHashAlgorithm(fnc, parameters);
			AddSecretPrepend(fnc, parameters);
			AddSecretAppend(fnc, parameters);

			hashValue = DeriveKeyMaterialInternal(parameters, nativeParamList, "HASH");
		}

		return hashValue;
	}

	private static void AddSecretAppend(KeyDerivationParameters kdf, List<NativeAttribute> parameters)
	{
		var array = kdf.SecretAppend;

		// Null and empty arrays both mean no attribute is added.
		if (array == null || array.Length == 0)
			return;

		var buffer = new NativeAttribute(BCryptNative.NativeAttributeKind.SecretAppend, kdf.SecretAppend);

		parameters.Add(buffer);
	}

	private static void AddSecretPrepend(KeyDerivationParameters kdf, List<NativeAttribute> parameters)
	{
		var array = kdf.SecretPrepend;

		if (array == null || array.Length == 0)
			return;

		var buffer = new NativeAttribute(BCryptNative.NativeAttributeKind.SecretPrepend, kdf.SecretPrepend);

		parameters.Add(buffer);
	}

	private static void AddHashAlgorithm(KeyDerivationParameters kdf, List<NativeAttribute> parameters)
	{
		// Zero means no hash attribute; any other value is passed as its enum name string from
		// ToString().
		if (kdf.HashAlgorithm != 0)
			parameters.Add(new NativeAttribute(BCryptNative.NativeAttributeKind.HashAlgorithm, kdf.HashAlgorithm.ToString()));
	}

	private static void ExecutKDFOperationWithThrow(uint status)
	{
		BCryptNative.CheckStatus(status);
	}

	private BCryptNative.NativeResultHandle GetKDFNativeParameterList()
	{
		// Every call performs a new secret agreement on the two handles. The caller receives the
		// handle and disposes it through its using block.
		ExecutKDFOperationWithThrow(BCryptNative.BCryptSecretAgreement(_bcryptSecretHandle, _bcryptHandle, out _secret, 0U));
		return _secret;
	}
}
