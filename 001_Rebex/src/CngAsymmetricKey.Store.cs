using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Opening and storing keys in the CNG key store (ncrypt).
/// </summary>
internal partial class CngAsymmetricKey
{
	private const int MachineKeyFlag = 0x20;          // NCRYPT_MACHINE_KEY_FLAG
	private const int SilentFlag = 0x40;              // NCRYPT_SILENT_FLAG
	private const int OverwriteKeyFlag = 0x80;        // NCRYPT_OVERWRITE_KEY_FLAG
	private const int DoNotFinalizeFlag = 0x400;      // NCRYPT_DO_NOT_FINALIZE_FLAG
	private const int BadKeysetStatus = unchecked((int)0x80090016); // NTE_BAD_KEYSET

	/// <summary>
	/// Opens the stored key the parameters name. A key that does not exist gives null unless
	/// throwIfMissing is set; silent opens it without asking the user anything.
	/// </summary>
	private static CngAsymmetricKey AcquireCng(CspParameters cspParameters, bool silent, bool throwIfMissing)
	{
		if (cspParameters == null)
			throw new ArgumentNullException("cspParameters");

		IntPtr providerHandle;
		RsaKeyStructure.ThrowCngError(
			RsaKeyStructure.NCryptOpenStorageProvider(
				out providerHandle, cspParameters.ProviderName ?? "Microsoft Software Key Storage Provider", 0));

		int flags = (cspParameters.Flags & CspProviderFlags.UseMachineKeyStore) != 0 ? MachineKeyFlag : 0;
		if (silent)
			flags |= SilentFlag;

		IntPtr keyHandle;
		int result = RsaKeyStructure.NCryptOpenKey(
			providerHandle, out keyHandle, cspParameters.KeyContainerName, Math.Max(cspParameters.KeyNumber, 0), flags);
		if (result != 0)
		{
			FreeProvider(providerHandle);
			if (result == BadKeysetStatus && !throwIfMissing)
				return null;
			RsaKeyStructure.ThrowCngError(result);
		}

		return new CngAsymmetricKey(keyHandle, providerHandle, () => cspParameters, true);
	}

	/// <summary>
	/// Stores the private key in the software key store under the parameters' name, replacing a
	/// key of that name, and lets it be exported.
	/// </summary>
	private static void ConvertKeyBlob(PrivateKeyInfo privateKey, CngKeyParameters cspParameters)
	{
		byte[] blob = Serialize(privateKey);
		IntPtr providerHandle = OpenSoftwareCngProvider();
		try
		{
			var name = new NativeAttribute(BCryptNative.NativeAttributeKind.PkcsKeyName, cspParameters.KeyContainerName);
			using (var parameters = new NativeAttributeList(new[] { name }))
			{
				var descriptor = parameters.ToDescriptor();
				uint flags = OverwriteKeyFlag | DoNotFinalizeFlag | (cspParameters.UseMachineKeyStore ? (uint)MachineKeyFlag : 0u);

				IntPtr keyHandle;
				RsaKeyStructure.ThrowCngError(
					RsaKeyStructure.NCryptImportKey(
						providerHandle, IntPtr.Zero, "PKCS8_PRIVATEKEY", ref descriptor, out keyHandle, blob, blob.Length, flags));
				try
				{
					SetExportPolicy(keyHandle);
					FinalizeKey(keyHandle);
				}
				finally
				{
					RsaKeyStructure.NCryptFreeObject(keyHandle);
				}
			}
		}
		finally
		{
			FreeProvider(providerHandle);
		}
	}

	/// <summary>
	/// Frees the key and provider handles this instance owns; a deleted key's handle was freed by
	/// the delete.
	/// </summary>
	private void ReleaseHandles()
	{
		if (!ownHandle)
			return;

		if (!keyDeleted && keyHandle != IntPtr.Zero)
			RsaKeyStructure.NCryptFreeObject(keyHandle);

		if (providerHandle != IntPtr.Zero)
			RsaKeyStructure.NCryptFreeObject(providerHandle);
	}
}
