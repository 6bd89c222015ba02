using Rebex.Security.Cryptography;

/// <summary>
/// How a key agreement turns the shared secret into key material: with MacAlgorithm "HMAC", the
/// HMAC under HashAlgorithm keyed with Salt (the HKDF-Extract of RFC 5869). The native derivation
/// (NativeKeyDerivation) takes MacAlgorithm as the CNG key derivation function ("HASH", "HMAC",
/// "TLS_PRF", "TRUNCATE"), Salt as its HMAC key, and the rest as that function's parameters.
/// </summary>
internal class KeyDerivationParameters
{
	public HashingAlgorithmId HashAlgorithm { get; set; }

	public byte[] Salt { get; set; }

	public string MacAlgorithm { get; set; }

	public byte[] SecretPrepend { get; set; }

	public byte[] SecretAppend { get; set; }

	public byte[] Label { get; set; }

	public byte[] Seed { get; set; }

	public int Protocol { get; set; }
}
