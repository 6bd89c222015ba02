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

	/// <summary>
	/// A new transcript hash under the hash of the cipher suite.
	/// </summary>
	HandshakeContext2 CreateTranscriptHash(CipherSuite cipherSuite) => GetHashService(GetHashAlgorithmId(cipherSuite));

	/// <summary>
	/// The hash of a TLS 1.3 cipher suite (RFC 8446 section B.4): SHA-384 for TLS_AES_256_GCM_SHA384,
	/// SHA-256 for the others.
	/// </summary>
	HashingAlgorithmId GetHashAlgorithmId(CipherSuite cipherSuite)
	{
		switch (cipherSuite)
		{
			case CipherSuite.Aes256GcmSha384:
				return HashingAlgorithmId.SHA384;
			case CipherSuite.Aes128GcmSha256:
			case CipherSuite.Chacha20Poly1305Sha256:
			case CipherSuite.Aes128CcmSha256:
			case CipherSuite.Aes128Ccm8Sha256:
				return HashingAlgorithmId.SHA256;
			default:
				throw new NotSupportedException(StringFormatter.Invariant("Cipher suite {0} is not supported.", new object[] { cipherSuite }));
		}
	}
}
