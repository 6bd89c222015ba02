namespace Rebex.Security.Cryptography
{
	public enum AsymmetricKeyAlgorithmId
	{
		/// <summary>
		/// RSA is zero, so an unset value reads as RSA.
		/// </summary>
		RSA = 0,
		DSA = 1,
		DiffieHellman = 2,
		ECDsa = 3,
		ECDH = 4,
		EdDsa = 5,
	}
}
