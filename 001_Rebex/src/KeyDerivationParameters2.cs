using Rebex.Security.Cryptography;

/// <summary>
/// The exchange hash algorithm and the shared secret K that session keys are derived from.
/// </summary>
internal class KeyDerivationParameters2
{
	public KeyDerivationParameters2(HashingAlgorithmId algorithm, byte[] sharedSecret)
	{
		Algorithm = algorithm;
		SharedSecret = sharedSecret;
	}

	public HashingAlgorithmId Algorithm { get; private set; }

	// Unsigned big-endian value of K.
	public byte[] SharedSecret { get; private set; }
}
