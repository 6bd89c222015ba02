using Rebex.Security.Cryptography;

/// <summary>
/// How a key agreement turns the shared secret into key material: with MacAlgorithm "HMAC", the
/// HMAC under HashAlgorithm keyed with Salt (the HKDF-Extract of RFC 5869).
/// </summary>
internal class KeyDerivationParameters
{
	public HashingAlgorithmId HashAlgorithm { get; set; }

	public byte[] Salt { get; set; }

	public string MacAlgorithm { get; set; }
}
