/*
 * Holds the checks shared by the legacy and version 2 DSA blob formats. The header check reads the
 * leading magic, which leaves the caller's reader just past it. The parameter checks reject
 * missing values before a blob is built.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

/// <summary>
/// Shared DSA utilities
/// </summary>
internal static class DsaKeyBlobValidator
{
	public static void ValidateBlobHeader(PacketWriter reader, bool requirePrivate)
	{
		int magic = reader.muk();
		if (requirePrivate)
		{
			// Each branch accepts two magic values, one written by DsaLegacyKeyBlobFormat and one
			// by DsaV2KeyBlobFormat, so a blob from either format passes.
			if (magic != 1448104772 && magic != 844517444)
			{
				throw new CryptographicException(DsaKeyBlobValidator.PrivateKeyExpectedMessage);
			}
			return;
		}
		if (magic != 1112560452 && magic != 843206724)
		{
			throw new CryptographicException(DsaKeyBlobValidator.PublicKeyExpectedMessage);
		}
	}

	public static void ValidatePrivateValue(ref DSAParameters parameters)
	{
		if (parameters.X == null)
		{
			throw new CryptographicException(DsaKeyBlobValidator.InvalidParametersMessage);
		}
	}

	public static void ValidateParameters(ref DSAParameters parameters, bool includePrivate)
	{
		// Y may be null only for private blobs; the builders then write filler in its place.
		if (parameters.P == null || parameters.Q == null || parameters.G == null || (parameters.Y == null && !includePrivate))
		{
			throw new CryptographicException(DsaKeyBlobValidator.InvalidParametersMessage);
		}
	}

	public const string InvalidParametersMessage = "Invalid dsa parameters.";

	private const string PrivateKeyExpectedMessage = "Expected BCRYPT_DSAKEY_BLOB with private key.";

	private const string PublicKeyExpectedMessage = "Expected BCRYPT_DSAKEY_BLOB with public key.";
}
