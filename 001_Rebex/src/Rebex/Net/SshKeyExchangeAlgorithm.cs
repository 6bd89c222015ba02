using System;

namespace Rebex.Net
{
	/// <summary>
	/// Key exchange algorithms.
	/// </summary>
	[Flags]
	public enum SshKeyExchangeAlgorithm
	{
		None = 0,
		DiffieHellmanGroup1SHA1 = 1,
		DiffieHellmanGroup14SHA1 = 2,
		DiffieHellmanGroupExchangeSHA1 = 4,
		DiffieHellmanGroupExchangeSHA256 = 8,
		EllipticCurveDiffieHellmanNistP256 = 16,
		EllipticCurveDiffieHellmanNistP384 = 32,
		EllipticCurveDiffieHellmanNistP521 = 64,
		Curve25519 = 128,
		DiffieHellmanGroup14SHA256 = 256,
		DiffieHellmanGroup15SHA512 = 512,
		DiffieHellmanGroup16SHA512 = 1024,
		DiffieHellmanGroup17SHA512 = 2048,
		DiffieHellmanGroup18SHA512 = 4096,
		/// <summary>
		/// Any is the sum of every flag from 1 through 4096 (2^13 - 1 = 8191), so any new flag must
		/// be added to it.
		/// </summary>
		Any = 8191,
	}
}
