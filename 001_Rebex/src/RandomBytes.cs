using Rebex.Security.Cryptography;

/// <summary>
/// The hash services of the TLS 1.3 key schedule over the platform's hash algorithms and HMACs.
/// </summary>
internal sealed class RandomBytes : IHashServiceProvider
{
	public HashProvider CreateHash(HashingAlgorithmId algorithm) => new HashProvider(algorithm);

	public void Dispose()
	{
	}
}
