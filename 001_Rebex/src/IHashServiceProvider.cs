using System;
using Rebex.Security.Cryptography;

/// <summary>
/// Creates the hash and HMAC providers that the TLS 1.3 key schedule runs on.
/// </summary>
internal interface IHashServiceProvider : IDisposable
{
	HashProvider CreateHash(HashingAlgorithmId algorithm);

	HashProvider CreateHashProvider(HashingAlgorithmId algorithm) => CreateHash(algorithm);

	/// <summary>
	/// A new transcript hash under the algorithm.
	/// </summary>
	HandshakeContext2 GetHashService(HashingAlgorithmId algorithm) => new HandshakeContext2(algorithm);
}
