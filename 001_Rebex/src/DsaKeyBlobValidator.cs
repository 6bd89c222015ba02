/*
 * Holds the checks shared by the two DSA blob converters. The header check advances the caller's
 * reader by one DWORD and accepts either the version-1 or the version-2 magic for the requested
 * key kind. The parameter checks require P, Q and G, plus Y for public keys and X for private
 * ones.
 */
using System.Security.Cryptography;

internal static class DsaKeyBlobValidator
{
	public const string InvalidDsaParametersMessage = "Invalid dsa parameters.";

	private const string ExpectedPrivateKeyMessage = "Expected BCRYPT_DSAKEY_BLOB with private key.";
	private const string ExpectedPublicKeyMessage = "Expected BCRYPT_DSAKEY_BLOB with public key.";

	public static void ValidateDsaKeyBlobHeader(BigEndianWriter reader, bool privateKey)
	{
		int magic = reader.ReadDWord(); //magic

		if (privateKey)
		{
			// BCRYPT_DSA_PRIVATE_MAGIC, BCRYPT_DSA_PRIVATE_MAGIC_V2
			if (magic != 0x56505344 && magic != 0x32565044)
				throw new CryptographicException(ExpectedPrivateKeyMessage);
			return;
		}

		// BCRYPT_DSA_PUBLIC_MAGIC, BCRYPT_DSA_PUBLIC_MAGIC_V2
		if (magic != 0x42505344 && magic != 0x32425044)
			throw new CryptographicException(ExpectedPublicKeyMessage);
	}

	public static void ValidateDsaPrivateKey(ref DSAParameters parameters)
	{
		if (parameters.X == null) throw new CryptographicException(InvalidDsaParametersMessage);
	}

	/// <summary>
	/// Y is required only for public keys, because the private writers leave the Y slot as filler
	/// when it is null.
	/// </summary>
	public static void ValidateDsaParameters(ref DSAParameters parameters, bool privateKey)
	{
		if (parameters.P == null || parameters.Q == null || parameters.G == null)
			throw new CryptographicException(InvalidDsaParametersMessage);

		if (privateKey == false && parameters.Y == null) throw new CryptographicException(InvalidDsaParametersMessage);
	}
}
